using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// Ürünün geçici satış dışı durumu (<c>sold_out_until</c>):
/// <c>NULL</c> = satılabilir; <c>now</c>'dan büyük bir zaman = o zamana kadar satılamaz.
/// <c>9999-12-31</c> = süresiz satış dışı.
/// </summary>
public static class ProductAvailability
{
    /// <summary>Satış dışı ürün için hata kodu.</summary>
    public const string SoldOutCode = "PRODUCT_SOLD_OUT";

    /// <summary>
    /// İş gününün sonu: İstanbul saatiyle (UTC+3) sıradaki 05:00; UTC olarak döner.
    /// </summary>
    public static DateTimeOffset EndOfBusinessDay(DateTimeOffset now)
    {
        // This uses a fixed UTC+3 offset with no time-zone lookup. Example: 01:30 UTC is 04:30
        // local, so the end is 05:00 local that day, which is 02:00 UTC. 03:00 UTC is 06:00 local,
        // so the end is 02:00 UTC the next day.
        DateTimeOffset tr = now.ToOffset(TimeSpan.FromHours(3));
        var cut = new DateTimeOffset(tr.Year, tr.Month, tr.Day, 5, 0, 0, tr.Offset);
        // Exactly 05:00 local is not before the cut, so it rolls to the next day.
        return (tr < cut ? cut : cut.AddDays(1)).ToUniversalTime();
    }
    /// <summary><c>true</c> => satış reddedilir.</summary>
    public static bool IsSoldOut(DateTimeOffset? until, DateTimeOffset now) => until is { } u && u > now;

    /// <summary>Metinden parse; boşsa <c>null</c> (= satılabilir).</summary>
    public static DateTimeOffset? ParseUntil(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? null
            : DateTimeOffset.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);

    /// <summary>Satış dışı ürün için sabit Türkçe metin.</summary>
    public static string SoldOutMessage(string productName) => $"'{productName}' tükendi.";

    /// <summary>
    /// Verilen ürünlerden şu an satış dışı olanları döner — anahtar: ürün kimliği, değer: bitiş
    /// zamanı. Geçmiş ya da boş <c>sold_out_until</c> satılabilir sayılır
    /// (<see cref="IsSoldOut"/> ile aynı kural).
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, DateTimeOffset>> SoldOutAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, IReadOnlyCollection<string> productIds,
        DateTimeOffset now, CancellationToken ct)
    {
        // With no ids, nothing can be sold out, so the query is skipped.
        if (productIds.Count == 0)
        {
            return new Dictionary<string, DateTimeOffset>();
        }

        // sold_out_until dolu olanlar; zaman metin olarak okunur.
        IEnumerable<(string Id, string? Until)> rows = await conn.QueryAsync<(string Id, string? Until)>(new CommandDefinition(
            $"SELECT id, {dialect.TimestampAsText("sold_out_until")} FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND sold_out_until IS NOT NULL",
            new { TenantId = tenantId, Ids = productIds.ToArray() }, tx, cancellationToken: ct));

        var map = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach ((string id, string? until) in rows)
        {
            // Expired times are filtered here rather than in SQL, using the same strict
            // later-than-now rule as IsSoldOut. Text without an offset is read as UTC.
            if (ParseUntil(until) is { } u && u > now)
            {
                // The indexer overwrites, so a repeated id keeps its last value.
                map[id] = u;
            }
        }

        return map;
    }

    /// <summary>Sentinel — süresiz satış dışı (9999-12-31).</summary>
    public static readonly DateTimeOffset Indefinite = new(9999, 12, 31, 0, 0, 0, TimeSpan.Zero);
}
