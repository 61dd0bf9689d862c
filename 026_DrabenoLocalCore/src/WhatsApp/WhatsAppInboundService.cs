/*
 * Two immutable records carry an inbound WhatsApp message in and its handling result out; no logic
 * here.
 */
namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// Callers may omit the last three values, which default to no send time, text kind, and not from
/// me.
/// </summary>
public sealed record InboundMessage(
    string ChatKey,
    string Phone,
    string DisplayName,
    string Text,
    string WaMessageId,
    DateTimeOffset? SentAt = null,
    string Kind = "text",
    bool FromMe = false);

public sealed record InboundResult(
    string ConversationId,
    bool Duplicate,
    bool BotSilent,
    IReadOnlyList<string> Replies,
    string? DraftId,
    string? OnlineOrderId);
