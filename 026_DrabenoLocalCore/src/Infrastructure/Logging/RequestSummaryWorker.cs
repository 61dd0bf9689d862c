using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// Her 15 dk'da bir istek-performans özetini TEK satır olarak log'a yazar: son dönemdeki toplam istek,
/// 5xx/4xx/yavaş sayıları ve rota başına ayrıntı. İstek başına log seli olmadan normal kullanım
/// sırasında performans ve hata sinyali verir.
///
/// Süreç kapanırken (servis durdu, kasıtlı yeniden başlatma) kısmi dönemi son kez flush eder.
/// </summary>
public sealed class RequestSummaryWorker : BackgroundService
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private RequestStats _stats;
    private ILogger<RequestSummaryWorker> _log;

    public RequestSummaryWorker(RequestStats stats, ILogger<RequestSummaryWorker> log)
    {
        _stats = stats;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first tick comes after a full interval. Cancellation ends the wait with
            // OperationCanceledException, which is caught so the final Flush below still runs.
            using var timer = new PeriodicTimer(Interval);
            while (await timer.WaitForNextTickAsync(stoppingToken)) Flush();
        }
        catch (OperationCanceledException)
        {
        }

        // This final call writes the partial period collected since the last tick at shutdown.
        Flush();
    }

    internal void Flush()
    {
        try
        {
            var summary = _stats.TakeSnapshot();
            // No line is written when the snapshot is null.
            if (summary is null) return;
            _log.LogInformation(
                "LC_REQ_SUMMARY: son {Minutes} dk {Total} istek, 5xx={Server5xx} 4xx={Client4xx} yavaş={Slow} — {Routes}",
                (int)Interval.TotalMinutes, summary.Total, summary.Server5xx, summary.Client4xx, summary.Slow,
                summary.Format());
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so one bad flush never stops the timer loop.
            _log.LogWarning(ex, "İstek özeti yazılamadı.");
        }
    }
}
