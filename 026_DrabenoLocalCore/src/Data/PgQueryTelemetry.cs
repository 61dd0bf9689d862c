/*
 * Collects in-process statistics on database commands and logs them. Each call to Record folds one
 * command's timing, row count and error flag into a lock-free per-statement counter, keyed by a
 * normalized form of the SQL text. Retry outcomes are tallied separately by
 * RecordSerializationRetry. Snapshot reads all counters without a lock. LogSummary goes through
 * TakePeriodSummary, which subtracts the totals saved at the previous summary, so each log line
 * covers only the time since the last call and the cumulative counters are never reset.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Data;

/// <summary>
/// Uygulama içi Postgres sorgu telemetri koleksiyonu. İstatistik runtime'da tek <see cref="Record"/> çağrısıyla toplanır.
/// Normalize edilen her komut metni için: çağrı sayısı / hata sayısı / dönen satır / süre (p50-p95-p99 dağılımı).
/// </summary>
public sealed class PgQueryTelemetry
{
    internal const int SummaryTopQueries = 5;

    private readonly ILogger _logger;
    private readonly int _slowQueryMs;
    private readonly bool _enabled;
    internal const double SuspendSuspectMs = 600000;

    /// <summary>
    /// Keyed by the Normalize output, compared ordinally, so queries that differ only in whitespace
    /// or in the length of a numbered parameter list share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, QueryStat> _queries = new(StringComparer.Ordinal);

    private long _serializationRetryCount;
    private long _deadlockRetryCount;
    private long _sqliteBusyRetryCount;
    private long _totalRetryDelayMs;
    private long _slowQueryCount;
    /// <summary>
    /// Slot i counts retries made at attempt number i. Attempts of 16 or more all land in the last
    /// slot, and negative attempts land in slot 0.
    /// </summary>
    private readonly long[] _retryAttemptHistogram = new long[17];

    /// <summary>
    /// Guards only the period baseline fields below. The counters themselves are updated with
    /// Interlocked and never take this lock.
    /// </summary>
    private readonly object _periodLock = new();
    /// <summary>
    /// Cumulative totals as they stood at the end of the last period. TakePeriodSummary subtracts
    /// these from the current totals and then replaces them.
    /// </summary>
    private long _periodStartedTimestamp = Stopwatch.GetTimestamp();
    private long _periodBaseSerialization;
    private long _periodBaseDeadlocks;
    private long _periodBaseSqliteBusy;
    private long _periodBaseRetryDelayMs;
    private long _periodBaseSlow;
    private Dictionary<string, QueryView> _periodBaseQueries = new(StringComparer.Ordinal);

    /// <summary>
    /// Exclusive upper bounds, kept in parallel with BucketLabels. The final infinity catches every
    /// value at or above 1000 ms.
    /// </summary>
    private static readonly double[] BucketUpperMs = { 10, 25, 50, 100, 250, 1000, double.PositiveInfinity };

    internal static readonly string[] BucketLabels =
        { "<10ms", "10-25ms", "25-50ms", "50-100ms", "100-250ms", "250-1000ms", ">1000ms" };

    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);

    private static readonly Regex InListExpansion = new(
        @"\(\s*@[A-Za-z_][A-Za-z0-9_]*?\d+(\s*,\s*@[A-Za-z_][A-Za-z0-9_]*?\d+)+\s*\)", RegexOptions.Compiled);

    private sealed class QueryStat
    {
        private readonly string _sql;
        private long _count;
        private long _errors;
        private long _totalRows;
        private long _totalMicros;
        private long _maxMicros;
        private readonly long[] _buckets = new long[BucketLabels.Length];

        public QueryStat(string sql) => _sql = sql;

        /// <summary>
        /// Each counter is updated atomically and on its own, so concurrent callers never block.
        /// Negative row counts are added as zero, and elapsed time is truncated to whole
        /// microseconds.
        /// </summary>
        public void Add(double elapsedMs, long rows, bool error)
        {
            Interlocked.Increment(ref _count);
            if (error)
                Interlocked.Increment(ref _errors);
            Interlocked.Add(ref _totalRows, rows < 0 ? 0 : rows);
            var micros = (long)(elapsedMs * 1000);
            Interlocked.Add(ref _totalMicros, micros);

            // Compare-and-swap loop for the maximum. It retries only while this sample is still
            // larger than the stored value and another thread changed that value in between.
            long prev;
            do
            {
                prev = Interlocked.Read(ref _maxMicros);
            } while (micros > prev && Interlocked.CompareExchange(ref _maxMicros, micros, prev) != prev);

            Interlocked.Increment(ref _buckets[BucketIndex(elapsedMs)]);
        }

        public QueryView ToView()
        {
            // Every field is read separately without a lock. The bucket copy feeds all three
            // percentiles, so p50, p95 and p99 agree with each other.
            var count = Interlocked.Read(ref _count);
            var bucketSnapshot = SnapshotLongs(_buckets);

            return new QueryView(
                Sql: _sql,
                Count: count,
                Errors: Interlocked.Read(ref _errors),
                MeanRows: count == 0 ? 0 : (double)Interlocked.Read(ref _totalRows) / count,
                TotalMs: Interlocked.Read(ref _totalMicros) / 1000.0,
                MeanMs: count == 0 ? 0 : Interlocked.Read(ref _totalMicros) / 1000.0 / count,
                MaxMs: Interlocked.Read(ref _maxMicros) / 1000.0,
                P50Ms: Percentile(bucketSnapshot, count, 0.50),
                P95Ms: Percentile(bucketSnapshot, count, 0.95),
                P99Ms: Percentile(bucketSnapshot, count, 0.99),
                Buckets: bucketSnapshot);
        }
    }

    public PgQueryTelemetry(ILogger logger, int slowQueryMs, bool enabled)
    {
        _logger = logger;
        _slowQueryMs = slowQueryMs;
        _enabled = enabled;
        Opens = new PgConnectionOpenStats(logger, enabled);
    }

    /// <summary>PgConnection açılış-maliyeti toplayıcısı.</summary>
    public PgConnectionOpenStats Opens { get; }

    public bool Enabled => _enabled;

    /// <summary>Yavaş sorgu logu eşiği (ms).</summary>
    public int SlowQueryThresholdMs => _slowQueryMs;

    public void Record(string commandText, double elapsedMs, long rows, bool error)
    {
        if (!_enabled) return;

        // Normalization happens before the suspend check, so the warning also logs the collapsed,
        // truncated text.
        var sql = Normalize(commandText);

        // Samples of 600000 ms (ten minutes) or more are only logged. They do not touch the
        // per-query stats or the slow-query count, so they cannot skew means or maxima.
        if (elapsedMs >= SuspendSuspectMs)
        {
            _logger.LogWarning(
                "PG sorgusu {Minutes:F0} dk sürmüş görünüyor — bilgisayar büyük olasılıkla uykuda/askıdaydı; yavaş sorgu istatistiğine katılmadı{Error}: {Sql}",
                elapsedMs / 60_000.0, error ? " (ERROR)" : string.Empty, Truncate(sql, 300));
            return;
        }

        // The static factory captures nothing. Under a race it may build a spare QueryStat, but
        // only one instance is kept per key.
        var stat = _queries.GetOrAdd(sql, static key => new QueryStat(key));
        stat.Add(elapsedMs, rows, error);

        // The threshold is inclusive. With slowQueryMs = 500, a 500.0 ms query is counted as slow
        // and logged.
        if (elapsedMs >= _slowQueryMs)
        {
            Interlocked.Increment(ref _slowQueryCount);
            _logger.LogWarning("PG slow query {ElapsedMs:F1}ms rows={Rows}{Error}: {Sql}",
                elapsedMs, rows, error ? " (ERROR)" : string.Empty, Truncate(sql, 300));
        }
    }

    public void RecordSerializationRetry(int attempt, string sqlState, int? sqliteErrorCode, double delayMs)
    {
        if (!_enabled) return;

        // 40001/40P01, Postgres'e özel tip toplamlarına girer; SQLITE_BUSY/LOCKED ise yerel SQLite
        // koruması olduğundan Postgres serialization histogramını kirletmesin diye ayrı sayaca gider.
        if (sqlState == "40001")
            Interlocked.Increment(ref _serializationRetryCount);
        else if (sqlState == "40P01")
            Interlocked.Increment(ref _deadlockRetryCount);
        else if (sqliteErrorCode is 5 or 6)
            Interlocked.Increment(ref _sqliteBusyRetryCount);
        else
            Interlocked.Increment(ref _serializationRetryCount); // bilinmeyen SQLSTATE: varsayılan gruba say

        // The fractional part of the delay is dropped, so many sub-millisecond delays can add up
        // to zero.
        Interlocked.Add(ref _totalRetryDelayMs, (long)delayMs);

        // For example, attempt 20 goes to index 16 and attempt -1 goes to index 0.
        var index = attempt < 0 ? 0 : Math.Min(attempt, _retryAttemptHistogram.Length - 1);
        Interlocked.Increment(ref _retryAttemptHistogram[index]);
    }

    public TelemetrySnapshot Snapshot()
    {
        // Sorted by cumulative total time, heaviest first, which is the order TakePeriodSummary
        // walks.
        var queries = _queries.Values
            .Select(static q => q.ToView())
            .OrderByDescending(static q => q.TotalMs)
            .ToArray();

        return new TelemetrySnapshot(
            Queries: queries,
            SerializationRetries: Interlocked.Read(ref _serializationRetryCount),
            Deadlocks: Interlocked.Read(ref _deadlockRetryCount),
            SqliteBusyRetries: Interlocked.Read(ref _sqliteBusyRetryCount),
            TotalRetryDelayMs: Interlocked.Read(ref _totalRetryDelayMs),
            RetryAttemptHistogram: SnapshotLongs(_retryAttemptHistogram));
    }

    /// <summary>Sorgu başına koleksiyonun özeti: çağrı sayısı, hata sayısı ve süre dağılımı (p50/p95/p99, ms).</summary>
    public sealed record QueryView(string Sql, long Count, long Errors, double MeanRows,
        double TotalMs, double MeanMs, double MaxMs, double P50Ms, double P95Ms, double P99Ms, long[] Buckets);

    /// <summary><see cref="PgQueryTelemetry.Snapshot"/>'ın değer örneği.</summary>
    public sealed record TelemetrySnapshot(IReadOnlyList<QueryView> Queries,
        long SerializationRetries, long Deadlocks, long SqliteBusyRetries, long TotalRetryDelayMs, long[] RetryAttemptHistogram);

    internal sealed record PeriodSummary(TimeSpan Period, long Queries, long SlowQueries, long Errors,
        long SerializationRetries, long Deadlocks, long SqliteBusyRetries, long RetryDelayMs, IReadOnlyList<PeriodQuery> Top);

    internal sealed record PeriodQuery(string Sql, long Count, long Errors, double TotalMs, double MeanMs, double P95Ms);

    /// <summary>
    /// Dönem-bazlı özet: önceki döneme göre fark çıkarılan bakış log'a yazılır.
    /// </summary>
    public void LogSummary()
    {
        if (!_enabled) return;
        // Reads the period start before TakePeriodSummary moves it forward, so the connection-open
        // summary covers the same interval.
        Opens.LogSummary(Stopwatch.GetElapsedTime(Volatile.Read(ref _periodStartedTimestamp)));
        var period = TakePeriodSummary();
        if (period is null)
            return;

        static string FormatQuery(PeriodQuery query)
        {
            var sqlText = Truncate(query.Sql, 120);
            // Uses the invariant culture so decimal separators in the log do not depend on the
            // machine locale.
            return string.Create(CultureInfo.InvariantCulture,
                $"calls={query.Count} totalMs={query.TotalMs:F0} mean={query.MeanMs:F1} p95={query.P95Ms:F0} err={query.Errors} :: {sqlText}");
        }

        var topText = string.Join(" | ", period.Top.Select(FormatQuery));
        _logger.LogInformation(
            "LC_PG_TELEMETRY: dönem={PeriodMinutes}dk sorgu={Queries} yavaş={SlowQueries} hata={Errors} retry40001={SerializationRetries} deadlock40P01={Deadlocks} sqliteBusy={SqliteBusyRetries} retryGecikme={RetryDelayMs}ms ilk5={TopQueries}",
            (long)Math.Round(period.Period.TotalMinutes), period.Queries, period.SlowQueries, period.Errors,
            period.SerializationRetries, period.Deadlocks, period.SqliteBusyRetries, period.RetryDelayMs, topText);
    }

    /// <summary>
    /// Dönem farkını al ve bir sonraki döngü için tabanı snapshot'la: kilit altında çalışır. Dönemde hiçbir hareket yoksa null döner.
    /// </summary>
    internal PeriodSummary? TakePeriodSummary()
    {
        lock (_periodLock)
        {
            // Holding the lock makes reading the totals and replacing the baseline one step, so
            // two concurrent summaries cannot both count the same delta.
            var snapshot = Snapshot();
            var slow = Interlocked.Read(ref _slowQueryCount);
            var periodEnd = Stopwatch.GetTimestamp();
            var period = Stopwatch.GetElapsedTime(_periodStartedTimestamp, periodEnd);

            var deltas = new List<PeriodQuery>();
            long queries = 0, errors = 0;
            var nextBaseQueries = new Dictionary<string, QueryView>(snapshot.Queries.Count, StringComparer.Ordinal);
            foreach (var q in snapshot.Queries)
            {
                nextBaseQueries[q.Sql] = q;
                _periodBaseQueries.TryGetValue(q.Sql, out var b);
                // A query first seen in this period has no baseline entry, so its full totals
                // count as the delta.
                var dc = q.Count - (b?.Count ?? 0);
                // Queries with no new calls are skipped but still copied into the next baseline
                // above.
                if (dc <= 0) continue;
                var de = q.Errors - (b?.Errors ?? 0);
                var dt = q.TotalMs - (b?.TotalMs ?? 0);
                var db = new long[q.Buckets.Length];
                for (var i = 0; i < db.Length; i++)
                    db[i] = q.Buckets[i] - (b is null || b.Buckets.Length <= i ? 0 : b.Buckets[i]);
                queries += dc;
                // Clamped at zero. Fields are read without a lock, so a baseline could have been
                // read mid-update.
                errors += Math.Max(0, de);
                deltas.Add(new PeriodQuery(q.Sql, dc, Math.Max(0, de), dt, dt / dc, Percentile(db, dc, 0.95)));
            }

            var serialization = snapshot.SerializationRetries - _periodBaseSerialization;
            var deadlocks = snapshot.Deadlocks - _periodBaseDeadlocks;
            var sqliteBusy = snapshot.SqliteBusyRetries - _periodBaseSqliteBusy;
            var retryDelay = snapshot.TotalRetryDelayMs - _periodBaseRetryDelayMs;
            var slowDelta = slow - _periodBaseSlow;

            // The baseline advances before the emptiness check. A quiet period therefore still
            // restarts the interval, and the next summary does not include it.
            _periodBaseQueries = nextBaseQueries;
            _periodBaseSerialization = snapshot.SerializationRetries;
            _periodBaseDeadlocks = snapshot.Deadlocks;
            _periodBaseSqliteBusy = snapshot.SqliteBusyRetries;
            _periodBaseRetryDelayMs = snapshot.TotalRetryDelayMs;
            _periodBaseSlow = slow;
            _periodStartedTimestamp = periodEnd;

            // Slow-query and retry-delay changes alone do not make a period worth logging. Only
            // calls and the three retry kinds do.
            if (queries == 0 && serialization == 0 && deadlocks == 0 && sqliteBusy == 0)
                return null;

            // Ranks by time spent within this period, not over the whole lifetime, and keeps the
            // top five.
            var topDeltas = deltas.OrderByDescending(static d => d.TotalMs).Take(SummaryTopQueries).ToArray();
            return new PeriodSummary(period, queries, slowDelta, errors, serialization, deadlocks, sqliteBusy, retryDelay, topDeltas);
        }
    }

    /// <summary>
    /// Sorgu metnini serileştirilebilir bir anahtar biçimine indirger: parametreli desen aynen tutulur (literal basılmadığı için
    /// veri log'a girmez), yalnız boşluklar normalize edilip IN (@list) uzunluk-genişlemesi kanonikleştirilir.
    /// </summary>
    internal static string Normalize(string? sql)
    {
        if (string.IsNullOrEmpty(sql)) return string.Empty;
        // The list is collapsed before whitespace is normalized, because the pattern already
        // tolerates spaces. For example, "WHERE id IN (@id0,\n @id1)" becomes "WHERE id IN
        // (@list)".
        var s = InListExpansion.Replace(sql, "(@list)");
        return WhitespaceRun.Replace(s, " ").Trim();
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : string.Concat(s.AsSpan(0, max), "…");

    private static long[] SnapshotLongs(long[] src)
    {
        var d = new long[src.Length];
        // Copies element by element with atomic reads, so each slot is read whole. The array as a
        // whole is not captured at a single instant.
        for (var i = 0; i < src.Length; i++) d[i] = Interlocked.Read(ref src[i]);
        return d;
    }

    internal static int BucketIndex(double elapsedMs)
    {
        // Returns the first bucket whose bound is strictly above the value. For example, 10 ms
        // maps to index 1 (10-25ms) and 1500 ms maps to index 6. A NaN value fails every
        // comparison and also ends in the last bucket.
        for (var i = 0; i < BucketUpperMs.Length; i++)
            if (elapsedMs < BucketUpperMs[i]) return i;
        return BucketUpperMs.Length - 1;
    }

    /// <summary>
    /// Bucket üst sınırlarından yaklaşık <paramref name="p"/>-quantile (üst sınır değeri; +inf son bucket için 1000).
    /// </summary>
    private static double Percentile(long[] buckets, long count, double p)
    {
        if (count == 0) return 0;
        // Walks the cumulative counts until they reach p times count. For example, with count 20
        // and buckets [10,8,2,0,…], the p95 target is 19, the running sums are 10, 18, 20, and the
        // result is 50.
        var target = p * count;
        long cumulative = 0;
        for (var i = 0; i < buckets.Length; i++)
        {
            cumulative += buckets[i];
            if (cumulative >= target)
            {
                var upper = BucketUpperMs[i];
                return double.IsPositiveInfinity(upper) ? 1000 : upper;
            }
        }
        // Reached only when the buckets add up to less than the target, which can happen if count
        // and buckets were read at different moments. The result is then the largest finite bound,
        // 1000.
        return BucketUpperMs[^2];
    }
}
