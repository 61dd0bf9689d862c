using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// e-Belge işçisi seçenekleri. Config: EInvoice:Worker:PollSeconds — sinyal gelmezse vakti gelmiş işlerin
/// yoklanma aralığı (varsayılan 30 sn, 1–3600).
/// </summary>
public sealed record EInvoiceWorkerOptions(int PollSeconds = 30)
{
    public const string Section = "EInvoice:Worker";

    public static EInvoiceWorkerOptions FromConfiguration(IConfiguration config) =>
        new(Math.Clamp(config.GetValue($"{Section}:PollSeconds", 30), 1, 3600));
}

/// <summary>
/// e-Belge gönderim/durum/iptal işlerini <see cref="EInvoiceDispatcher"/> ile işler: açılışta bekleyenler,
/// sonra her sinyalde (yeni satış, yeniden gönder, iptal) ya da yoklama aralığında bir tur.
/// </summary>
public sealed class EInvoiceWorker : BackgroundService
{
    private readonly EInvoiceDispatcher _dispatcher;
    private readonly EInvoiceWorkerSignal _signal;
    private readonly EInvoiceWorkerOptions _options;
    private readonly DegradedModeState _degraded;
    private readonly ILogger<EInvoiceWorker> _log;
    private readonly StartupState? _startup;

    public EInvoiceWorker(EInvoiceDispatcher dispatcher, EInvoiceWorkerSignal signal, EInvoiceWorkerOptions options,
        DegradedModeState degraded, ILogger<EInvoiceWorker> log, StartupState? startup = null)
    {
        _dispatcher = dispatcher;
        _signal = signal;
        _options = options;
        _degraded = degraded;
        _log = log;
        _startup = startup;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!await StartupReadiness.WaitAsync(_startup, _degraded, _log, "e-Belge işçisi", stoppingToken)) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            var processed = 0;
            try
            {
                processed = await _dispatcher.RunDueAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogError(ex, "e-Belge işleri turu başarısız; yoklama aralığında yeniden denenecek.");
            }

            // Tur dolu geldiyse bekleyen başka iş olabilir: beklemeden devam edilir.
            if (processed >= EInvoiceDispatcher.MaxJobsPerRun) continue;
            try
            {
                await _signal.WaitAsync(TimeSpan.FromSeconds(_options.PollSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
