/*
 * Keeps one backup schedule row per tenant and runs a single backup into a folder. LoadAsync reads
 * a tenant's settings and last result. SaveSettingsAsync upserts the settings and reads them back.
 * SaveRunResultAsync stores the BackupRunResult that BackupScheduleRunner produces, and
 * LoadEnabledAsync lists the schedules a scheduler can act on, using IsDue to test each one.
 * Booleans are stored as 0/1, and timestamps are read back as text through SqlDialect helpers,
 * then parsed as UTC.
 */
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Technical;

/// <summary>Bir yedekleme çalıştırmasının sonucu.</summary>
public sealed record BackupRunResult(bool Succeeded, string? FileName, string? Error, string Trigger);

/// <summary>
/// <c>backup_schedules</c> tablosu: kiracı başına tek satır (zamanlama ayarı + son çalıştırma).
/// </summary>
public static class BackupScheduleStore
{
    /// <summary>
    /// Returns null when the tenant has no row yet. Dapper binds the aliased columns onto
    /// ScheduleRow's settable properties by name.
    /// </summary>
    public static async Task<BackupScheduleRow?> LoadAsync(
        IDbConnectionFactory factory, SqlDialect dialect, string tenantId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // The dialect helpers cast booleans to integers and timestamps to text, so a single
        // ScheduleRow shape reads the result on any SqlDialect.
        var row = await conn.QuerySingleOrDefaultAsync<ScheduleRow>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("enabled")} AS Enabled, target_directory AS TargetDirectory, interval_hours AS IntervalHours, " +
            $"{dialect.TimestampAsText("last_run_at")} AS LastRunAt, {dialect.BoolAsInt("last_run_succeeded")} AS LastRunSucceeded, " +
            "last_run_file_name AS LastRunFileName, last_error AS LastError FROM backup_schedules WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        return row?.ToRecord();
    }

    /// <summary>
    /// The upsert writes only the settings columns, so the last-run columns from an earlier run
    /// survive a change of settings.
    /// </summary>
    public static async Task<BackupScheduleRow> SaveSettingsAsync(
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, string tenantId, string userId,
        bool enabled, string? targetDirectory, int intervalHours, CancellationToken ct)
    {
        // The block closes the write connection before LoadAsync opens its own connection.
        using (var conn = factory.Create())
        {
            conn.Open();
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO backup_schedules (tenant_id, enabled, target_directory, interval_hours, updated_at, updated_by_user_id)
                VALUES (@TenantId, @Enabled, @TargetDirectory, @IntervalHours, @Now, @UserId)
                ON CONFLICT (tenant_id)
                DO UPDATE SET enabled=EXCLUDED.enabled,
                              target_directory=EXCLUDED.target_directory,
                              interval_hours=EXCLUDED.interval_hours,
                              updated_at=EXCLUDED.updated_at,
                              updated_by_user_id=EXCLUDED.updated_by_user_id
                """,
                new { TenantId = tenantId, Enabled = enabled ? 1 : 0, TargetDirectory = targetDirectory, IntervalHours = intervalHours, Now = clock.GetUtcNow(), UserId = userId },
                cancellationToken: ct));
        }
        // The row was just inserted or updated for this tenant, so the read-back result is treated
        // as non-null.
        return (await LoadAsync(factory, dialect, tenantId, ct))!;
    }

    /// <summary>
    /// This is an UPDATE only. If the tenant has no schedule row yet, nothing is written and no
    /// error is raised.
    /// </summary>
    public static async Task SaveRunResultAsync(
        IDbConnectionFactory factory, TimeProvider clock, string tenantId, BackupRunResult result, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE backup_schedules SET last_run_at=@Now, last_run_succeeded=@Succeeded, last_run_file_name=@FileName, last_error=@Error WHERE tenant_id=@TenantId",
            new { Now = clock.GetUtcNow(), Succeeded = result.Succeeded ? 1 : 0, result.FileName, result.Error, TenantId = tenantId },
            cancellationToken: ct));
    }

    /// <summary>
    /// The WHERE clause returns only enabled rows that have a target directory, which is why
    /// TenantId and TargetDirectory are asserted non-null below.
    /// </summary>
    public static async Task<IReadOnlyList<EnabledBackupScheduleRow>> LoadEnabledAsync(
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<ScheduleRow>(new CommandDefinition(
            $"SELECT tenant_id AS TenantId, target_directory AS TargetDirectory, interval_hours AS IntervalHours, {dialect.TimestampAsText("last_run_at")} AS LastRunAt " +
            "FROM backup_schedules WHERE enabled=1 AND target_directory IS NOT NULL",
            null, cancellationToken: ct));
        // A null or unparsable last_run_at becomes null, and IsDue treats null as never run, so
        // such a schedule is due at once. For example, a last run at 08:00 UTC with 6 hours is due
        // from 14:00 UTC.
        return rows
            .Select(r => new EnabledBackupScheduleRow(r.TenantId!, r.TargetDirectory!, (int)r.IntervalHours, ParseUtc(r.LastRunAt)))
            .ToList();
    }

    /// <summary>Hiç çalışmamış zamanlama hemen, aksi halde aralık dolunca sıradadır.</summary>
    public static bool IsDue(DateTime? lastRunAtUtc, int intervalHours, DateTimeOffset now)
        => lastRunAtUtc is not { } last
           || now >= new DateTimeOffset(DateTime.SpecifyKind(last, DateTimeKind.Utc)).AddHours(intervalHours);

    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC, and text with an offset is converted to
    /// UTC. Null or unparsable text gives null.
    /// </summary>
    private static DateTime? ParseUtc(string? text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value.UtcDateTime
            : null;

    /// <summary>
    /// Nullable properties match columns that can be NULL. LastRunSucceeded stays null until a run
    /// is recorded, which keeps "never ran" separate from "failed".
    /// </summary>
    private sealed class ScheduleRow
    {
        public string? TenantId { get; set; }
        public long Enabled { get; set; }
        public string? TargetDirectory { get; set; }
        public long IntervalHours { get; set; }
        public string? LastRunAt { get; set; }
        public long? LastRunSucceeded { get; set; }
        public string? LastRunFileName { get; set; }
        public string? LastError { get; set; }

        /// <summary>
        /// Any nonzero integer flag maps to true, and IntervalHours is narrowed from long to int.
        /// </summary>
        public BackupScheduleRow ToRecord() => new(
            Enabled != 0, TargetDirectory, (int)IntervalHours, ParseUtc(LastRunAt),
            LastRunSucceeded is null ? null : LastRunSucceeded != 0, LastRunFileName, LastError);
    }
}

/// <summary>Zamanlanmış ya da elle istenmiş tek yedek alımı.</summary>
public static class BackupScheduleRunner
{
    /// <summary>
    /// Every file this runner creates is given this prefix by the backup service.
    /// </summary>
    public const string FilePrefix = "drabeno-yedek-";

    /// <summary>
    /// Throws only on cancellation; every other failure becomes an unsuccessful result that still
    /// carries the trigger.
    /// </summary>
    public static async Task<BackupRunResult> RunOnceAsync(
        IBackupService backupService, string targetDirectory, string trigger, CancellationToken ct)
    {
        try
        {
            // Seçilen klasöre yedek, PostgresBackupService'in klasör + önek alan yüklemesiyle alınır.
            if (backupService is not PostgresBackupService postgres)
            {
                // A backup service of any other type produces a failed result without attempting a
                // backup.
                return new BackupRunResult(false, null, "Klasöre yedekleme yalnız PostgreSQL yedek servisiyle yapılabilir.", trigger);
            }
            // A null path from the service is reported as the dump tool not being found. Only the
            // file name, not the full path, is kept in the result.
            var path = await postgres.CreateBackupAsync(trigger, targetDirectory, FilePrefix, ct);
            return path is null
                ? new BackupRunResult(false, null, "Yedekleme aracı (pg_dump) bulunamadı.", trigger)
                : new BackupRunResult(true, Path.GetFileName(path), null, trigger);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The message passes through RedactSecrets before it becomes the result's error text.
            return new BackupRunResult(false, null, PostgresBackupService.RedactSecrets(ex.Message), trigger);
        }
    }
}
