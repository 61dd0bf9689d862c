using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Npgsql;
using Serilog.Core;
using Serilog.Events;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Bastırılan zemin gürültüsünün özeti.
/// </summary>
public sealed record DatabaseOutageQuietSummary(
    long Suppressed, IReadOnlyList<KeyValuePair<string, long>> TopSources)
{
    /// <summary>Kesinti etkin değilken döndürülen boş özet.</summary>
    public static readonly DatabaseOutageQuietSummary Empty = new(0, Array.Empty<KeyValuePair<string, long>>());

    /// <summary>
    /// Kaynaklar "ad=adet" biçiminde, virgülle ayrılmış; kaynak yoksa "-".
    /// </summary>
    public string SourcesText => TopSources.Count == 0
        ? "-"
        : string.Join(", ", TopSources.Select(kv => $"{kv.Key}={kv.Value}"));
}

/// <summary>
/// Ana kasa koparken günlüğü dolduran zemin gürültüsünü (istemci iletişim hataları ve
/// 5xx istek günlükleri) bastırır ve kaynak başına sayar. Kesinti bittikten sonra
/// <see cref="TailGrace"/> boyunca yalnız istemci iletişim hataları bastırılmaya devam eder.
/// </summary>
public sealed class DatabaseOutageQuiet
{
    /// <summary>Serilog'un HTTP günlüğünü attığı kaynak; yalnız 5xx yanıtı elenir.</summary>
    private const string RequestLoggingSource = "Serilog.AspNetCore.RequestLoggingMiddleware";
    /// <summary>Özette ayrı ayrı sayılacak kaynak adedi.</summary>
    private const int TopSourceCount = 5;

    /// <summary>
    /// Process-wide instance on the system clock. Other instances can take their own TimeProvider.
    /// </summary>
    public static DatabaseOutageQuiet Instance { get; } = new DatabaseOutageQuiet();

    /// <summary>Kesinti bittikten sonra istemci iletişim hatalarının bastırılmaya devam
    /// ettiği süre.</summary>
    public static readonly TimeSpan TailGrace = TimeSpan.FromSeconds(20);

    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    /// <summary>
    /// Outage-phase count. Events suppressed during the closing window go to _tailSuppressed
    /// instead.
    /// </summary>
    private long _suppressed;
    private volatile bool _active;
    /// <summary>
    /// Replaced with a fresh dictionary, not cleared, at End and at tail completion, so each
    /// phase's source counts start over.
    /// </summary>
    private ConcurrentDictionary<string, long> _bySource = new();

    // Kapanış sonrası pencereye aitler; duvar saati değil durağan saat.
    private long _tailUntil;
    private long _tailSuppressed;

