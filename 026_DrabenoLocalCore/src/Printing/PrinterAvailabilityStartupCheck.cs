/*
 * Runs a one-time startup check that finds configured printers this machine cannot reach and logs
 * a warning for each one. ExecuteAsync waits for startup readiness and then an initial delay, and
 * calls RunOnceAsync in a bounded retry loop. RunOnceAsync reads the tenant and branch scopes from
 * the database and collects availability items for each scope. It either asks for a retry, when
 * the Windows printer list is still empty, or logs every problem and a summary. The two methods
 * share the _lastAttempt flag, which ExecuteAsync must set before each call.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Printing;

public sealed class PrinterAvailabilityStartupCheck : BackgroundService
{
    internal static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan EmptyListRetryDelay = TimeSpan.FromMinutes(2);
    private const int MaxEmptyListRetries = 3;

    private readonly IDbConnectionFactory _factory;
    private readonly PrinterAvailabilityService _availability;
    private readonly ILocalPrinterProbe _probe;
    private readonly LocalCore.Infrastructure.StartupState _startup;
    private readonly LocalCore.Infrastructure.DegradedModeState _degraded;
    private readonly TimeProvider _clock;
    private readonly ILogger<PrinterAvailabilityStartupCheck> _logger;
    private readonly string? _localTerminalId;
    /// <summary>
    /// Set by the retry loop and read by RunOnceAsync. It defaults to false, so a direct call to
    /// RunOnceAsync can still return false and ask for a retry.
    /// </summary>
    private bool _lastAttempt;

    public PrinterAvailabilityStartupCheck(
        IDbConnectionFactory factory,
        PrinterAvailabilityService availability,
        ILocalPrinterProbe probe,
        LocalCore.Infrastructure.StartupState startup,
        LocalCore.Infrastructure.DegradedModeState degraded,
        TimeProvider clock,
        IConfiguration configuration,
        ILogger<PrinterAvailabilityStartupCheck> logger)
    {
        _factory = factory;
        _availability = availability;
        _probe = probe;
        _startup = startup;
        _degraded = degraded;
        _clock = clock;
        _logger = logger;
        // A null or empty value here changes which scopes RunOnceAsync queries.
        _localTerminalId = configuration["Terminal:Id"];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields at once so the host's start call returns without waiting for the synchronous part
        // of this method.
        await Task.Yield();

        if (!_probe.IsSupported)
            return;

        // If this returns false, the service stops and runs no check at all.
        var ready = await LocalCore.Infrastructure.StartupReadiness.WaitAsync(
            _startup, _degraded, _logger, "Yazıcı erişim kontrolü", stoppingToken);
        if (!ready)
            return;

        try
        {
            // This overload measures the delay on the injected TimeProvider, so a fake clock can
            // move it forward.
            await Task.Delay(InitialDelay, _clock, stoppingToken);

            // Boş liste → 2 dk bekle, en fazla 3 kez yeniden dene
            for (var attempt = 0; attempt <= MaxEmptyListRetries; attempt++)
            {
                // This allows up to four runs in all: the first run plus MaxEmptyListRetries
                // retries. Each false result waits EmptyListRetryDelay. The last run always
                // reports, so the worst case is 20 s + 3 × 2 min and the summary is logged.
                _lastAttempt = attempt == MaxEmptyListRetries;
                var done = await RunOnceAsync(stoppingToken);
                if (done)
                    break;
                await Task.Delay(EmptyListRetryDelay, _clock, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // kapanıyor — sessizce çık
        }
        catch (Exception ex)
        {
            // Any failure ends the check for this run, and no further attempt is made before the
            // service stops.
            _logger.LogWarning(ex,
                "Yazıcı erişim kontrolü tamamlanamadı; bir sonraki açılışta yeniden denenecek.");
        }
    }

    internal async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        // Without a terminal id, every distinct tenant and branch pair that has a non-deleted
        // printer profile is checked. With one, only that terminal's row is used, and an unknown
        // id yields no scopes, so the summary logs 0 checked and 0 problems. Buffered reads all
        // rows first, which frees the connection for the CheckAsync calls below.
        var scopes = (await conn.QueryAsync<ScopeRow>(new CommandDefinition(
            string.IsNullOrEmpty(_localTerminalId)
                ? "SELECT DISTINCT tenant_id AS TenantId, branch_id AS BranchId " +
                  "FROM printer_profiles WHERE deleted_at IS NULL"
                : "SELECT tenant_id AS TenantId, branch_id AS BranchId " +
                  "FROM terminals WHERE id=@Id",
            new { Id = _localTerminalId },
            flags: CommandFlags.Buffered,
            cancellationToken: ct))).ToList();

        var items = new List<PrinterAvailabilityItem>();
        foreach (var scope in scopes)
        {
            // Every scope reuses the same open connection, and the results are merged into one
            // list.
            items.AddRange((await _availability.CheckAsync(
                conn, scope.TenantId, scope.BranchId, _localTerminalId, ct)).Items);
        }

        // ForeignLocal ve Missing sorunlarını topla
        var problems = items
            .Where(i => i.Status is "Missing" or "ForeignLocal")
            .ToList();

        // WINDOWS_SPOOLER yazıcılar varken OS boş döndüyse → erken açılış, retry
        if (!_lastAttempt &&
            problems.Any(i => i.ConnectionType == "WINDOWS_SPOOLER") &&
            _probe.ListInstalledNames().Count == 0)
        {
            // The run counts as too early only when a spooler problem meets an empty OS list
            // before the last attempt.
            // Problems on other connection types are reported at once.
            _logger.LogInformation(
                "Yazıcı erişim kontrolü: Windows yazıcı listesi boş; Yazdırma Biriktiricisi hazır olunca yeniden denenecek.");
            return false;
        }

        foreach (var p in problems)
        {
            if (p.Status == "Missing")
            {
                _logger.LogWarning(
                    "LC_PRINTER_MISSING yazıcı={PrinterName} windowsAdı={WindowsPrinterName} win32={Win32Error} " +
                    "hazırlama={UsedForPreparation} — bu kasanın Windows yazıcısı bu bilgisayarda kurulu değil ya da servis hesabı göremiyor; bu yazıcıya giden fişler basılamaz.",
                    p.Name, p.WindowsPrinterName, p.Win32Error, p.UsedAsPreparationPrinter);
            }
            else // ForeignLocal
            {
                _logger.LogWarning(
                    "LC_PRINTER_FOREIGN_LOCAL yazıcı={PrinterName} bağlantı={ConnectionType} " +
                    "hedef={WindowsPrinterName} yazıcıKasası={PrinterTerminalId} buKasa={LocalTerminalId} " +
                    "ortak={IsShared} hazırlama={UsedForPreparation} — başka kasaya bağlı yerel yazıcı; bu kasada üretilip ona giden fişler (mutfak/ortak kullan) bu bilgisayardan basılamaz.",
                    p.Name, p.ConnectionType, p.WindowsPrinterName, p.PrinterTerminalId,
                    _localTerminalId, p.IsShared, p.UsedAsPreparationPrinter);
            }
        }

        // For example, 5 items with 2 problems logs denetlenen=5 sorunlu=2.
        _logger.LogInformation(
            "LC_PRINTER_CHECK denetlenen={Checked} sorunlu={Problems}",
            items.Count, problems.Count);

        // Returning true ends the retry loop in ExecuteAsync.
        return true;
    }

    /// <summary>
    /// Dapper fills the constructor parameters from the TenantId and BranchId column aliases in the
    /// queries.
    /// </summary>
    private sealed record ScopeRow(string TenantId, string BranchId);
}
