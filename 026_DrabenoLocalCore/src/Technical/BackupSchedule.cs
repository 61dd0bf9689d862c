/*
 * Serves per-tenant backup schedule settings over HTTP and runs a hosted worker that takes
 * automatic backups when a schedule falls due. The GET, PUT and run-now handlers and the worker
 * all read and write through BackupScheduleStore. Run-now and the worker both start the backup
 * through BackupScheduleRunner with IBackupService and then store the outcome with
 * SaveRunResultAsync, so the last-run fields show manual and automatic runs alike. The worker
 * first waits for database readiness, then a fixed initial delay, and then polls on a fixed
 * interval until the host stops.
 */
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Technical;

/// <summary>
/// API kabuğundaki <c>/technical/backup-schedule</c> uçları. Otomatik yedeklemenin açık/kapalı
/// durumunu, hedef klasörünü ve alma aralığını okur ve kaydeder; istenirse hemen bir yedek alır.
/// Yedeğin kendisini <see cref="Infrastructure.IBackupService"/> alır.
/// </summary>
public static class BackupScheduleEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Used when the request gives zero or a negative interval, and reported by ToResponse when the
    /// tenant has no stored row.
    /// </summary>
    private const int DefaultIntervalHours = 24;

    public static IEndpointRouteBuilder MapBackupScheduleEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(
                "/technical/backup-schedule",
                async (ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct) =>
                {
                    // The tenant comes from the caller's claims, so the schedule that is loaded
                    // belongs to the caller's own tenant.
                    var scope = AuthenticatedScope.From(user);
                    var row = await BackupScheduleStore.LoadAsync(factory, dialect, scope.TenantId, ct);
                    // The row is null when the tenant has never saved settings, and ToResponse
                    // then returns defaults.
                    return Results.Ok(ToResponse(row));
                })
            .RequireAuthorization("system.diagnostics.view");

        app.MapPut(
                "/technical/backup-schedule",
                async (
                    BackupScheduleRequest request,
                    ClaimsPrincipal user,
                    IDbConnectionFactory factory,
                    SqlDialect dialect,
                    IBackupService backupService,
                    TimeProvider clock,
                    CancellationToken ct) =>
                {
                    // A blank or whitespace-only folder is stored as null, so a disabled schedule
                    // can be saved with no folder.
                    var directory = string.IsNullOrWhiteSpace(request.TargetDirectory)
                        ? null
                        : request.TargetDirectory.Trim();
                    // Example: 0 or -5 becomes 24, 200 is capped at 168 (one week), and 12 stays
                    // 12.
                    var interval = Math.Clamp(request.IntervalHours <= 0 ? DefaultIntervalHours : request.IntervalHours, 1, 168);

                    // The folder is checked only when enabling, so disabling saves whatever folder
                    // was sent without checking it.
                    if (request.Enabled)
                    {
                        if (directory == null)
                            return Results.BadRequest(new { error = "Otomatik yedekleme açılmadan önce bir klasör seçilmelidir.", errorCode = "BACKUP_SCHEDULE_NO_DIRECTORY" });

                        try
                        {
                            // Any exception from the check becomes a 400 with errorCode
                            // BACKUP_SCHEDULE_DIRECTORY_UNWRITABLE, and its message is sent back
                            // as the error text.
                            backupService.ValidateDirectoryWritable(directory);
                        }
                        catch (Exception ex)
                        {
                            return Results.BadRequest(new { error = ex.Message, errorCode = "BACKUP_SCHEDULE_DIRECTORY_UNWRITABLE" });
                        }
                    }

                    var scope = AuthenticatedScope.From(user);
                    // The response is built from the row returned by the save, so it also carries
                    // the last-run fields already stored.
                    var saved = await BackupScheduleStore.SaveSettingsAsync(
                        factory, dialect, clock, scope.TenantId, scope.UserId, request.Enabled, directory, interval, ct);
                    return Results.Ok(ToResponse(saved));
                })
            .RequireAuthorization("system.diagnostics.view");

        app.MapPost(
                "/technical/backup-schedule/run-now",
                async (ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, IBackupService backupService, TimeProvider clock, CancellationToken ct) =>
                {
                    var scope = AuthenticatedScope.From(user);
                    var row = await BackupScheduleStore.LoadAsync(factory, dialect, scope.TenantId, ct);
                    // A manual run needs a saved folder but not an enabled schedule, and a missing
                    // row is rejected the same way as a null folder.
                    if (row?.TargetDirectory == null)
                        return Results.BadRequest(new { error = "Önce bir yedekleme klasörü seçilip kaydedilmelidir.", errorCode = "BACKUP_SCHEDULE_NO_DIRECTORY" });

                    // The "manual" label separates these runs from the worker's "auto" runs.
                    var result = await BackupScheduleRunner.RunOnceAsync(backupService, row.TargetDirectory, "manual", ct);
                    // The result is saved before the response is chosen, so a failed manual run
                    // still updates the last error and last-run time.
                    await BackupScheduleStore.SaveRunResultAsync(factory, clock, scope.TenantId, result, ct);

                    return result.Succeeded
                        ? Results.Ok(new { fileName = result.FileName })
                        : Results.BadRequest(new { error = result.Error, errorCode = "BACKUP_SCHEDULE_RUN_FAILED" });
                })
            .RequireAuthorization("system.diagnostics.view");

        return app;
    }

    /// <summary>
    /// With a null row the response reads disabled, no folder, DefaultIntervalHours, and null
    /// last-run values.
    /// </summary>
    private static object ToResponse(BackupScheduleRow? row)
        => new
        {
            enabled = row?.Enabled ?? false,
            targetDirectory = row?.TargetDirectory,
            intervalHours = row?.IntervalHours ?? DefaultIntervalHours,
            lastRunAtUtc = row?.LastRunAtUtc,
            lastRunSucceeded = row?.LastRunSucceeded,
            lastRunFileName = row?.LastRunFileName,
            lastError = row?.LastError
        };
}

