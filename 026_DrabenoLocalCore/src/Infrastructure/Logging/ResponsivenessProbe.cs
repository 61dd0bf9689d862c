using System.Diagnostics;

using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// Yanıt-verebilirlik ölçer (süreç içi yan-kanal): ayrı bir izleme iş parçacığı her saniye uyanır ve
/// zamanlayıcı sapmasını (tik-gecikmesi) ve iş parçacığı havuzuna kuyruklanan bir işin başlama gecikmesini
/// (havuz-gecikmesi) ölçer. Eşiği aşan takılmalar bir olay olarak toplanır ve olay kapandığında sistem
/// belleği, süreç belleği ve GC sayılarıyla birlikte <c>LC_STALL</c> satırı olarak log'a yazılır.
///
/// Salt okunur gözlemci: iş mantığında, tutulan durumda veya API sözleşmelerinde değişiklik yapmaz.
/// </summary>
public sealed class ResponsivenessProbe : BackgroundService
{
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly ILogger<ResponsivenessProbe> _log;
    private readonly StallEpisodeTracker _tracker = new();

    public ResponsivenessProbe(ILogger<ResponsivenessProbe> log)
    {
        _log = log;
    }

    /// <summary>
    /// Ölçümler ayrı bir arka plan iş parçacığında yürür; iş parçacığı havuzu meşgulken de tiklemeye devam eder.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var name = "LC_STALL probe";
        // A dedicated thread keeps ticking while the thread pool is starved. IsBackground means it
        // never keeps the process alive.
        var thread = new Thread(() => Run(stoppingToken)) { IsBackground = true, Name = name, Priority = ThreadPriority.Normal };
        thread.Start();
        // The host does not wait for the thread; it ends on cancellation.
        return Task.CompletedTask;
    }

    private void Run(CancellationToken ct)
    {
        // Havuz-gecikmesi ölçer: iş parçacığı havuzuna kuyruklanan bir işin çalışmaya başlamasına kadar geçen süre.
        long poolQueuedAt = 0;
        // poolQueuedAt == 0 means no measuring work item is pending. At most one is in flight at a
        // time.
        double poolLagMs = 0;
        object poolLock = new();

        long last = Stopwatch.GetTimestamp();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // İptal edilirse bekleme erken biter.
                if (ct.WaitHandle.WaitOne(Interval))
                {
                    break;
                }
                var now = Stopwatch.GetTimestamp();

                // Tik-gecikmesi: beklenen aralığın ötesinde geçen süre.
                double tickLagMs = 0;
                // Example: the wait returned after 2300 ms, so the overshoot is 1300 ms, which is
                // above the 1000 ms threshold. An early return gives a negative value, clamped to
                // 0 below.
                double overshootMs = Stopwatch.GetElapsedTime(last, now).TotalMilliseconds - Interval.TotalMilliseconds;
                tickLagMs = Math.Max(tickLagMs, overshootMs);

                // The timestamp resets every tick, so each lag covers one interval only.
                last = now;

                double measuredPoolLag;
                lock (poolLock)
                {
                    // While the item is still queued, the lag keeps growing with elapsed time. A
                    // starved pool therefore shows up before the item ever runs.
                    if (poolQueuedAt == 0)
                    {
                        // Bekleyen ölçüm yok: son tamamlanan ölçümün değeri.
                        measuredPoolLag = poolLagMs;
                    }
                    else
                    {
                        // Önceki iş hâlâ başlamadı: kuyruklandığından beri geçen süre.
                        measuredPoolLag = Stopwatch.GetElapsedTime(poolQueuedAt, now).TotalMilliseconds;
                    }

                    if (poolQueuedAt == 0)
                    {
                        poolLagMs = 0;
                        poolQueuedAt = now;
                        // The work item measures its own start delay under the same lock and marks
                        // the slot free.
                        ThreadPool.UnsafeQueueUserWorkItem(_ =>
                        {
                            lock (poolLock)
                            {
                                poolLagMs = Stopwatch.GetElapsedTime(poolQueuedAt).TotalMilliseconds;
                                poolQueuedAt = 0;
                            }
                        }, null);
                    }
                }

                var mem = SystemMemory.Read();

                var episode = _tracker.Observe(new StallSample(DateTimeOffset.Now, tickLagMs, measuredPoolLag, mem));
                if (episode is not null)
                {
                    Write(episode);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Per-tick errors go to debug level and the loop keeps going.
                _log.LogDebug(ex, "LC_STALL ölçer tikinde hata.");
            }
        }
    }

    private void Write(StallEpisode e)
    {
        // Process and GC figures are read when the episode is written. That is at least 10 quiet
        // seconds after the last stall, not during it.
        using var proc = Process.GetCurrentProcess();
        _log.LogWarning(
            "LC_STALL: {Start:HH:mm:ss}→{End:HH:mm:ss} ({Seconds:0} sn) yanıt gecikti — teşhis={Diagnosis} " +
            "tikGecikmesi maks={TickMax:0}ms toplam={TickTotal:0}ms havuzGecikmesi maks={PoolMax:0}ms " +
            "sistemBoşRAM min={AvailMin} / {Total} commit maks={CommitMax}/{CommitLimit} " +
            "süreç çalışmaKümesi={WorkingSet} özel={Private} gcHeap={GcHeap} gc0/1/2={Gc0}/{Gc1}/{Gc2}",
            e.Start, e.End, (e.End - e.Start).TotalSeconds, e.Diagnosis,
            e.TickLagMaxMs, e.TickLagTotalMs, e.PoolLagMaxMs,
            Mb(e.AvailableMinBytes), Mb(e.TotalBytes), Mb(e.CommitMaxBytes), Mb(e.CommitLimitBytes),
            Mb(proc.WorkingSet64), Mb(proc.PrivateMemorySize64), Mb(GC.GetTotalMemory(false)),
            GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
    }

    private static string Mb(long? bytes) => bytes is { } b ? StartupBanner.Megabytes(b) : "?";
}

