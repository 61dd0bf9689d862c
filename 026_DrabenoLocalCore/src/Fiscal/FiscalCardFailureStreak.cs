/*
 * Tracks runs of failed card payments per device profile key and turns them into log entries.
 * RecordFailure keeps a time-ordered queue of failure instants and drops those older than Window.
 * Once the window count reaches Threshold, it logs one warning and then a summary at most every
 * SummaryInterval. RecordSuccess ends the run, logging a recovery when a warning was issued, while
 * CurrentCount and ActiveStreak only read. Each profile's state is created on first use, never
 * removed, and only touched under a lock on that state object.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Drabeno.LocalCore.Infrastructure.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Cihaz profili başına art arda başarısız kartlı ödemeleri sayar: eşik aşılınca bir uyarı, seri sürdükçe aralıklı özet,
/// seri bir kart başarısıyla bitince düzelme kaydı yazar.
/// </summary>
public sealed class FiscalCardFailureStreak
{
    /// <summary>Eşik aşıldıktan sonra özet uyarıları arasındaki en kısa süre.</summary>
    public static readonly TimeSpan SummaryInterval = TimeSpan.FromMinutes(30);

    public const string ThresholdKey = "Fiscal:CardFailureStreakThreshold";
    public const string WindowMinutesKey = "Fiscal:CardFailureStreakWindowMinutes";

    public const int DefaultThreshold = 4;
    public const int DefaultWindowMinutes = 60;
    public const int RecentCodeCount = 5;

    internal const string FirstWarningTemplate =
        "Kartlı ödeme art arda başarısız: cihaz={Profile} sağlayıcı={Provider} art arda={Count} " +
        "sonKodlar={Codes} sonKartBaşarısı={LastCardSuccess} pencereDk={WindowMinutes}";

    internal const string SummaryTemplate =
        "Kartlı ödeme art arda başarısız (özet): cihaz={Profile} sağlayıcı={Provider} art arda={Count} " +
        "toplam={Total} süre={Duration} sonKodlar={Codes} sonKartBaşarısı={LastCardSuccess} pencereDk={WindowMinutes}";

    internal const string QuietTemplate =
        "Kartlı ödeme başarısız (seri): cihaz={Profile} sağlayıcı={Provider} art arda={Count} toplam={Total} kod={Code}";

    internal const string RecoveredTemplate =
        "Kartlı ödeme düzeldi: art arda {Total} başarısızlık, süre={Duration} cihaz={Profile} sağlayıcı={Provider}";

    private readonly ConcurrentDictionary<string, State> _states = new(StringComparer.Ordinal);

    private readonly ILogger<FiscalCardFailureStreak> _log;

    /// <summary>
    /// Falls back to 4 failures and 60 minutes when the keys are absent; the other constructor then
    /// clamps both.
    /// </summary>
    public FiscalCardFailureStreak(IConfiguration config, ILogger<FiscalCardFailureStreak> log)
        : this(config.GetValue(ThresholdKey, DefaultThreshold),
               TimeSpan.FromMinutes(config.GetValue(WindowMinutesKey, DefaultWindowMinutes)),
               log)
    {
    }

    public FiscalCardFailureStreak(int threshold, TimeSpan window, ILogger<FiscalCardFailureStreak> log)
    {
        // Out-of-range values are clamped, not rejected: a threshold of 0 becomes 1, and a
        // 2000-minute window becomes 1440.
        Threshold = Math.Clamp(threshold, 1, 1000);
        Window = TimeSpan.FromMinutes(Math.Clamp(window.TotalMinutes, 1, 1440));
        _log = log;
    }

    /// <summary>Uyarı için gereken art arda başarısızlık sayısı.</summary>
    public int Threshold { get; }

    /// <summary>Başarısızlıkların seriye sayıldığı zaman penceresi.</summary>
    public TimeSpan Window { get; }

    /// <summary>Bir başarısızlığı kaydeder. Eşik aşıldıysa penceredeki başarısızlık sayısını, aksi halde null döner.</summary>
    public int? RecordFailure(string profileKey, string provider, string code, DateTimeOffset now)
    {
        var state = _states.GetOrAdd(profileKey, _ => new State());
        lock (state)
        {
            // Saat geri alındıysa önceki başarısızlıklar atılır.
            if (state.LastFailureAt is { } last && last > now)
            {
                // Clearing the queue keeps it in ascending time order, which Prune depends on.
                state.Failures.Clear();
            }

            // With Threshold 4 and a 60-minute window, after failures at 10:00, 10:20 and 10:40, a
            // failure at 11:05 gives cutoff 10:05, so 10:00 is dropped and the count is 3, which
            // returns null.
            Prune(state, now);
            if (state.Failures.Count is 0)
            {
                // An empty window starts a new series, so Total counts failures since the window
                // last emptied or a success, and is never below the window count.
                ResetSeries(state);
            }

            state.Failures.Enqueue(now);
            state.Total++;
            state.FirstFailureAt ??= now;
            state.LastFailureAt = now;
            // Blank codes are stored as "?", and only the last five codes are kept for log text.
            state.RecentCodes.Enqueue(string.IsNullOrWhiteSpace(code) ? "?" : code);
            while (state.RecentCodes.Count > RecentCodeCount)
            {
                state.RecentCodes.Dequeue();
            }

            var count = state.Failures.Count;
            var codes = string.Join(",", state.RecentCodes);
            if (count < Threshold)
            {
                _log.LogDebug(QuietTemplate, profileKey, provider, count, state.Total, code);
                return null;
            }

            // The warning is logged once per series; later failures log a summary only after 30
            // minutes since the last warning, otherwise at debug level.
            if (!state.Announced)
            {
                state.Announced = true;
                state.LastWarnAt = now;
                _log.LogWarning(FirstWarningTemplate, profileKey, provider, count, codes, LastSuccessText(state.LastCardSuccessAt), (int)Window.TotalMinutes);
            }
            else if (now - state.LastWarnAt >= SummaryInterval)
            {
                state.LastWarnAt = now;
                // FirstFailureAt was assigned earlier in this call, so it holds a value here.
                _log.LogWarning(SummaryTemplate, profileKey, provider, count, state.Total,
                    LifecycleMonitorWorker.Duration(now - state.FirstFailureAt!.Value), codes, LastSuccessText(state.LastCardSuccessAt), (int)Window.TotalMinutes);
            }
            else
            {
                _log.LogDebug(QuietTemplate, profileKey, provider, count, state.Total, code);
            }
            // The window count is returned for every failure at or above the threshold, whether or
            // not anything was logged as a warning.
            return count;
        }
    }

    /// <summary>Bir kart başarısını kaydeder ve seriyi sıfırlar; son başarısızlıktan önce başlamış denemeler seriyi bitirmez.</summary>
    public void RecordSuccess(string profileKey, string provider, DateTimeOffset attemptAt, DateTimeOffset now)
    {
        var state = _states.GetOrAdd(profileKey, _ => new State());

        lock (state)
        {
            // A success whose attempt started before the latest failure cannot clear failures that
            // happened after it began.
            if (state.LastFailureAt is { } last && attemptAt < last)
            {
                _log.LogDebug("Kartlı başarı serinin son başarısızlığından önce başlamış denemeye ait (geç benimseme); seri sürüyor. " +
                    "cihaz={Profile} deneme={AttemptAt:O} sonHata={Last:O}", profileKey, attemptAt, last);
                return;
            }

            // A series that never reached the threshold ends without a recovery entry.
            if (state.Announced && state.FirstFailureAt is { } first)
            {
                _log.LogInformation(RecoveredTemplate, state.Total, LifecycleMonitorWorker.Duration(now - first), profileKey, provider);
            }

            state.Failures.Clear();
            ResetSeries(state);
            // The success time, not the attempt time, is stored; ResetSeries leaves it untouched,
            // so warnings in later series still show it.
            state.LastCardSuccessAt = now;
        }
    }

    /// <summary>Penceredeki başarısızlık sayısı eşiğe ulaştıysa o sayıyı, aksi halde null döner.</summary>
    public int? ActiveStreak(string profileKey, DateTimeOffset now)
    {
        var count = CurrentCount(profileKey, now);
        return count >= Threshold ? count : null;
    }

    /// <summary>Penceredeki güncel başarısızlık sayısı.</summary>
    public int CurrentCount(string profileKey, DateTimeOffset now)
    {
        // Unknown profiles count as zero, and no state is created for them.
        if (!_states.TryGetValue(profileKey, out var state))
        {
            return 0;
        }

        lock (state)
        {
            var cutoff = now - Window;
            // Counts without pruning, leaving the queue unchanged; entries later than now are
            // excluded too.
            return state.Failures.Count(at => at >= cutoff && at <= now);
        }
    }

    private void Prune(State state, DateTimeOffset now)
    {
        var cutoff = now - Window;
        // Stops at the first entry inside the window, relying on ascending order.
        while (state.Failures.Count > 0 && state.Failures.Peek() < cutoff)
        {
            state.Failures.Dequeue();
        }
    }

    private static void ResetSeries(State state)
    {
        state.RecentCodes.Clear();
        state.Total = 0;
        state.FirstFailureAt = null;
        state.LastFailureAt = null;
        state.Announced = false;
    }

    private static string LastSuccessText(DateTimeOffset? at)
    {
        // UTC time in a fixed invariant format, or a fixed word when no card success has been
        // recorded.
        return at is null ? "yok" : at.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    private sealed class State
    {
        public Queue<DateTimeOffset> Failures { get; } = new();

        public Queue<string> RecentCodes { get; } = new();

        public int Total { get; set; }

        public DateTimeOffset? FirstFailureAt { get; set; }

        public DateTimeOffset? LastFailureAt { get; set; }

        public bool Announced { get; set; }

        /// <summary>
        /// Only compared after Announced is set, which assigns it too, so its default value is
        /// never compared.
        /// </summary>
        public DateTimeOffset LastWarnAt { get; set; }

        public DateTimeOffset? LastCardSuccessAt { get; set; }
    }
}
