using Dapper;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// Otomatik yedekleme ayarı: açık/kapalı durumu, hedef klasör, alma aralığı ve son
/// çalıştırmanın sonucu.
/// </summary>
public sealed record BackupScheduleRow(
    bool Enabled,
    string? TargetDirectory,
    int IntervalHours,
    DateTime? LastRunAtUtc,
    bool? LastRunSucceeded,
    string? LastRunFileName,
    string? LastError);

/// <summary>
/// Worker input across tenants; the folder is passed to the backup run as is.
/// </summary>
public sealed record EnabledBackupScheduleRow(
    string TenantId,
    string TargetDirectory,
    int IntervalHours,
    DateTime? LastRunAtUtc);
