/*
 * Counts requests per method and route pattern between snapshots, keeping for each a total, 4xx
 * and 5xx counts, slow and denied counts, a latency histogram and the maximum time. Record runs
 * once per request, and TakeSnapshot atomically swaps in an empty table and turns the old one into
 * RequestSummaryRow values, so each snapshot covers the period since the previous one. New
 * patterns beyond MaxRoutes are pooled under one overflow key.
 */
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;

namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// Route başına istek sayaçları; bellekte sınırlı sayıda route tutulur.
///
/// Yolla toplanır — sorgu dizesiz, route kalıbıyla: <c>/backoffice/cari/{id:int}</c> ile
/// <c>/backoffice/cari/search</c> ayrı dönüş, ayrı süre dağılımı olmalı.
/// </summary>
public sealed class RequestStats
{
    private const int MaxRoutes = 300;
    private const string Overflow = "(diğer)";

    /// <summary>
    /// Upper bounds in milliseconds of the histogram buckets; the final infinity ensures every
    /// finite time lands in some bucket.
    /// </summary>
    internal static readonly double[] Buckets = [25, 50, 100, 250, 500, 1000, 2000, 5000, double.PositiveInfinity];

    private ConcurrentDictionary<string, RouteStat> _routes = new(StringComparer.Ordinal);

    /// <summary>
    /// İsteği yöntem ve route kalıbına göre sayar; route sayısı sınıra ulaşınca yeni kalıplar tek satırda toplanır.
    /// </summary>
    public void Record(HttpContext context, int status, double elapsedMs)
    {
        var key = $"{context.Request.Method} {RouteKey(context)}";
        // The field is read once so the lookup and the insert use the same table even if
        // TakeSnapshot swaps it meanwhile.
        var routes = _routes;

        if (!routes.TryGetValue(key, out var stat))
        {
            // Keys already present keep counting after the cap; only unseen ones fall into
            // "(diğer)".
            stat = routes.Count >= MaxRoutes
                ? routes.GetOrAdd(Overflow, _ => new RouteStat())
                : routes.GetOrAdd(key, _ => new RouteStat());
        }

        stat.Add(status, elapsedMs, RequestLogPolicy.IsStreamingPath(context.Request.Path.Value));
    }

    internal static string RouteKey(HttpContext context)
    {
        // Uses the matched endpoint's pattern text, so "/backoffice/cari/7?x=1" counts under
        // "/backoffice/cari/{id:int}". Requests without a route endpoint share "(eşleşmeyen)", and
        // a missing leading slash is added so both forms share one key.
        var raw = (context.GetEndpoint() as Microsoft.AspNetCore.Routing.RouteEndpoint)?.RoutePattern?.RawText;

        return raw is { Length: > 0 }
            ? (raw.StartsWith('/') ? raw : '/' + raw)
            : "(eşleşmeyen)";
    }

    /// <summary>
    /// Birikmiş sayaçları döndürür ve yerine boş bir tablo koyar; kayıt yoksa null döner.
    /// </summary>
    public RequestSummary? TakeSnapshot()
    {
        var previous = Interlocked.Exchange(ref _routes, new ConcurrentDictionary<string, RouteStat>(StringComparer.Ordinal));

        if (previous.IsEmpty)
        {
            return null;
        }

        return new RequestSummary([.. previous.Select(kv => kv.Value.ToRow(kv.Key))]);
    }

    private sealed class RouteStat
    {
        private readonly long[] _buckets = new long[Buckets.Length];
        private readonly object _gate = new();
        private long _count;
        private long _e4xx;
        private long _e5xx;
        private long _slow;
        private long _denied;
        private double _maxMs;

        public void Add(int status, double ms, bool streaming)
        {
            // The total includes streaming requests while the histogram excludes them, so the
            // sample sum in ToRow can be smaller than Count.
            Interlocked.Increment(ref _count);

            if (status >= 500)
            {
                Interlocked.Increment(ref _e5xx);
            }
            else if (status >= 400)
            {
                Interlocked.Increment(ref _e4xx);
            }

            if (AuthDenialQuiet.IsDenialStatus(status))
            {
                Interlocked.Increment(ref _denied);
            }

            // Akış istekleri bağlantı boyunca açık kalır; süreleri yavaşlık ve dağılım ölçümüne katılmaz.
            if (streaming)
            {
                return;
            }

            if (ms > RequestLogPolicy.SlowMs)
            {
                Interlocked.Increment(ref _slow);
            }

            // Bounds are inclusive: 100 ms lands in index 2 (≤100), and 120 ms lands in index 3
            // (≤250).
            var i = 0;
            while (ms > Buckets[i])
            {
                i++;
            }

            Interlocked.Increment(ref _buckets[i]);

            // Interlocked has no max operation for double, so the compare-and-set runs under the
            // lock.
            lock (_gate)
            {
                if (ms > _maxMs)
                {
                    _maxMs = ms;
                }
            }
        }

        public RequestSummaryRow ToRow(string key)
        {
            var samples = _buckets.Sum();

            double? p95Upper = null;

            if (samples > 0)
            {
                // Example: 40 samples give a target of 38, and bucket counts 10, 20, 8 reach 38 at
                // the 100 ms bucket, so P95 is reported as at most 100. A result of infinity means
                // the 95th percentile exceeded 5000 ms.
                var target = (long)Math.Ceiling(samples * 0.95);
                var seen = 0L;

                for (var i = 0; i < _buckets.Length; i++)
                {
                    seen += _buckets[i];

                    if (seen >= target)
                    {
                        p95Upper = Buckets[i];
                        break;
                    }
                }
            }

            double max;

            lock (_gate)
            {
                max = _maxMs;
            }

            return new RequestSummaryRow(
                key,
                Interlocked.Read(ref _count),
                Interlocked.Read(ref _e4xx),
                Interlocked.Read(ref _e5xx),
                Interlocked.Read(ref _slow),
                p95Upper,
                samples > 0 ? max : null,
                Interlocked.Read(ref _denied));
        }
    }
}

public sealed record RequestSummaryRow(
    string Route,
    long Count,
    long Client4xx,
    long Server5xx,
    long Slow,
    double? P95UpperMs,
    double? MaxMs,
    long Denied = 0);
