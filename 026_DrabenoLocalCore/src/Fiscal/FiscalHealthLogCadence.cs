using System.Collections.Concurrent;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Mali cihaz sağlık turunun log gürültüsü politikası: art arda hata dizisi başına ilk uyarı,
/// hata kodu değişimi ve seyrek "hâlâ başarısız" satırları; meşgul atlanan turlar için seyrek uyarı.
/// Persist edilen <c>last_health_status</c> değerini etkilemez.
/// </summary>
public sealed class FiscalHealthLogCadence
{
    /// <summary>Aynı hata sürerken "hâlâ başarısız" satırlarının aralığı (kod değişince hemen yazılır).</summary>
    public static readonly TimeSpan SummaryInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Rozeti <see cref="StatusNotReady"/> yapan hata kodları; geri kalan her kod
    /// <see cref="StatusUnreachable"/> sayılır.
    /// </summary>
    public static readonly IReadOnlySet<string> NotReadyCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "ERR_INVALID_STATE",
        "ERR_NO_PAPER",
        "ERR_PRINTER_BATTERY_LOW_POWER",
        "PAVO_PAIRING_PENDING"
    };

    public const string StatusUnreachable = "Unreachable";

    public const string StatusNotReady = "NotReady";

    /// <summary>Hata koduna göre rozet sınıfı. <see cref="NotReadyCodes"/> dışı her kod = <see cref="StatusUnreachable"/>.</summary>
    public static string StatusFor(string? code)
        => code is not null && NotReadyCodes.Contains(code) ? StatusNotReady : StatusUnreachable;

    /// <summary>Meşgul atlama uyarısı için gereken en az tur sayısı.</summary>
    public const int SkipWarnMinTours = 6;

    /// <summary>Meşgul atlama dizisinin ilk uyarıdan önce sürmesi gereken en kısa süre.</summary>
    public static readonly TimeSpan SkipWarnAfter = TimeSpan.FromMinutes(30);

    private sealed class SkipStreak(DateTimeOffset since)
    {
        public DateTimeOffset Since { get; } = since;
        public int Tours { get; set; }
        public DateTimeOffset? LastWarnAt { get; set; }
    }

    private readonly ConcurrentDictionary<string, SkipStreak> _skips = new(StringComparer.Ordinal);

    /// <summary>
    /// Tur cihaza gerçekten gitti: son yoklama zamanını kaydeder ve meşgul atlama dizisini kırar.
    /// </summary>
    public void OnProbed(string profileId, DateTimeOffset now)
    {
        _lastProbeAt[profileId] = now;
        // A new streak starts on the next skip, with the tour count and warning stamp reset.
        _skips.TryRemove(profileId, out _);
    }

    /// <summary>
    /// Tur meşgul cihazı atladı. Süre son gerçek yoklamadan (yoksa bu turdan) ölçülür; ilk uyarı
    /// en az <see cref="SkipWarnMinTours"/> tur ve <see cref="SkipWarnAfter"/> sonra, sonrakiler
    /// <see cref="SummaryInterval"/> aralıkla verilir.
    /// </summary>
    public SkipLog OnSkipped(string profileId, DateTimeOffset now)
    {
        // The streak start is the last real probe, so the duration covers the whole unprobed time.
        // If there was no probe yet, it is this tour. A static factory with tuple state avoids a
        // closure.
        var streak = _skips.GetOrAdd(profileId,
            static (id, state) => new SkipStreak(state.Stamps.TryGetValue(id, out var at) ? at : state.Now),
            (Now: now, Stamps: _lastProbeAt));
        // The same streak instance can be reached concurrently, so the tour count and warning
        // stamp are updated together.
        lock (streak)
        {
            streak.Tours++;
            var duration = now - streak.Since;
            // With a 15-second retry, six tours take 90 seconds, but the first warning still waits
            // 30 minutes. After that, warnings come every 30 minutes whatever the tour count.
            var warn = streak.LastWarnAt is { } last
                ? now - last >= SummaryInterval
                : streak.Tours >= SkipWarnMinTours && duration >= SkipWarnAfter;
            if (warn)
                streak.LastWarnAt = now;
            return new SkipLog(warn, streak.Tours, duration);
        }
    }

    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastProbeAt = new(StringComparer.Ordinal);

    private sealed class Outage(DateTimeOffset startedAt)
    {
        public DateTimeOffset StartedAt { get; } = startedAt;
        public bool Announced { get; set; }
        public DateTimeOffset LastWarnAt { get; set; }
        public string? LastCode { get; set; }
    }

    private readonly ConcurrentDictionary<string, Outage> _outages = new(StringComparer.Ordinal);

    /// <summary>
    /// Başarısız bir turun log kararı. Eşik altındaki turlarda <see cref="FailureLogKind.BelowThreshold"/>;
    /// eşik sonrası ilk turda <see cref="FailureLogKind.FirstWarning"/>; kod değişince
    /// <see cref="FailureLogKind.CodeChanged"/>; aynı kod <see cref="SummaryInterval"/> sürünce
    /// <see cref="FailureLogKind.Summary"/>; aksi halde <see cref="FailureLogKind.Quiet"/>.
    /// </summary>
    public FailureLog OnFailure(string profileId, string code, int failures, int threshold, DateTimeOffset now)
    {
        // Created on the first failure, even below the threshold, so StartedAt marks the first
        // failed tour.
        var outage = _outages.GetOrAdd(profileId, static (_, now) => new Outage(now), now);
        lock (outage)
        {
            if (failures < threshold)
                return new FailureLog(FailureLogKind.BelowThreshold, null, now - outage.StartedAt);

            var duration = now - outage.StartedAt;
            if (!outage.Announced)
            {
                outage.Announced = true;
                outage.LastWarnAt = now;
                outage.LastCode = code;
                return new FailureLog(FailureLogKind.FirstWarning, null, duration);
            }

            // A code change is logged immediately and restarts the 30-minute summary clock.
            if (!string.Equals(outage.LastCode, code, StringComparison.Ordinal))
            {
                var previous = outage.LastCode;
                outage.LastWarnAt = now;
                outage.LastCode = code;
                return new FailureLog(FailureLogKind.CodeChanged, previous, duration);
            }

            // If the first warning comes at minute 0 and the code stays the same, the next line
            // comes on the first tour at minute 30 or later.
            if (now - outage.LastWarnAt >= SummaryInterval)
            {
                outage.LastWarnAt = now;
                return new FailureLog(FailureLogKind.Summary, null, duration);
            }

            return new FailureLog(FailureLogKind.Quiet, null, duration);
        }
    }

    /// <summary>
    /// Başarılı tur: kesinti kaydını kaldırır; kesinti duyurulmuşsa süresini, aksi halde null döner.
    /// </summary>
    public TimeSpan? OnSuccess(string profileId, DateTimeOffset now)
    {
        // No record means no failure since the last success.
        if (!_outages.TryRemove(profileId, out var outage))
            return null;
        lock (outage)
        {
            // An unannounced outage returns null, so recovery from a below-threshold glitch is
            // silent.
            return outage.Announced ? now - outage.StartedAt : null;
        }
    }
}

/// <summary>Meşgul atlanan turun log kararı: uyarı verilecek mi, kaç tur ve ne kadar süredir.</summary>
public sealed record SkipLog(bool Warn, int Tours, TimeSpan Duration);
