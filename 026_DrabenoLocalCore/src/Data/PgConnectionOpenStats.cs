/*
 * Collects statistics on PostgreSQL connection opens. Callers report each successful open with its
 * duration, process id and sync/async kind, each failed open with its exception, and each close.
 * Successful opens go into a fixed ten-bucket duration histogram inside the current Period, and
 * failures are classified into counters. An open-connection counter and its per-period peak are
 * kept with Interlocked and Volatile operations, while Period and the peak are only touched under
 * _periodLock. TakePeriodSummary swaps in a fresh Period and derives percentiles from bucket
 * bounds, LogSummary writes the result as one line, and slow opens and non-cancelled failures are
 * also logged as warnings when they happen.
 */
using System.Globalization;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Drabeno.LocalCore.Data;

/// <summary>
/// PG bağlantı açma gözlemi: her açma 10 kovalı histograma işlenir. Ayrıca açık bağlantı sayısı,
/// dönem tepesi ve yavaş/hatalı açmalar izlenir.
///
/// `Enabled` false iken tüm kayıt yöntemleri hemen döner; ölçüm kapalıyken maliyet yoktur.
/// </summary>
public sealed class PgConnectionOpenStats
{
    // Yavaş açma eşiği (ms).
    internal const double SlowOpenMs = 2000;
    // _seenPids en fazla bu kadar; aşılırsa küme temizlenir.
    internal const int MaxTrackedPids = 4096;

    // Kova üst sınırları (ms); son kova = sonsuz.
    private static readonly double[] BucketUpperMs = { 1, 10, 50, 250, 1000, 2000, 5000, 8000, 15000, double.PositiveInfinity };

    private readonly ILogger _logger;
    private readonly bool _enabled;
    /// <summary>
    /// Counts ids added to _seenPids so the size cap can be checked without counting the
    /// dictionary; it is reset to zero together with the clear.
    /// </summary>
    private int _seenPidCount;
    /// <summary>
    /// Pool timeout and maximum pool size are only echoed in warnings and summaries; they stay 0
    /// until SetPoolConfig is called.
    /// </summary>
    private int _timeoutSeconds;
    private int _maxPoolSize;

    /// <summary>
    /// Raised by RecordOpened and lowered by RecordClosed; failed opens never change it.
    /// </summary>
    private int _currentOpen;
    /// <summary>
    /// Highest _currentOpen seen by RecordOpened in the current period; it is compared and written
    /// only under _periodLock.
    /// </summary>
    private int _periodPeakOpen;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, byte> _seenPids = new();
    private readonly object _periodLock = new();
    /// <summary>
    /// Replaced, never cleared, by TakePeriodSummary, so a summary reads a Period that no later Add
    /// can reach.
    /// </summary>
    private Period _period = new();

    public PgConnectionOpenStats(ILogger logger, bool enabled)
    {
        _logger = logger;
        _enabled = enabled;
    }

    public bool Enabled => _enabled;

    /// <summary>Özette göstermek için havuz ayarları.</summary>
    public void SetPoolConfig(int timeoutSeconds, int maxPoolSize)
    {
        Volatile.Write(ref _timeoutSeconds, timeoutSeconds);
        Volatile.Write(ref _maxPoolSize, maxPoolSize);
    }

    /// <summary>Şu an açık bağlantı sayısı (açılan − kapanan).</summary>
    public int CurrentOpen => Volatile.Read(ref _currentOpen);

    public void RecordOpened(double elapsedMs, int processId, bool async)
    {
        if (!_enabled)
        {
            return;
        }

        // The counter is raised before the duration filter below, so an over-long open still
        // counts as open and RecordClosed stays balanced with it.
        int current = Interlocked.Increment(ref _currentOpen);

        // Aşırı uzun süreler istatistiğe alınmaz; açık sayacı yine de artar.
        if (elapsedMs >= 600000)
        {
            // 600000 ms is ten minutes; such an open also skips peak tracking, the new/pooled
            // decision and the slow-open warning.
            return;
        }

        // İlk kez görülen süreç kimliği "yeni", aksi halde "havuz" sayılır.
        if (Volatile.Read(ref _seenPidCount) >= MaxTrackedPids)
        {
            // Küme dolunca tamamen temizlenip sayaç sıfırlanır.
            _seenPids.Clear();
            Volatile.Write(ref _seenPidCount, 0);
        }

        // TryAdd returns true only the first time an id is seen since the last clear, so after a
        // clear, ids already seen count as new again.
        bool isNewProcess = _seenPids.TryAdd(processId, 0);
        if (isNewProcess)
        {
            Interlocked.Increment(ref _seenPidCount);
        }

        lock (_periodLock)
        {
            // The value returned by Increment is used rather than rereading the field, so each
            // open compares its own count against the peak.
            if (current > _periodPeakOpen)
            {
                _periodPeakOpen = current;
            }

            _period.Add(elapsedMs, isNewProcess, async);
        }

        if (elapsedMs >= SlowOpenMs)
        {
            _logger.LogWarning(
                "PG bağlantı açma yavaş {ElapsedMs:F0}ms tür={Kind} açık={Open}/{MaxPool} timeout={TimeoutSeconds}sn",
                elapsedMs,
                isNewProcess ? "yeni" : "havuz",
                current,
                Volatile.Read(ref _maxPoolSize),
                Volatile.Read(ref _timeoutSeconds));
        }
    }