/// <summary>
/// TargetDirectory is declared non-nullable, but the PUT handler still treats null or blank as
/// having no folder.
/// </summary>
public sealed record BackupScheduleRequest(bool Enabled, string TargetDirectory, int IntervalHours);

/// <summary>
/// Açık olan zamanlamalar için aralığı dolduğunda otomatik yedek alır. Başlamadan önce
/// veritabanı hazır olana kadar <see cref="Infrastructure.StartupReadiness.WaitAsync"/> ile bekler;
/// bir turdaki beklenmeyen hata işçiyi durdurmaz, günlüğe yazılır.
/// </summary>
public sealed class BackupSchedulerBackgroundService : BackgroundService
{
    /// <summary>
    /// Counted only after the database is ready, before the first poll.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A schedule that has just come due can wait up to this long before its backup starts, plus
    /// the time taken by backups of earlier rows in the same pass.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(10);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly IBackupService _backupService;
    private readonly TimeProvider _clock;
    private readonly DegradedModeState _degraded;
    private readonly ILogger<BackupSchedulerBackgroundService> _logger;
    private readonly StartupState? _startup;

    public BackupSchedulerBackgroundService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IBackupService backupService,
        TimeProvider clock,
        DegradedModeState degraded,
        ILogger<BackupSchedulerBackgroundService> logger,
        StartupState? startup = null)
    {
        _factory = factory;
        _dialect = dialect;
        _backupService = backupService;
        _clock = clock;
        _degraded = degraded;
        _logger = logger;
        _startup = startup;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When readiness returns false, the worker ends without polling even once.
        if (!await WaitUntilDatabaseReadyAsync(stoppingToken))
            return;

        try { await Task.Delay(InitialDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Any error other than cancellation is logged and the loop carries on to the next poll. A
        // cancellation leaves ExecuteAsync.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Otomatik yedekleme turunda beklenmeyen hata.");
            }

            try { await Task.Delay(PollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Loads enabled schedules across all tenants. Whether each one is due is decided per row
        // below.
        var due = await BackupScheduleStore.LoadEnabledAsync(_factory, _dialect, ct);
        foreach (var row in due)
        {
            // The clock is read again for each row, so rows later in the loop are checked against
            // the time after earlier backups have finished.
            if (!BackupScheduleStore.IsDue(row.LastRunAtUtc, row.IntervalHours, _clock.GetUtcNow()))
                continue;

            // Backups run one after another. A failed result is stored and logged, and the loop
            // moves on to the next row.
            var result = await BackupScheduleRunner.RunOnceAsync(_backupService, row.TargetDirectory, "auto", ct);
            await BackupScheduleStore.SaveRunResultAsync(_factory, _clock, row.TenantId, result, ct);

            if (result.Succeeded)
                _logger.LogInformation("Otomatik yedek alındı: {FileName} ({Directory})", result.FileName, row.TargetDirectory);
            else
                _logger.LogWarning("Otomatik yedekleme başarısız ({Directory}): {Error}", row.TargetDirectory, result.Error);
        }
    }

    private Task<bool> WaitUntilDatabaseReadyAsync(CancellationToken stoppingToken)
        => StartupReadiness.WaitAsync(_startup, _degraded, _logger, "yedekleme zamanlayıcısı", stoppingToken);
}
