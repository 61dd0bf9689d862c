using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Upsert payload for the merchant-managed per-terminal kiosk profile. Every field except
/// TerminalId is nullable.
/// </summary>
public sealed record KioskConfigUpsertRequest(
    string TerminalId,
    bool? Enabled,
    IReadOnlyList<string>? ServiceModes,
    string? DefaultLanguage,
    IReadOnlyList<string>? AllowedLanguages,
    int? IdleTimeoutSeconds,
    int? IdlePromptSeconds,
    int? SuccessTimeoutSeconds,
    bool? AllowSearch,
    bool? AllowUpsell,
    bool? AllowCombo,
    bool? ShowAllergens,
    string? SoldOutDisplay,
    long? MaxOrderTotalMinor,
    string? ReceiptMessage,
    string? ThemeJson,
    string? BusinessPreset,
    bool? ForcedOutOfService);

/// <summary>
/// Snapshot of the live terminal session.
/// </summary>
public sealed record KioskSessionView(
    string? Id,
    string State,
    string Language,
    string ServiceMode,
    KioskCartView Cart,
    long? QueueNo,
    string? Reason,
    int PaymentAttemptCount,
    DateTimeOffset StartedAt,
    DateTimeOffset LastActivityAt,
    DateTimeOffset? ExpiresAt);