    /// <summary>Açma başarısız (zaman aşımı, havuz dolu, ağ vb.). İptaller sayılır ama günlüğe yazılmaz.</summary>
    public void RecordOpenFailed(double elapsedMs, Exception error, bool async)
    {
        if (!_enabled)
        {
            return;
        }

        // Classification happens outside the lock; only the counter update needs _periodLock.
        OpenFailure kind = Classify(error);

        lock (_periodLock)
        {
            _period.AddFailure(kind, async);
        }

        // Cancelled opens have already been counted in the period above; only the warning is
        // skipped.
        if (kind == OpenFailure.Cancelled)
        {
            return;
        }

        _logger.LogWarning(
            "PG bağlantı açılamadı {ElapsedMs:F0}ms sebep={Reason} açık={Open}/{MaxPool} timeout={TimeoutSeconds}sn",
            elapsedMs,
            ReasonLabel(kind),
            Volatile.Read(ref _currentOpen),
            Volatile.Read(ref _maxPoolSize),
            Volatile.Read(ref _timeoutSeconds));
    }

    public void RecordClosed()
    {
        if (!_enabled)
        {
            return;
        }

        Interlocked.Decrement(ref _currentOpen);
    }

    /// <summary>
    /// Geçerli dönemi alır ve sıfırlar; dönem tepesi mevcut açık sayıdan yeniden başlar.
    /// Dönemde hiç açma ya da hata yoksa null döndürür.
    /// </summary>
    internal OpenPeriodSummary? TakePeriodSummary(TimeSpan elapsed)
    {
        // If this method is called directly it gathers data even when Enabled is false; only
        // LogSummary checks the flag.
        lock (_periodLock)
        {
            var p = _period;
            int peak = _periodPeakOpen;

            _period = new Period();
            // The next period's peak starts at the connections still open, so connections left
            // open across the boundary still count in it.
            _periodPeakOpen = Volatile.Read(ref _currentOpen);

            // A period with only failures still yields a summary; its percentiles are 0 because
            // Percentile returns 0 for a zero count.
            if (p.Count == 0 && p.Failures == 0)
            {
                return null;
            }

            return new OpenPeriodSummary(
                Period: elapsed,
                Opens: p.Count,
                New: p.NewCount,
                Pooled: p.Count - p.NewCount,
                Sync: p.SyncCount,
                Async: p.AsyncCount,
                P50Ms: Percentile(p.All, p.Count, 0.50),
                P95Ms: Percentile(p.All, p.Count, 0.95),
                P99Ms: Percentile(p.All, p.Count, 0.99),
                MaxMs: p.MaxMs,
                AtLeast1s: p.AtLeast(1000),
                AtLeast2s: p.AtLeast(SlowOpenMs),
                AtLeast5s: p.AtLeast(5000),
                AtLeast8s: p.AtLeast(8000),
                NewP95Ms: Percentile(p.New, p.NewCount, 0.95),
                MaxNewMs: p.MaxNewMs,
                MaxPooledMs: p.MaxPooledMs,
                Failures: p.Failures,
                FailTimeout: p.FailTimeout,
                FailPoolExhausted: p.FailPoolExhausted,
                FailNetwork: p.FailNetwork,
                FailOther: p.FailOther,
                FailCancelled: p.FailCancelled,
                PeakOpen: peak,
                MaxPoolSize: Volatile.Read(ref _maxPoolSize),
                TimeoutSeconds: Volatile.Read(ref _timeoutSeconds));
        }
    }

