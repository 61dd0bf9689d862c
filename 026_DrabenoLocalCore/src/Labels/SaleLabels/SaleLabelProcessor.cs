/*
 * Runs as a hosted background worker that prints sale labels. It first waits for startup
 * readiness, then processes the job ids already pending in storage. After that it takes ids from
 * an in-process channel, one at a time. Producers write job ids to SaleLabelQueueSignal.Writer,
 * and this worker is the channel's reader. An error in one job is logged and does not stop later
 * jobs, while cancellation ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Açılışta bekleyen satış etiketi işlerini işler, ardından
/// kuyruk sinyalini dinler.</summary>
public sealed class SaleLabelProcessor : BackgroundService
{
    readonly SaleLabelService _service;
    readonly SaleLabelQueueSignal _signal;
    readonly DegradedModeState _degraded;
    readonly ILogger<SaleLabelProcessor> _logger;
    readonly StartupState? _startup;

    public SaleLabelProcessor(SaleLabelService service, SaleLabelQueueSignal signal,
        DegradedModeState degraded, ILogger<SaleLabelProcessor> logger,
        StartupState? startup = null)
    {
        _service = service;
        _signal = signal;
        _degraded = degraded;
        _logger = logger;
        _startup = startup; // opsiyonel
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Hazır olmadan çalışamaz; hazır değilse sessizce çıkar.
        var ready = await StartupReadiness.WaitAsync(_startup, _degraded, _logger, "satış etiketi kuyruğu", stoppingToken);
        // When readiness fails, nothing runs, not even the pending backlog.
        if (!ready) return;

        // Açılışta biriken pending işleri yola çıkar; hata olsa bile canlı kuyruk başlar.
        try
        {
            // The backlog is drained before the channel is read. If fetching the pending ids
            // throws, the remaining backlog is skipped and only the live queue runs.
            foreach (var id in await _service.GetPendingJobIdsAsync(stoppingToken))
                await ProcessOneAsync(id, stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Bekleyen satış etiketi işleri taranırken hata oluştu; canlı kuyruk işlemeye devam ediyor.");
        }

        // Jobs run sequentially: the next id is read only after the previous ProcessJobAsync call
        // completes.
        while (!stoppingToken.IsCancellationRequested)
        {
            string jobId;
            // Stopping the service cancels the wait, and returning ends the worker normally.
            try { jobId = await _signal.Reader.ReadAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
            await ProcessOneAsync(jobId, stoppingToken);
        }
    }

    /// <summary>
    /// An OperationCanceledException escapes this method and ends ExecuteAsync. Any other exception
    /// is logged with the job id and swallowed.
    /// </summary>
    async Task ProcessOneAsync(string jobId, CancellationToken ct)
    {
        try { await _service.ProcessJobAsync(jobId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Satış etiketi işi işlenirken beklenmeyen hata. jobId={JobId}", jobId);
        }
    }
}

/// <summary>Satış etiketi işleri için süreç içi kuyruk sinyali.</summary>
public sealed class SaleLabelQueueSignal
{
    /// <summary>
    /// With an unbounded channel, writers never wait and no id is dropped. Unread ids stay in
    /// memory and are lost when the process ends.
    /// </summary>
    readonly Channel<string> _channel = Channel.CreateUnbounded<string>();

    public ChannelWriter<string> Writer => _channel.Writer;
    public ChannelReader<string> Reader => _channel.Reader;
}
