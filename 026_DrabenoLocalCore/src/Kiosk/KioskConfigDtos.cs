using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Upsert payload for the merchant-managed per-terminal kiosk profile. Every field except
/// TerminalId is nullable.
/// </summary>
public sealed record KioskConfigUpsertRequest(
    string TerminalId,
    bool? Enabled = null,
    IReadOnlyList<string>? ServiceModes = null,
    string? DefaultLanguage = null,
    IReadOnlyList<string>? AllowedLanguages = null,
    int? IdleTimeoutSeconds = null,
    int? IdlePromptSeconds = null,
    int? SuccessTimeoutSeconds = null,
    bool? AllowSearch = null,
    bool? AllowUpsell = null,
    bool? AllowCombo = null,
    bool? ShowAllergens = null,
    string? SoldOutDisplay = null,
    long? MaxOrderTotalMinor = null,
    string? ReceiptMessage = null,
    string? ThemeJson = null,
    string? BusinessPreset = null,
    bool? ForcedOutOfService = null);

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