    /// <summary>
    /// Dönem özetini tek satır olarak günlüğe yazar.
    /// </summary>
    internal void LogSummary(TimeSpan elapsed)
    {
        if (!_enabled)
        {
            return;
        }

        OpenPeriodSummary? s = TakePeriodSummary(elapsed);
        if (s == null)
        {
            return;
        }

        _logger.LogInformation("{Line}", FormatLine(s));
    }

    /// <summary>
    /// Dönem özet satırını değişmez kültürle biçimlendirir.
    /// </summary>
    internal static string FormatLine(OpenPeriodSummary s)
    {
        var inv = CultureInfo.InvariantCulture;
        // Period minutes are rounded with Math.Round's default to-even mode, for example 90
        // seconds gives 1.5 and prints 2dk.
        return string.Create(inv, $"LC_PG_OPEN: dönem={(long)Math.Round(s.Period.TotalMinutes)}dk " +
            $"açma={s.Opens} havuz={s.Pooled} yeni={s.New} " +
            $"senkron={s.Sync} async={s.Async} " +
            $"p50≤{s.P50Ms:F0}ms p95≤{s.P95Ms:F0}ms p99≤{s.P99Ms:F0}ms maks={s.MaxMs:F0}ms " +
            $"≥1sn={s.AtLeast1s} ≥2sn={s.AtLeast2s} ≥5sn={s.AtLeast5s} ≥8sn={s.AtLeast8s} " +
            $"yeniP95≤{s.NewP95Ms:F0}ms yeniMaks={s.MaxNewMs:F0}ms havuzMaks={s.MaxPooledMs:F0}ms " +
            $"hata={s.Failures} zamanAşımı={s.FailTimeout} havuzDolu={s.FailPoolExhausted} ağ={s.FailNetwork} diğer={s.FailOther} iptal={s.FailCancelled} " +
            $"eşzamanlıTepe={s.PeakOpen}/{s.MaxPoolSize} timeout={s.TimeoutSeconds}sn");
    }

    /// <summary>Hatayı `InnerException` zinciri boyunca sınıflandırır.</summary>
    internal static OpenFailure Classify(Exception error)
    {
        // Each exception in the chain is tested against all four checks before moving inward, so
        // an outer TimeoutException wins over an inner SocketException. Within one exception,
        // cancellation comes first, then the pool message, then socket, then timeout.
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            if (e is OperationCanceledException)
            {
                return OpenFailure.Cancelled;
            }

            // Havuz doluluğu mesaj metninden tanınır.
            if (e.Message.Contains("pool", StringComparison.OrdinalIgnoreCase)
                && e.Message.Contains("exhausted", StringComparison.OrdinalIgnoreCase))
            {
                return OpenFailure.PoolExhausted;
            }

            if (e is SocketException)
            {
                return OpenFailure.Network;
            }

            if (e is TimeoutException)
            {
                return OpenFailure.Timeout;
            }
        }

        // `IOException` sarmalayan `NpgsqlException` ağ hatası sayılır.
        if (error is Npgsql.NpgsqlException && error.InnerException is IOException)
        {
            return OpenFailure.Network;
        }

