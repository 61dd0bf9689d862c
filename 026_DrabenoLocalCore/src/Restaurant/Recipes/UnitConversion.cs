using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>
/// Reçete/stok miktar birimi boyutları. Doğrudan dönüşüm yalnız aynı boyut içinde yapılır (örn. 200 ML ↔ 0,2 L);
/// farklı boyutlar arasında yalnız <see cref="UnitBridge"/> kayıtları üzerinden köprü kurulur.
/// Bilinmeyen/uyumsuz dönüşüm null döndürür.
/// </summary>
public enum UnitDimension { Unknown, Weight, Volume, Count }

/// <summary>İki birim arasında doğrudan eşdeğerlik: FromQty FromUnit = ToQty ToUnit. Her iki yönde kullanılabilir.</summary>
public sealed record UnitBridge(string FromUnit, long FromQty, string ToUnit, long ToQty);

public static class UnitConversion
{
    /// <summary>
    /// BaseScaled is the size of one unit in the smallest unit of its dimension: milligrams,
    /// millilitres or pieces. Lookup ignores case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (UnitDimension Dim, long BaseScaled)> Units =
        new Dictionary<string, (UnitDimension, long)>(StringComparer.OrdinalIgnoreCase)
        {
            ["MG"]    = (UnitDimension.Weight, 1),
            ["GR"]    = (UnitDimension.Weight, 1000),
            ["G"]     = (UnitDimension.Weight, 1000),
            ["GRAM"]  = (UnitDimension.Weight, 1000),
            ["KG"]    = (UnitDimension.Weight, 1000000),
            ["ML"]    = (UnitDimension.Volume, 1),
            ["CL"]    = (UnitDimension.Volume, 10),
            ["LT"]    = (UnitDimension.Volume, 1000),
            ["L"]     = (UnitDimension.Volume, 1000),
            ["LITRE"] = (UnitDimension.Volume, 1000),
            ["ADET"]  = (UnitDimension.Count, 1),
            ["AD"]    = (UnitDimension.Count, 1),
        };

    /// <summary>Birim kodunu kırpar ve büyük harfe çevirir.</summary>
    public static string Normalize(string unit) => (unit ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Null, blank or unlisted codes give Unknown.
    /// </summary>
    public static UnitDimension DimensionOf(string unit) =>
        Units.TryGetValue((unit ?? string.Empty).Trim().ToUpperInvariant(), out var x) ? x.Dim : UnitDimension.Unknown;

    /// <summary>qtyScaled miktar fromUnit'ten toUnit'e dönüştürülür.
    /// Önce aynı isim ya da aynı boyuttaki eşleme, sonra (eğer verilmişse) <paramref name="bridges"/> üzerinden her iki yönde dolaylı eşleme denenir.
    /// Hiçbiri olmazsa null.</summary>
    public static long? TryConvert(long qtyScaled, string fromUnit, string toUnit, IReadOnlyList<UnitBridge>? bridges = null)
    {
        var from = Normalize(fromUnit);
        var to = Normalize(toUnit);
        // Identical names return the quantity unchanged, even for units missing from the table.
        if (string.Equals(from, to, StringComparison.Ordinal)) return qtyScaled;
        // Example: 250 CL to ML gives 250 * 10 / 1 = 2500, rounded by DivideRounded.
        if (Units.TryGetValue(from, out var a) && Units.TryGetValue(to, out var b) && a.Dim == b.Dim)
            return MoneyMath.DivideRounded(qtyScaled * a.BaseScaled, b.BaseScaled, Drabeno.Primitives.RoundingMode.Half);

        // Bridges are tried in list order, forward before backward, and the first one that
        // succeeds wins.
        if (bridges is { Count: > 0 })
        {
            foreach (var x in bridges)
            {
                var viaForward = TryViaBridge(qtyScaled, from, to, x.FromUnit, x.FromQty, x.ToUnit, x.ToQty);
                if (viaForward is not null) return viaForward;
                // The backward pass swaps both units and quantities, so a bridge stored once also
                // works in reverse.
                var viaBackward = TryViaBridge(qtyScaled, from, to, x.ToUnit, x.ToQty, x.FromUnit, x.FromQty);
                if (viaBackward is not null) return viaBackward;
            }
        }
        return null;
    }

    /// <summary>Miktarı önce from'dan köprünün ilk birimine (aynı isim ya da aynı boyut), sonra bQ2/bQ1 oranıyla
    /// köprünün ikinci birimine, en son da to birimine dönüştürür. Adımlardan biri olmazsa null.</summary>
    private static long? TryViaBridge(long qtyScaled, string from, string to, string bU1, long bQ1, string bU2, long bQ2)
    {
        var viaFirst = ConvertSameDimensionOrEqual(qtyScaled, from, bU1);
        if (viaFirst is null) return null;
        // With 1 ADET = 200 GR, 10 ADET to KG gives 10, then 2000 GR, then 2000 * 1000 / 1000000 =
        // 2 KG. Each step rounds separately.
        var viaSecond = MoneyMath.DivideRounded(viaFirst.Value * bQ2, bQ1, Drabeno.Primitives.RoundingMode.Half);
        return ConvertSameDimensionOrEqual(viaSecond, bU2, to);
    }

    private static long? ConvertSameDimensionOrEqual(long qtyScaled, string from, string to)
    {
        // Bridge unit codes arrive raw, so they are normalized here as well.
        var f = Normalize(from); var t = Normalize(to);
        if (string.Equals(f, t, StringComparison.Ordinal)) return qtyScaled;
        if (Units.TryGetValue(f, out var a) && Units.TryGetValue(t, out var b) && a.Dim == b.Dim)
            return MoneyMath.DivideRounded(qtyScaled * a.BaseScaled, b.BaseScaled, Drabeno.Primitives.RoundingMode.Half);
        return null;
    }
}
