/*
 * Runs log upload passes in the background: after a two-minute start delay it calls TickAsync
 * every 30 seconds until stopped. A tick returns early when the directive or local state disables
 * uploading or the _notBefore gate is closed. Otherwise it runs a pass if the periodic time is
 * due, a flush-eligible error occurred, or an unseen request arrived. The outcome then moves
 * _nextPeriodicAt and _notBefore, which persist across ticks with the failure count.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>
/// Log aktarım arka plan servisi — 30sn'de bir tick. Periyot dolduğunda, son turdan sonra
/// oluşan bir hata flush süresini aştığında ya da yeni bir istek geldiğinde aktarım turu
/// çalıştırır. Her tick'te <see cref="LogUploadDirectiveHolder"/>'dan güncel yönergeyi okur.
/// Geçici hatalarda üstel geri çekilme, kota durumunda sunucunun verdiği bekleme uygulanır.
/// </summary>
public sealed class DeviceLogUploadService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Cancellation during this start wait ends the service without any pass.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);

    private readonly DeviceLogUploader _uploader;
    private readonly LogUploadDirectiveHolder _directive;
    private readonly LogUploadStateStore _state;
    private readonly LogUploadErrorSignal _errors;
    private readonly TimeProvider _time;
    private readonly ILogger<DeviceLogUploadService> _logger;

    /// <summary>
    /// Start of the latest pass, null until one has run; errors at or before it are treated as
    /// already covered.
    /// </summary>
    private DateTimeOffset? _lastPassStartedAt;
    private int _transientFailures;
    /// <summary>
    /// Both gates start at MinValue, so the first tick that passes the enable checks runs a pass at
    /// once.
    /// </summary>
    private DateTimeOffset _nextPeriodicAt = DateTimeOffset.MinValue;
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;

    public DeviceLogUploadService(
        DeviceLogUploader uploader,
        LogUploadDirectiveHolder directive,
        LogUploadStateStore state,
        LogUploadErrorSignal errors,
        TimeProvider time,
        ILogger<DeviceLogUploadService> logger)
    {
        _uploader = uploader;
        _directive = directive;
        _state = state;
        _errors = errors;
        _time = time;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(InitialDelay, _time, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Log aktarımı turunda beklenmeyen hata.");
                // Any unexpected failure blocks passes for five minutes through the same gate used
                // by backoff and quota.
                _notBefore = _time.GetUtcNow() + TimeSpan.FromMinutes(5);
            }

            try { await Task.Delay(Tick, _time, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Tek tick; aktarım turu çalışmadıysa null döner.</summary>
    internal async Task<LogUploadPassResult?> TickAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow(); // tur boyunca tek saat okuması
        var directive = _directive.Current?.Directive;
        if (directive is null || !directive.Enabled) return null;
        var state = _state.Snapshot();
        if (!state.LocalEnabled) return null;               // lokalden kapatıldı → bu tick'te pass yok
        if (now < _notBefore) return null;                   // geri çekilme

        // An error qualifies when it is newer than the last pass start and ErrorFlushSeconds have
        // elapsed; with 60 s and an error at 10:00:00, the first tick at or after 10:01:00 runs.
        var hasError = _errors.LastErrorAtUtc is { } e
                    && (_lastPassStartedAt == null || e > _lastPassStartedAt.Value)
                    && now >= e + TimeSpan.FromSeconds(directive.ErrorFlushSeconds);
        // A null Requests list yields false through the == true comparison.
        var hasNew = directive.Requests?.Any(r => !state.Requests.ContainsKey(r.RequestId)) == true;
        if (now < _nextPeriodicAt && !hasError && !hasNew) return null;

        // Set before the pass so errors logged while it runs are later than this value and trigger
        // the next flush.
        _lastPassStartedAt = now;
        var result = await _uploader.RunPassAsync(directive, ct);

        var interval = TimeSpan.FromSeconds(directive.UploadIntervalSeconds);
        switch (result.Outcome)
        {
            case LogUploadPassOutcome.Completed:
            case LogUploadPassOutcome.NotReady:
                _transientFailures = 0;
                _nextPeriodicAt = now + interval;
                break;
            case LogUploadPassOutcome.MoreRemaining:
                _transientFailures = 0;
                _nextPeriodicAt = now; // kalan iş varsa periyot beklenmez
                break;
            case LogUploadPassOutcome.QuotaPaused:
                // The pause defaults to one hour; this case and Disabled leave the failure counter
                // unchanged.
                _notBefore = now + (result.RetryAfter ?? TimeSpan.FromHours(1));
                _nextPeriodicAt = _notBefore;
                break;
            case LogUploadPassOutcome.Disabled:
                _nextPeriodicAt = now + interval;
                break;
            case LogUploadPassOutcome.Transient:
            {
                _transientFailures++;
                // Minutes are 2^(n-1) with the exponent capped at 5 and the result at 30: failures
                // 1, 2, 3 give 1, 2, 4, and from the sixth on 32 is clamped to 30.
                var backoff = TimeSpan.FromMinutes(Math.Min(MaxBackoff.TotalMinutes, Math.Pow(2, Math.Min(_transientFailures - 1, 5))));
                _notBefore = now + backoff;
                _nextPeriodicAt = _notBefore;
                break;
            }
        }

        if (result.SegmentsSent > 0)
            _logger.LogDebug("Log aktarımı: {Segments} dilim, {Bytes} bayt gönderildi ({Outcome}).",
                result.SegmentsSent, result.RawBytesSent, result.Outcome);
        return result;
    }
}
