/*
 * Immutable request records for QR table configuration, customer self-orders with their lines, and
 * service calls; the trailing parameters default to null so callers can omit them.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record UpsertQrConfigRequest(
    string Id,
    string Label,
    string TableId,
    string ServiceUserId,
    bool IsEnabled,
    bool AutoAccept,
    string MenuId,
    bool? OrderingEnabled = null,
    bool? ServiceCallsEnabled = null,
    string? Scope = null,
    string? HallId = null);

/// <summary>
/// One product line of a self-order; ModifierOptionIds defaults to null, so a line without
/// modifiers can arrive as null rather than an empty list.
/// </summary>
public sealed record SelfOrderLineInput(
    string ProductId,
    long Quantity,
    string Note,
    IReadOnlyList<string>? ModifierOptionIds = null);

public sealed record SelfOrderRequest(
    string CustomerName,
    string Note,
    IReadOnlyList<SelfOrderLineInput> Lines,
    string? CustomerPhone = null,
    int? GuestCount = null,
    string? ClientRequestId = null,
    string? TableId = null);

public sealed record ServiceCallRequest(
    string Kind,
    string Note,
    string? TableId = null);