    public DatabaseOutageQuiet(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public bool Active => _active;

    public long Suppressed => Interlocked.Read(ref _suppressed);

    /// <summary>Kapanış penceresi açık mı? (Bastırma kararı <see cref="TrySuppress"/> içindedir.)</summary>
    public bool TailPending => Interlocked.Read(ref _tailUntil) != 0;

    /// <summary>Kapanış penceresinde bastırılan adet; pencere <see cref="Begin"/> ile
    /// kapatılırsa <see cref="Suppressed"/>'a eklenir.</summary>
    public long TailSuppressed => Interlocked.Read(ref _tailSuppressed);

    // Faz alanlarının tamamı _gate ile korunur (Begin/End/TryCompleteTail).
    // Kilit içinde G/Ç yapılmaz.

    /// <summary>Kesinti başında çağrılır. Önceki kapanış penceresi hâlâ açıksa kapatılır ve
    /// pencerede bastırılan adet sayaca eklenir.</summary>
    public void Begin()
    {
        lock (_gate)
        {
            // Repeated Begin calls are no-ops.
            if (_active)
            {
                return;
            }

            // An open window is folded into the outage count. Its per-source counts also remain in
            // _bySource, so they appear in the next End summary.
            if (Interlocked.Exchange(ref _tailUntil, 0) != 0)
            {
                Interlocked.Add(ref _suppressed, Interlocked.Exchange(ref _tailSuppressed, 0));
            }

            _active = true;
        }
    }

    /// <summary>
    /// Kesinti bitince çağrılır: özet alınır, sayaç sıfırlanır ve <see cref="TailGrace"/>
    /// süreli kapanış penceresi açılır.
    /// </summary>
    public DatabaseOutageQuietSummary End()
    {
        lock (_gate)
        {
            if (!_active)
            {
                return DatabaseOutageQuietSummary.Empty;
            }

            var summary = Snapshot();
            Interlocked.Exchange(ref _suppressed, 0);
            _bySource = new ConcurrentDictionary<string, long>();
            Interlocked.Exchange(ref _tailSuppressed, 0);
            // Example: at 10,000,000 ticks per second, the deadline is 200,000,000 ticks ahead.
            var due = _clock.GetTimestamp() + (long)(TailGrace.TotalSeconds * _clock.TimestampFrequency);
            // A deadline that lands exactly on 0 is bumped to 1 so it cannot read as closed.
            Interlocked.Exchange(ref _tailUntil, due == 0 ? 1 : due); // 0 = kapalı sentineli
            _active = false;
            return summary;
        }
    }

    /// <summary>
    /// Kapanış penceresinin vadesi geçmişse pencerede bastırılanların özetini döndürür ve
    /// pencereyi kapatır; değilse null.
    /// </summary>
    public DatabaseOutageQuietSummary? TryCompleteTail()
    {
        lock (_gate)
        {
            var until = Interlocked.Read(ref _tailUntil);
            // Null while no window exists or the deadline has not passed, so callers may poll this
            // repeatedly.
            if (until == 0 || _clock.GetTimestamp() < until)
            {
                return null;
            }

            Interlocked.Exchange(ref _tailUntil, 0);
            // Source counts here cover only the window, since End reset the dictionary.
            var summary = new DatabaseOutageQuietSummary(Interlocked.Exchange(ref _tailSuppressed, 0),
                                                         TopSources());
            _bySource = new ConcurrentDictionary<string, long>();
            return summary;
        }
    }

    public DatabaseOutageQuietSummary Snapshot() => new(Suppressed, TopSources());

    /// <summary>
    /// At most five sources. Equal counts are ordered by ordinal name, so the summary is
    /// deterministic.
    /// </summary>
    private List<KeyValuePair<string, long>> TopSources() =>
        _bySource.OrderByDescending(kv => kv.Value)
                 .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                 .Take(TopSourceCount)
                 .ToList();

    /// <summary>Serilog hattı için: true dönerse olay dosyaya girmez.</summary>
    public bool TrySuppress(LogEvent logEvent)
    {
        // Read without the lock because this runs for every log event.
        if (_active)
        {
            if (!IsOutageNoise(logEvent))
            {
                return false;
            }

            Interlocked.Increment(ref _suppressed);
            _bySource.AddOrUpdate(SourceName(logEvent), 1, (_, n) => n + 1);
            return true;
        }

        // Etkin değilken: yalnız kapanış penceresi açıksa ve olay istemci iletişim
        // ailesindeyse bastırılır.
        var tailUntil = Interlocked.Read(ref _tailUntil);
        // Once the deadline passes, events are kept, but TailPending stays true until
        // TryCompleteTail closes the window.
        if (tailUntil == 0 || _clock.GetTimestamp() >= tailUntil || !IsTailNoise(logEvent))
        {
            return false;
        }

        Interlocked.Increment(ref _tailSuppressed);
        _bySource.AddOrUpdate(SourceName(logEvent), 1, (_, n) => n + 1);
        return true;
    }

    /// <summary>
    /// Bilinen zemin gürültüsü: uyarı/hata düzeyindeki istemci iletişim istisnaları ve
    /// istek günlüğündeki 5xx yanıtları. HTTP 400/404/409 gibi hatalar elenmez.
    /// </summary>
    internal static bool IsOutageNoise(LogEvent logEvent)
    {
        if (logEvent.Exception is not null)
        {
            // Events carrying an exception are judged only by it, never by status code.
            return logEvent.Level is LogEventLevel.Warning or LogEventLevel.Error
                   && IsClientCommunicationFailure(logEvent.Exception);
        }

        // StatusCode must be an int scalar. Any other shape keeps the event.
        if (logEvent.Level is LogEventLevel.Warning or LogEventLevel.Error
            && SourceContext(logEvent) == RequestLoggingSource
            && logEvent.Properties.TryGetValue("StatusCode", out var status)
            && status is ScalarValue { Value: int code })
        {
            // Yalnız 5xx; 400/409 gibi yanıtlar günlükte kalır.
            return code >= 500;
        }

        return false;
    }

    /// <summary>
    /// Kapanış penceresinin dar elemesi: yalnız bilinen istemci iletişim ailesi.
    /// </summary>
    internal static bool IsTailNoise(LogEvent logEvent)
    {
        // Narrower than the outage filter: 5xx request logs are kept once the outage has ended.
        return logEvent.Level is LogEventLevel.Warning or LogEventLevel.Error
               && logEvent.Exception is not null
               && IsClientCommunicationFailure(logEvent.Exception);
    }

    /// <summary>
    /// İstisna ağacında Postgres sunucu hatası olmayan geçici bir Npgsql istisnası var mı?
    /// AggregateException içindekiler ve iç istisnalar en fazla 8 kat derinliğe kadar taranır.
    /// </summary>
    public static bool IsClientCommunicationFailure(Exception ex)
    {
        return HasClientCommunicationFailure(ex, depth: 0);
    }

    private static bool HasClientCommunicationFailure(Exception ex, int depth)
    {
        // Depth starts at 0, so exceptions through depth 8 are checked. Anything deeper counts as
        // no match.
        if (depth > 8)
        {
            return false;
        }

        // PostgresException derives from NpgsqlException. It is excluded so server-side errors
        // stay in the log.
        if (ex is NpgsqlException { IsTransient: true } and not PostgresException)
        {
            return true;
        }

        if (ex is AggregateException aggregate)
        {
            // All inner exceptions are checked. The aggregate's own InnerException is one of them,
            // so it is not followed again.
            return aggregate.InnerExceptions.Any(inner => HasClientCommunicationFailure(inner, depth + 1));
        }

        return ex.InnerException is { } innerException
               && HasClientCommunicationFailure(innerException, depth + 1);
    }

    /// <summary>Olayın SourceContext özelliği.</summary>
    private static string? SourceContext(LogEvent logEvent) =>
        logEvent.Properties.TryGetValue("SourceContext", out var value)
        && value is ScalarValue { Value: string source }
            ? source
            : null;

    private static string SourceName(LogEvent logEvent)
    {
        var source = SourceContext(logEvent);
        if (source is null)
        {
            return "?";
        }

        // All request logs share one bucket.
        if (source == RequestLoggingSource)
        {
            return "HTTP 5xx";
        }

        var dot = source.LastIndexOf('.');
        // Keeps the last segment, e.g. "A.B.OrderService" becomes "OrderService". Equal names from
        // different namespaces share one count.
        return dot < 0 ? source : source[(dot + 1)..];
    }
}

/// <summary>
/// Serilog filtresi: <see cref="DatabaseOutageQuiet"/> bastırdığı olayları dışarıda bırakır.
/// </summary>
public sealed class DatabaseOutageQuietFilter : ILogEventFilter
{
    private readonly DatabaseOutageQuiet _quiet;

    public DatabaseOutageQuietFilter(DatabaseOutageQuiet quiet)
    {
        _quiet = quiet;
    }

    /// <summary>
    /// Serilog keeps an event only when this returns true.
    /// </summary>
    public bool IsEnabled(LogEvent logEvent) => !_quiet.TrySuppress(logEvent);
}
