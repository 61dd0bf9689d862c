namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Provizyonun canonical durumu: sunucu rolü, genel durum ve bundle betiklerinin ledger'a göre
/// tek tek durumları.
/// </summary>
public sealed record PgProvisioningStatus(
    string Role,
    string State,
    IReadOnlyList<PgProvisioningScriptStatus> Scripts,
    string? Error,
    string Detail,
    DateTimeOffset CheckedAtUtc)
{
    /// <summary>Bekleyen ya da başarısız olmuş betik sayısı.</summary>
    public int PendingCount => Scripts.Count(s => s.Status is "pending" or "failed");

    /// <summary>Henüz denetlenmemiş durum.</summary>
    public static PgProvisioningStatus NotRun(DateTimeOffset now) =>
        new("unknown", "unknown", Array.Empty<PgProvisioningScriptStatus>(), null, "Henüz denetlenmedi.", now);
}

/// <summary>Tek bir bundle betiğinin ledger'a göre durumu.</summary>
public sealed record PgProvisioningScriptStatus(
    string Script,
    string Status,
    string BundledSha256,
    string? AppliedSha256,
    string? AppliedAppVersion,
    string? AppliedAt);