        return OpenFailure.Other;
    }

    /// <summary>
    /// Chooses both the period counter that AddFailure increments and the label that ReasonLabel
    /// gives in the warning.
    /// </summary>
    internal enum OpenFailure
    {
        Timeout,
        PoolExhausted,
        Network,
        Cancelled,
        Other,
    }

    private static string ReasonLabel(OpenFailure kind) => kind switch
    {
        OpenFailure.Timeout => "zaman_aşımı",
        OpenFailure.PoolExhausted => "havuz_dolu",
        OpenFailure.Network => "ağ",
        OpenFailure.Cancelled => "iptal",
        _ => "diğer",
    };

    /// <summary>
    /// Returns the first bucket whose upper bound is strictly greater than the value, so 10 ms goes
    /// to index 2 (bound 50), not index 1. NaN and infinity fail every comparison and land in the
    /// last bucket.
    /// </summary>
    internal static int BucketIndex(double elapsedMs)
    {
        for (int i = 0; i < BucketUpperMs.Length; i++)
        {
            if (elapsedMs < BucketUpperMs[i])
            {
                return i;
            }
        }

        // Reached only when no comparison succeeds, such as for NaN, since the last bound is
        // infinite.
        return BucketUpperMs.Length - 1;
    }

    /// <summary>
    /// Yüzdeliğin düştüğü kovanın üst sınırı. Sonsuz kovaya düşen yüzdelik için bir önceki
    /// kovanın sınırı döner.
    /// </summary>
    private static double Percentile(long[] buckets, long count, double p)
    {
        if (count == 0)
        {
            return 0;
        }

        // Example with buckets 3,5,2 and count 10: for p 0.95 the target is 9.5, the running sums
        // are 3, 8 and 10, and the result is bucket 2's bound, 50 ms. For p 0.50 the target is 5
        // and the result is 10 ms.
        double target = p * count;
        long cum = 0;
        for (int i = 0; i < buckets.Length; i++)
        {
            cum += buckets[i];
            if (cum >= target)
            {
                // An infinite bound cannot be reported, so the 15000 ms bound of the previous
                // bucket is returned instead. Opens in the last bucket are therefore shown as at
                // most 15000 ms.
                return double.IsPositiveInfinity(BucketUpperMs[i])
                    ? BucketUpperMs[^2]
                    : BucketUpperMs[i];
            }
        }

        // Returned only if the running sum never reaches the target, which happens when count is
        // larger than the bucket total.
        return BucketUpperMs[^2];
    }

    internal sealed record OpenPeriodSummary(
        TimeSpan Period,
        long Opens,
        long New,
        long Pooled,
        long Sync,
        long Async,
        double P50Ms,
        double P95Ms,
        double P99Ms,
        double MaxMs,
        long AtLeast1s,
        long AtLeast2s,
        long AtLeast5s,
        long AtLeast8s,
        double NewP95Ms,
        double MaxNewMs,
        double MaxPooledMs,
        long Failures,
        long FailTimeout,
        long FailPoolExhausted,
        long FailNetwork,
        long FailOther,
        long FailCancelled,
        int PeakOpen,
        int MaxPoolSize,
        int TimeoutSeconds);

    /// <summary>
    /// Holds one period's mutable counters; every method of it is called under _periodLock in the
    /// outer class.
    /// </summary>
    private sealed class Period
    {
        public long Count;
        public long NewCount;
        /// <summary>
        /// SyncCount and AsyncCount include both successful and failed opens, so their sum equals
        /// Count plus Failures.
        /// </summary>
        public long SyncCount;
        public long AsyncCount;
        public readonly long[] All = new long[BucketUpperMs.Length];
        /// <summary>
        /// Histogram of only the opens whose process id was first seen; the pooled count is derived
        /// as Count minus NewCount instead of being stored.
        /// </summary>
        public readonly long[] New = new long[BucketUpperMs.Length];
        /// <summary>
        /// Keeps every duration of 1000 ms or more, so AtLeast can count exact thresholds that the
        /// bucket bounds cannot show.
        /// </summary>
        private readonly List<double> _slow = [];
        public double MaxMs;
        public double MaxNewMs;
        public double MaxPooledMs;
        public long Failures;
        public long FailTimeout;
        public long FailPoolExhausted;
        public long FailNetwork;
        public long FailOther;
        public long FailCancelled;

        public void Add(double ms, bool isNew, bool async)
        {
            Count++;
            if (async)
            {
                AsyncCount++;
            }
            else
            {
                SyncCount++;
            }

            int idx = BucketIndex(ms);
            All[idx]++;
            if (ms > MaxMs)
            {
                MaxMs = ms;
            }

            if (isNew)
            {
                NewCount++;
                New[idx]++;
                if (ms > MaxNewMs)
                {
                    MaxNewMs = ms;
                }
            }
            else if (ms > MaxPooledMs)
            {
                MaxPooledMs = ms;
            }

            if (ms >= 1000)
            {
                _slow.Add(ms);
            }
        }

        public void AddFailure(OpenFailure kind, bool async)
        {
            Failures++;
            if (async)
            {
                AsyncCount++;
            }
            else
            {
                SyncCount++;
            }

            switch (kind)
            {
                case OpenFailure.Timeout:
                    FailTimeout++;
                    break;
                case OpenFailure.PoolExhausted:
                    FailPoolExhausted++;
                    break;
                case OpenFailure.Network:
                    FailNetwork++;
                    break;
                case OpenFailure.Cancelled:
                    FailCancelled++;
                    break;
                default:
                    FailOther++;
                    break;
            }
        }

        /// <summary>
        /// Only values of 1000 ms or more are stored in _slow, so this count is correct only for
        /// thresholds at or above 1000; all four thresholds used in the summary meet that.
        /// </summary>
        public long AtLeast(double ms) => _slow.Count(x => x >= ms);
    }
}