/// <summary>Tek bir ölçüm: zaman, tik-gecikmesi, havuz-gecikmesi ve o anki sistem belleği.</summary>
internal sealed record StallSample(
    DateTimeOffset At,
    double TickLagMs,
    double PoolLagMs,
    SystemMemory.Snapshot? Memory);

/// <summary>Bir takılma olayı: başlangıç/bitiş, gecikme en büyük/toplam değerleri ve olay boyunca bellek durumu.</summary>
internal sealed record StallEpisode(
    DateTimeOffset Start,
    DateTimeOffset End,
    double TickLagMaxMs,
    double TickLagTotalMs,
    double PoolLagMaxMs,
    long? AvailableMinBytes,
    long? TotalBytes,
    long? CommitMaxBytes,
    long? CommitLimitBytes)
{
    /// <summary>Tik-gecikmesi eşiği aştıysa makine, aksi hâlde süreç (iş parçacığı havuzu) kaynaklı sayılır.</summary>
    public string Diagnosis => TickLagMaxMs >= StallEpisodeTracker.StallThresholdMs
        ? "makine(CPU/RAM/disk)"
        : "süreç(iş parçacığı havuzu)";
}

/// <summary>
/// Ölçümleri takılma olaylarına toplar: tik- veya havuz-gecikmesi eşiği aşınca olay başlar,
/// <see cref="QuietToClose"/> boyunca yeni takılma olmazsa olay kapanır ve döndürülür.
/// </summary>
internal sealed class StallEpisodeTracker
{
    internal const double StallThresholdMs = 1000;

    internal static readonly TimeSpan QuietToClose = TimeSpan.FromSeconds(10);

    private DateTimeOffset? _start;
    private DateTimeOffset _lastStall;
    private double _tickMax, _tickTotal, _poolMax;
    private long? _availMin, _total, _commitMax, _commitLimit;

    public StallEpisode? Observe(StallSample s)
    {
        // Either lag reaching 1000 ms marks the sample as stalled.
        var stalled = s.TickLagMs >= StallThresholdMs || s.PoolLagMs >= StallThresholdMs;
        if (stalled)
        {
            if (_start is null)
            {
                // The start is backdated by the tick lag. Example: a sample at 12:00:05 with 2000
                // ms lag starts the episode at 12:00:03.
                _start = s.At - TimeSpan.FromMilliseconds(s.TickLagMs);
                // Aggregates are reset only when a new episode opens.
                _tickMax = _tickTotal = _poolMax = 0;
                _availMin = _total = _commitMax = _commitLimit = null;
            }
            _lastStall = s.At;
            _tickMax = Math.Max(_tickMax, s.TickLagMs);
            _tickTotal += s.TickLagMs;
            _poolMax = Math.Max(_poolMax, s.PoolLagMs);
        }

        // Memory is folded in on every sample while an episode is open, quiet ones included.
        // Samples without memory are skipped.
        if (_start is not null && s.Memory is { } m)
        {
            _availMin = _availMin is null ? m.AvailableBytes : Math.Min(_availMin.Value, m.AvailableBytes);
            _commitMax = _commitMax is null ? m.CommitBytes : Math.Max(_commitMax.Value, m.CommitBytes);
            _total = m.TotalBytes;
            _commitLimit = m.CommitLimitBytes;
        }

        // Closing needs a non-stalled sample at least 10 s after the last stall, which is about 10
        // quiet ticks. End is the last stall, not the close time.
        if (_start is not null && !stalled && s.At - _lastStall >= QuietToClose)
        {
            var ep = new StallEpisode(_start.Value, _lastStall, _tickMax, _tickTotal, _poolMax,
                _availMin, _total, _commitMax, _commitLimit);
            // The other fields are left as they are; the next episode start resets them.
            _start = null;
            return ep;
        }

        return null;
    }
}
