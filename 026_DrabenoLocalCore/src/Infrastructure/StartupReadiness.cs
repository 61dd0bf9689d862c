using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>Arkaplan worker'ların "veritabanı hazır mı?" kapısı.</summary>
public static class StartupReadiness
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Veritabanı + migration hazır olana dek bekler; hazırsa true, iptal edilirse false döner.
    /// Bakım modu (<see cref="DegradedModeState"/>) aktifken DB'ye DOKUNMADAN bekler
    /// (bakım modunun amacı güvenli kurtarma/yedek/geri yükleme penceresi sunmak).
    /// </summary>
    public static async Task<bool> WaitAsync(StartupState? startup, DegradedModeState? degraded,
        ILogger logger, string workerName, CancellationToken ct)
    {
        var loggedStartup = false;
        var loggedDegraded = false;
        // Returns true once startup is Ready and degraded mode is off, or false if cancelled
        // first; with both arguments null it returns true on the first pass.
        while (!ct.IsCancellationRequested)
        {
            var starting = startup is not null && !startup.IsReady;
            var isDegraded = degraded?.IsDegraded ?? false;
            if (!starting && !isDegraded) return true;

            // Bakım modu diziye öncelik alır; her mesaj kendi bayrağıyla yalnız bir kez yazılır.
            if (isDegraded && !loggedDegraded)
            {
                loggedDegraded = true;
                logger.LogWarning("Veritabanı/migration henüz hazır değil (bakım modu); {Worker} DB'ye dokunmadan hazır olmasını bekliyor.", workerName);
            }
            else if (starting && !loggedStartup)
            {
                loggedStartup = true;
                logger.LogInformation("Başlangıç dizisi sürüyor (faz={Phase}); {Worker} servis hazır olana dek bekliyor.", startup!.PhaseCode, workerName);
            }

            // Cancellation during the delay becomes false rather than an exception.
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { return false; }
        }
        return false;
    }
}
