/*
 * Applies a vendor-issued update directive only when four gates pass in order: the current time is
 * inside the directive's window, no earlier update marker is still stored, any backoff for that
 * command id has expired, and no other apply is running. Once those pass, it reports DOWNLOADING
 * and calls the update service. The result is then reported as INSTALLING, turned into a scheduled
 * retry for the listed transient reason codes, or reported as FAILED. Per-command retry state and
 * the running flag live on the instance, so they are shared across concurrent HandleAsync calls.
 * Outcome reporting errors other than cancellation are logged and swallowed, so they never change
 * which path the handler takes.
 */
using System.Collections.Concurrent;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security.Update;

public sealed class UpdateDirectiveHandler : IUpdateDirectiveHandler
{
    private readonly IUpdateService _updateService;
    private readonly IUpdateOutcomeReporter _reporter;
    private readonly UpdateMarkerStore _markerStore;
    private readonly ILogger<UpdateDirectiveHandler> _logger;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Set to 0 when idle and 1 while an apply runs. It is changed only through Interlocked, so
    /// exactly one concurrent caller wins the 0-to-1 swap.
    /// </summary>
    private int _applying;
    /// <summary>
    /// Keyed by command id. An entry is removed when the apply starts or the command finally fails,
    /// so backoff counts only consecutive transient failures.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RetryState> _retries = new();

