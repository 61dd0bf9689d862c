namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// Bir dönem (varsayılan 15 dk) boyunca biriken isteklerin özeti — <b>tüm</b> rotalar üzerinden, dinamik
/// sorgu/rota <b>parametreleri olmadan</b> (yalnızca normalleştirilmiş rota).
/// Manuel test olmadan bile normal kullanım akışından gerçek-dünya performans + hata örüntüsü
/// yakalar: hangi uçtan kaç istek, p95 gecikmenin üst sınırı, en kötü gecikme, yavaş sayı, 4xx, 5xx, reddedilen.
///
/// p95 + maksimum + yavaş sayı birlikte alınınca bir rotanın <i>tüm</i> isteklerini değil <b>ne zaman</b>
/// ve <b>hangileri</b> yavaş olduğunu gösterir (ör. "p95≤500 ms, maks=4184 ms, yavaş=33").
/// </summary>
public sealed record RequestSummary(IReadOnlyList<RequestSummaryRow> Rows)
{
    public long Total => Rows.Sum(r => r.Count);
    public long Server5xx => Rows.Sum(r => r.Server5xx);
    public long Client4xx => Rows.Sum(r => r.Client4xx);
    public long Slow => Rows.Sum(r => r.Slow);

    /// <summary>
    /// Tek satır, büyükten küçüğe: <c>Yol n=4227 p95≤200 ms maks=4184 ms yavaş=33 4xx=273 ret=90 5xx=47</c>.
    /// Sorun içerenler için yalnız hata/yavaş alanları eklenir. <paramref name="top"/>: hacme göre ilk N;
    /// ek olarak en kötü 5xx/yavaş/reddedilen <paramref name="maxRows"/> satıra kadar korunur (örüntü kaybolmaz).
    /// </summary>
    public string Format(int top = 12, int maxRows = 20)
    {
        // The busiest routes come first; ties are ordered by route name with ordinal comparison,
        // so the order never depends on culture or input order.
        var ordered = Rows
            .OrderByDescending(r => r.Count)
            .ThenBy(r => r.Route, StringComparer.Ordinal)
            .Take(top)
            .ToList();

        // Problem rows are added after the busiest ones, worst 5xx first, then slow, then denied.
        // With top=12 and maxRows=20, that is 12 busiest rows plus up to 8 problem rows.
        foreach (var r in Rows
                     .Where(r => r.Server5xx > 0 || r.Slow > 0 || r.Denied > 0)
                     .OrderByDescending(r => r.Server5xx)
                     .ThenByDescending(r => r.Slow)
                     .ThenByDescending(r => r.Denied))
        {
            // maxRows caps only these added rows. The top list itself is cut only by top.
            if (ordered.Count >= maxRows) break;
            // A route already in the top list is not listed twice.
            if (!ordered.Contains(r)) ordered.Add(r);
        }

        var b = new System.Text.StringBuilder();
        foreach (var r in ordered)
        {
            // The separator goes between rows only, never in front of the first.
            if (b.Length > 0) b.Append(" | ");
            b.Append(r.Route).Append(" n=").Append(r.Count);
            // The p95 figure is an upper bound, hence "≤". An infinite bound is printed as
            // ">5000".
            if (r.P95UpperMs is { } p95) b.Append(" p95≤").Append(double.IsInfinity(p95) ? ">5000" : p95.ToString("0")).Append("ms");
            if (r.MaxMs is { } max) b.Append(" maks=").Append(max.ToString("0")).Append("ms");
            if (r.Slow > 0) b.Append(" yavaş=").Append(r.Slow);
            if (r.Client4xx > 0) b.Append(" 4xx=").Append(r.Client4xx);
            if (r.Denied > 0) b.Append(" ret=").Append(r.Denied);
            if (r.Server5xx > 0) b.Append(" 5xx=").Append(r.Server5xx);
        }
        return b.ToString();
    }
}
