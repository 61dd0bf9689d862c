/*
 * Keeps, per sale id, an in-memory schedule of when an uncertain fiscal outcome may be queried
 * again. A caller checks IsDue before retrying, calls RecordUncertain after each uncertain result
 * and calls Clear once the sale is settled. Every member takes the same lock, and nothing survives
 * a restart.
 */
namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Mali sonucu belirsiz kalan satışlar için bellekte artan bekleme: her belirsiz denemeden sonra bir sonraki
/// sorgu 1, 2, 4 … dakika (en çok 30 dk) ertelenir. İşlem kimliği değişen satış baştan başlar.
/// </summary>
public sealed class FiscalUncertainBackoff
{
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan SummaryEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// DeviceTxId ties an entry to one device transaction; a different id starts a fresh schedule.
    /// </summary>
    private sealed class Entry
    {
        public string? DeviceTxId;
        public int Attempts;
        public DateTimeOffset FirstAt;
        public DateTimeOffset LastAt;
        public DateTimeOffset NextAt;
        public bool Warned;
    }

    public sealed record Summary(int Sales, int Attempts, TimeSpan LongestDuration, IReadOnlyList<string> SaleIds);

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private DateTimeOffset? _lastSummaryAt;

    public static bool IsUncertain(string? errorCode) => errorCode == "FISCAL_OUTCOME_UNCERTAIN";

    public int? AttemptsOf(string saleId)
    {
        lock (_gate) return _entries.TryGetValue(saleId, out var e) ? e.Attempts : null;
    }

    /// <summary>
    /// True for an unknown sale, for a changed device transaction id, or once NextAt has been
    /// reached.
    /// </summary>
    public bool IsDue(string saleId, string? deviceTxId, DateTimeOffset now)
    {
        lock (_gate)
            return !_entries.TryGetValue(saleId, out var e) || e.DeviceTxId != deviceTxId || now >= e.NextAt;
    }

    public bool HasWarned(string saleId, string? deviceTxId)
    {
        lock (_gate)
            return _entries.TryGetValue(saleId, out var e) && e.DeviceTxId == deviceTxId && e.Warned;
    }

    public void RecordUncertain(string saleId, string? deviceTxId, DateTimeOffset at, bool warned)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(saleId, out var e) || e.DeviceTxId != deviceTxId)
                _entries[saleId] = e = new Entry { DeviceTxId = deviceTxId, FirstAt = at };
            e.Attempts++;
            e.LastAt = at;
            // The delay doubles from one minute: attempts 1 to 5 wait 1, 2, 4, 8 and 16 minutes,
            // and attempt 6 would wait 32 but is capped at 30. The shift stops at 10 so large
            // attempt counts cannot overflow.
            var delay = TimeSpan.FromTicks(FirstDelay.Ticks << Math.Min(e.Attempts - 1, 10));
            e.NextAt = at + (delay > MaxDelay ? MaxDelay : delay);
            e.Warned |= warned;
        }
    }

    public void Clear(string saleId)
    {
        lock (_gate) _entries.Remove(saleId);
    }

    // Son denemesi en uzun beklemeden eski kayıtlar atılır.
    public void Prune(DateTimeOffset now)
    {
        // An entry idle longer than the 30-minute cap is already past its NextAt, so dropping it
        // only resets its attempt count.
        lock (_gate)
            foreach (var key in _entries.Where(kv => now - kv.Value.LastAt > MaxDelay).Select(kv => kv.Key).ToList())
                _entries.Remove(key);
    }

    // Belirsiz satış varsa saatte en çok bir özet verir.
    public Summary? TryTakeSummary(DateTimeOffset now)
    {
        lock (_gate)
        {
            // The first call that finds entries always yields a summary, and after that at most
            // one per hour. LongestDuration is measured from the oldest FirstAt.
            if (_entries.Count == 0 || (_lastSummaryAt is { } last && now - last < SummaryEvery)) return null;
            _lastSummaryAt = now;
            return new Summary(_entries.Count, _entries.Values.Sum(e => e.Attempts),
                now - _entries.Values.Min(e => e.FirstAt), _entries.Keys.ToList());
        }
    }
}
