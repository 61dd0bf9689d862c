/*
 * Immutable records carry the outcome of a kiosk admin unlock attempt and a snapshot of the
 * kiosk's system status. The unlock result is built through its three factory methods, so callers
 * check Ok first and then read either Ticket and ExpiresAt, or Code, Message and
 * RetryAfterSeconds.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>Servis menüsü / Shell On·Off koruması.</summary>
public sealed record KioskAdminUnlockResult(
    bool Ok,
    string? Ticket,
    DateTimeOffset? ExpiresAt,
    string? Code,
    string? Message,
    int RetryAfterSeconds)
{
    /// <summary>
    /// Only this factory sets Ok true; Code and Message stay null and RetryAfterSeconds is zero.
    /// </summary>
    public static KioskAdminUnlockResult Success(string ticket, DateTimeOffset expires)
        => new(Ok: true, Ticket: ticket, ExpiresAt: expires, Code: null, Message: null, RetryAfterSeconds: 0);

    /// <summary>
    /// RetryAfterSeconds stays zero, which sets an ordinary failure apart from a lockout.
    /// </summary>
    public static KioskAdminUnlockResult Fail(string code, string message)
        => new(Ok: false, Ticket: null, ExpiresAt: null, Code: code, Message: message, RetryAfterSeconds: 0);

    /// <summary>
    /// The value goes into both RetryAfterSeconds and the message text; Locked(30) gives code
    /// KIOSK_ADMIN_LOCKED with 30 in each, and negative values are not checked.
    /// </summary>
    public static KioskAdminUnlockResult Locked(int retryAfter)
        => new(Ok: false, Ticket: null, ExpiresAt: null,
            Code: "KIOSK_ADMIN_LOCKED",
            Message: $"Çok fazla yanlış deneme; {retryAfter} sn bekleyin.",
            RetryAfterSeconds: retryAfter);
}

/// <summary>Kiosk sistem durumu özeti (PIN ile alınan admin paneli).</summary>
public sealed record KioskAdminStatusView(
    bool KioskOnline,
    bool LocalCoreOnline,
    bool DatabaseOnline,
    string Status,
    string Reason,
    string? TechnicalReason,
    bool? FiscalOnline,
    bool PaymentCapable,
    string PaperStatus,
    bool? UnattendedMode,
    bool ForcedOutOfService,
    bool Enabled,
    string ConfigSource,
    bool AdminPinConfigured,
    string? LastSaleAt,
    long TodaySaleCount,
    long TodaySaleTotalMinor,
    long ActiveSessions,
    long TodayExpiredSessions,
    long ProductCount,
    DateTimeOffset? LastReadinessAt,
    string AppVersion,
    string? PendingShellAction,
    DateTimeOffset CheckedAt);
