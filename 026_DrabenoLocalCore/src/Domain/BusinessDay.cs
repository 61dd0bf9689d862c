using System.Collections.Concurrent;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Domain;

/// İşletmenin iş gününü belirlemek için tek yer — branch.timezone fail-soft çözülür.
/// Doğrudan TimeZoneInfo.Local kullanılmaz. Gün = cutoff sonrası yerel pencere.
public static class BusinessDay
{
    public const string DefaultTimeZoneId = "Europe/Istanbul";

    /// Bilinmeyen/bozuk id'de günü sessizce UTC'ye düşürmek yasak: türkiye varsayılanı,
    /// o da yoksa sabit +03:00 (Türkiye DST uygulamaz).
    public static TimeZoneInfo ResolveTimeZone(string? timezoneId)
    {
        // Trimming before the lookup lets " Europe/Istanbul" and "Europe/Istanbul" share one cache
        // entry.
        var id = string.IsNullOrWhiteSpace(timezoneId) ? DefaultTimeZoneId : timezoneId.Trim();
        // The fallback zone is cached under the unresolved id too. A bad id is looked up once per
        // process, and a zone installed later is not picked up for that id.
        return Zones.GetOrAdd(id, static key =>
            TryFind(key, out var zone) ? zone
            : TryFind(DefaultTimeZoneId, out var fallback) ? fallback
            : TimeZoneInfo.CreateCustomTimeZone("Istanbul+3", TimeSpan.FromHours(3), "Istanbul", "Istanbul"));
    }

    /// <summary>
    /// Ordinal keys, so ids that differ only in case get separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TimeZoneInfo> Zones =
        new(StringComparer.Ordinal);

    private static bool TryFind(string id, out TimeZoneInfo tz)
    {
        try
        {
            tz = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Set only because out requires it; callers read tz only when true.
            tz = TimeZoneInfo.Utc;
            return false;
        }
    }

    /// Bir anın o işletmedeki iş günü tarihi (yyyy-MM-dd).
    public static string Of(DateTimeOffset instant, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(instant, timeZone).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// Cutoff/gün sınırının mutlak anı — yerel gün aralığı karşılaştırmalarında kullanılır.
    public static DateTimeOffset CurrentDayStartUtc(DateTimeOffset now, TimeZoneInfo timeZone, TimeOnly cutoff)
    {
        // DateTime drops the offset and leaves local wall-clock time.
        var local = TimeZoneInfo.ConvertTime(now, timeZone).DateTime;
        var start = DateOnly.FromDateTime(local).ToDateTime(cutoff, DateTimeKind.Unspecified);
        // Example: cutoff 05:00, local 02:30 on the 10th gives a start at 05:00 on the 9th.
        if (local < start) start = start.AddDays(-1); // Gün cutoff'tan önceyse iş günü önceki takvim gününde başlamıştır.
        if (timeZone.IsInvalidTime(start))
            start = start.AddHours(1); // İleri sararken cutoff dakikası var olmayabilir; geçerli ilk saate ertele.

        // An ambiguous start on a fall-back night is taken as standard time by ConvertTimeToUtc.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(start, timeZone), TimeSpan.Zero);
    }

    /// Verilen iş gününün başlangıç anı (UTC).
    public static DateTimeOffset DayStartUtc(DateOnly day, TimeZoneInfo timeZone, TimeOnly cutoff)
    {
        // No comparison with now here: the day given is the business day itself.
        var start = day.ToDateTime(cutoff, DateTimeKind.Unspecified);
        if (timeZone.IsInvalidTime(start)) start = start.AddHours(1);
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(start, timeZone), TimeSpan.Zero);
    }

    public static async Task<TimeZoneInfo> BranchTimeZoneAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string? branchId, CancellationToken ct)
    {
        // A blank branch id uses the default zone without a query.
        if (string.IsNullOrWhiteSpace(branchId)) return ResolveTimeZone(null);

        // A missing branch row or null column yields null, which resolves to the default zone.
        var timezone = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT timezone FROM branches WHERE id=@BranchId",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        return ResolveTimeZone(timezone);
    }

    /// <summary>
    /// Of applies no cutoff, so this is the calendar date in the branch zone.
    /// </summary>
    public static async Task<string> ForBranchAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string? branchId, DateTimeOffset instant, CancellationToken ct)
        => Of(instant, await BranchTimeZoneAsync(conn, tx, branchId, ct));

    public static async Task<string> ForBranchAsync(
        IDbConnectionFactory factory, string? branchId, DateTimeOffset instant, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        return await ForBranchAsync(conn, null, branchId, instant, ct);
    }
}
