using System;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
///   Payload om de WhatsApp-instellingen (bot, pauze, TTL's, welkomsttekst) op te slaan.
/// </summary>
public sealed record WhatsAppSettingsRequest(
    bool BotEnabled,
    bool AllowDelivery,
    bool AllowPickup,
    bool AllowCash,
    bool AllowCard,
    int StaffPauseMinutes,
    int DraftTtlMinutes,
    int StaleMessageMinutes,
    string? WelcomeText,
    bool? AutoAccept);

/// <summary>
///   Payload voor een koppelcode-verzoek: een (optionele) methode en een (optioneel) telefoonnummer.
/// </summary>
public sealed record WhatsAppLinkRequest(string? Method, string? Phone);

/// <summary>
///   Payload voor een handmatige reactie op een klant (manager → klant, zonder AI).
/// </summary>
public sealed record WhatsAppReplyRequest(string? Text);

/// <summary>
///   Payload voor het injecteren van een gesimuleerd binnenkomend bericht (de WhatsApp-Simulator).
/// </summary>
public sealed record WhatsAppSimulatedMessage(
    string? ChatKey,
    string? Phone,
    string? DisplayName,
    string? Text,
    string? WaMessageId,
    DateTimeOffset? SentAt,
    bool? FromMe,
    string? Kind);