    /// <summary>
    /// Geçici (ağ/API) hatalarında kademeli geri çekilme (1/2/5/10/20 dk).
    /// Geçici olmayan hatalarda hiç kullanılmaz: komut doğrudan FAILED olur.
    /// </summary>
    internal static readonly TimeSpan[] TransientRetryDelays =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(20),
    };

    /// <summary>
    /// Ordinal comparer makes the match exact and case-sensitive; any reason code not listed here
    /// goes straight to FAILED.
    /// </summary>
    internal static readonly HashSet<string> TransientReasonCodes = new(StringComparer.Ordinal)
    {
        "DOWNLOAD_FAILED",          // indirme hatası
        "FEED_UNAVAILABLE",         // güncelleme feed'i erişilemiyor (geçici)
        "UPDATE_ALREADY_IN_PROGRESS", // işlem kilidi — bir sonraki turda serbest kalabilir
    };

    /// <summary>
    /// Failures is the count of consecutive transient failures; NextAttemptUtc is the time of that
    /// failure plus the delay for that count.
    /// </summary>
    private sealed record RetryState(int Failures, DateTimeOffset NextAttemptUtc);

    public UpdateDirectiveHandler(
        IUpdateService updateService,
        IUpdateOutcomeReporter reporter,
        UpdateMarkerStore markerStore,
        ILogger<UpdateDirectiveHandler> logger,
        TimeProvider? clock = null)
    {
        _updateService = updateService;
        _reporter = reporter;
        _markerStore = markerStore;
        _logger = logger;
        // Lets tests drive the window and backoff checks with a controlled clock; without one the
        // system clock is used.
        _clock = clock ?? TimeProvider.System;
    }

    public async Task HandleAsync(UpdateDirective directive, CancellationToken ct)
    {
        // The same instant is used for the window check, the backoff check and the next-attempt
        // time, so all three decisions agree.
        var now = _clock.GetUtcNow();
        if (!directive.IsWithinWindow(now))
        {
            _logger.LogDebug(
                "LC_UPDATE_DIRECTIVE_DEFERRED updateTo={Version} windowStart={Start} windowEnd={End} detail=outside_window",
                directive.TargetVersion, directive.WindowStartUtc, directive.WindowEndUtc);
            return;
        }

        // Önceki bir güncelleme henüz sonuçlanmadıysa (marker duruyor) yeni bir
        // uygulama başlatılmaz.
        if (HasUnresolvedUpdate())
        {
            _logger.LogInformation(
                "LC_UPDATE_DIRECTIVE_SKIPPED updateTo={Version} detail=update_already_in_flight",
                directive.TargetVersion);
            return;
        }

        // Geçici bir hatanın geri çekilmesi içindeyiz — süre dolana kadar bekle.
        if (_retries.TryGetValue(directive.CommandId, out var retry) && now < retry.NextAttemptUtc)
        {
            // A directive arriving at or after NextAttemptUtc passes this gate and retries; one
            // arriving earlier returns without reporting anything.
            _logger.LogDebug(
                "LC_UPDATE_DIRECTIVE_DEFERRED commandId={CommandId} updateTo={Version} nextAttemptUtc={Next} detail=transient_retry_backoff",
                directive.CommandId, directive.TargetVersion, retry.NextAttemptUtc);
            return;
        }

        // Tek-seferde: eşzamanlı iki direktif çift uygulama başlatmasın.
        if (Interlocked.CompareExchange(ref _applying, 1, 0) != 0)
        {
            _logger.LogDebug("LC_UPDATE_DIRECTIVE_SKIPPED detail=apply_already_running");
            return;
        }
        // The gate is held from here; the finally block releases it even when the apply throws or
        // is cancelled.
        try
        {
            _logger.LogWarning(
                "LC_UPDATE_DIRECTIVE_APPLYING commandId={CommandId} updateTo={Version} detail=vendor_mandated_within_window",
                directive.CommandId, directive.TargetVersion);

            await ReportSafeAsync(directive.CommandId, "DOWNLOADING", null, null, ct).ConfigureAwait(false);
            var result = await _updateService.ApplyAsync(ct, false, directive.CommandId).ConfigureAwait(false);

            if (result.Started)
            {
                // Clearing history on success means a later transient failure for the same command
                // starts again at the first delay.
                _retries.TryRemove(directive.CommandId, out _);
                await ReportSafeAsync(directive.CommandId, "INSTALLING", null, result.Detail, ct).ConfigureAwait(false);
                _logger.LogWarning(
                    "LC_UPDATE_DIRECTIVE_LAUNCHED commandId={CommandId} updateTo={Version}",
                    directive.CommandId, result.Detail ?? directive.TargetVersion);
                return;
            }

            // Geçici ağ/API hatası: komut hemen FAILED olmasın. Hâlâ DOWNLOADING
            // olarak raporla ve kademeli geri çek; bütçe tükenince FAILED'a düşer.
            if (TryScheduleTransientRetry(directive, result, now, out var scheduled))
            {
                // Example: a third consecutive DOWNLOAD_FAILED at 10:00 gives Failures 3 and a
                // detail starting "retry 3/5 at" with a time five minutes later.
                await ReportSafeAsync(
                    directive.CommandId, "DOWNLOADING", result.ReasonCode,
                    $"retry {scheduled.Failures}/{TransientRetryDelays.Length} at {scheduled.NextAttemptUtc:o}: {result.Detail}",
                    ct).ConfigureAwait(false);
                _logger.LogWarning(
                    "LC_UPDATE_DIRECTIVE_RETRY_SCHEDULED commandId={CommandId} updateTo={Version} reason={Reason} attempt={Attempt}/{Max} nextAttemptUtc={Next} detail={Detail}",
                    directive.CommandId, directive.TargetVersion, result.ReasonCode,
                    scheduled.Failures, TransientRetryDelays.Length, scheduled.NextAttemptUtc,
                    result.Detail ?? "(yok)");
                return;
            }

            // Reached for non-transient codes or when the five-step budget is used up; the entry
            // is dropped so it cannot block anything later.
            _retries.TryRemove(directive.CommandId, out _);
            await ReportSafeAsync(directive.CommandId, "FAILED", result.ReasonCode, result.Detail, ct).ConfigureAwait(false);
            _logger.LogWarning(
                "LC_UPDATE_DIRECTIVE_FAILED commandId={CommandId} updateTo={Version} reason={Reason} detail={Detail}",
                directive.CommandId, directive.TargetVersion, result.ReasonCode, result.Detail ?? "(yok)");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and propagates unreported; any other exception
            // becomes a FAILED report with the handler's own reason code.
            _logger.LogError(ex, "LC_UPDATE_DIRECTIVE_ERROR commandId={CommandId}", directive.CommandId);
            await ReportSafeAsync(directive.CommandId, "FAILED", "DIRECTIVE_HANDLER_ERROR", ex.Message, ct).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref _applying, 0);
        }
    }

    private bool TryScheduleTransientRetry(
        UpdateDirective directive, UpdateApplyResult result, DateTimeOffset now, out RetryState retry)
    {
        // Assigned only to satisfy the out parameter; the caller reads it only when the method
        // returns true.
        retry = null!;
        if (!TransientReasonCodes.Contains(result.ReasonCode))
        {
            return false;
        }
        // Example: prior Failures 4 gives 5, which selects the 20-minute delay at index 4; prior 5
        // gives 6, which exceeds the length 5 and returns false.
        var failures = (_retries.TryGetValue(directive.CommandId, out var prior) ? prior.Failures : 0) + 1;
        if (failures > TransientRetryDelays.Length)
        {
            return false; // Geri çekilme bütçesi tükendi — FAILED'a düş.
        }
        retry = new RetryState(failures, now + TransientRetryDelays[failures - 1]);
        _retries[directive.CommandId] = retry;
        return true;
    }

    /// <summary>
    /// Yerel marker hâlâ duruyorsa önceki güncelleme sonuçlanmamıştır.
    /// Okunamayan marker tutucu biçimde sonuçlanmamış sayılır.
    /// </summary>
    private bool HasUnresolvedUpdate()
    {
        try
        {
            return _markerStore.TryRead() is not null;
        }
        catch
        {
            return true; // okunamayan marker — bu yolda tutucu
        }
    }

    private async Task ReportSafeAsync(Guid commandId, string status, string? reasonCode, string? detail, CancellationToken ct)
    {
        try
        {
            // Cancellation still propagates to the caller, while any other reporting error is
            // logged at debug level.
            await _reporter.ReportUpdateOutcomeAsync(commandId, status, reasonCode, detail, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Güncelleme durumu bildirilemedi (status={Status}).", status);
        }
    }
}
