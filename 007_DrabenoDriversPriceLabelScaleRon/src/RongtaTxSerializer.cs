/*
 * Converts scale catalog items into the Rongta delimited text import format, one line per item.
 * BuildFull writes plain product lines, while BuildDelta puts an operation marker and the
 * delimiter in front of each line. Both build each line through BuildLine, which walks
 * layout.Fields in the listed order and formats each column through Field. Free-text columns pass
 * through Sanitize so their content cannot split a column or a row, and prices are rendered from
 * minor units by FormatPrice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Drabeno.DeviceSdk.PriceLabelScale;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Rongta RLS1000 TXT içe aktarma formatı serileyicisi: <see cref="ScaleCatalogItem"/> /
/// <see cref="ScaleSyncEntry"/> → sınırlayıcılı TXT metni.
/// </summary>
public static class RongtaTxSerializer
{
    /// <summary>Katalogun tamamını metin olarak yazar; her ürün satırı <see cref="RongtaTxLayout.LineEnding"/> ile biter.</summary>
    public static string BuildFull(IReadOnlyList<ScaleCatalogItem> items, RongtaTxLayout layout)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(layout);

        var sb = new StringBuilder();
        foreach (var item in items)
        {
            sb.Append(BuildLine(item, layout));
            sb.Append(layout.LineEnding);
        }

        return sb.ToString();
    }

    /// <summary>Delta (EKLE/GÜNCELLE/SİL) metnini yazar: her satır başına operasyonun marker'ı eklenir.</summary>
    public static string BuildDelta(IReadOnlyList<ScaleSyncEntry> entries, RongtaTxLayout layout)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(layout);

        var sb = new StringBuilder();
        foreach (var entry in entries)
        {
            // Any operation other than the three known ones throws here, so no text is returned
            // for the whole batch, not even the lines already built.
            var marker = entry.Operation switch
            {
                ScaleSyncOperation.Add => layout.AddMarker,
                ScaleSyncOperation.Update => layout.UpdateMarker,
                ScaleSyncOperation.Delete => layout.DeleteMarker,
                _ => throw new ArgumentOutOfRangeException(nameof(entries), $"Delta satırında geçersiz operasyon: {entry.Operation}")
            };
            // The marker becomes an extra first column, so a delta line has one more column than
            // the same item written by BuildFull.
            sb.Append(marker);
            sb.Append(layout.Delimiter);
            sb.Append(BuildLine(entry.Item, layout));
            sb.Append(layout.LineEnding);
        }

        return sb.ToString();
    }

    private static string BuildLine(ScaleCatalogItem item, RongtaTxLayout layout)
    {
        var parts = new List<string>(layout.Fields.Count);
        foreach (var field in layout.Fields)
        {
            parts.Add(Field(item, field, layout));
        }

        // An empty Fields list yields an empty line, which still gets its line ending from the
        // caller.
        return string.Join(layout.Delimiter, parts);
    }

    /// <summary>
    /// Null optional text becomes an empty column, a null shelf life becomes "0", and any kind
    /// other than ByWeight uses the piece token.
    /// </summary>
    private static string Field(ScaleCatalogItem item, RongtaTxField field, RongtaTxLayout layout) => field switch
    {
        RongtaTxField.Plu => Sanitize(item.Plu, layout),
        RongtaTxField.Name1 => Sanitize(item.Name1, layout),
        RongtaTxField.Name2 => Sanitize(item.Name2 ?? string.Empty, layout),
        RongtaTxField.Kind => item.Kind == ScaleProductKind.ByWeight ? layout.WeightKindToken : layout.PieceKindToken,
        RongtaTxField.UnitPrice => FormatPrice(item.UnitPriceMinor, layout.PriceDecimals),
        RongtaTxField.Tare => item.TareGrams.ToString(CultureInfo.InvariantCulture),
        RongtaTxField.ShelfLife => (item.ShelfLifeDays?.ToString(CultureInfo.InvariantCulture) ?? "0"),
        RongtaTxField.Department => Sanitize(item.Department ?? string.Empty, layout),
        RongtaTxField.Barcode => Sanitize(item.Barcode ?? string.Empty, layout),
        _ => string.Empty
    };

    /// <summary>
    /// En küçük para birimi (kuruş) → <c>decimals</c> ondalık hanesiyle metin.
    /// </summary>
    /// <param name="minor">Negatif değer baştaki <c>-</c> işaretiyle yazılır.</param>
    /// <param name="decimals">Ondalık hane sayısı; 2'den azsa kuruş kısmı kesilir, fazlaysa sıfırla doldurulur.</param>
    public static string FormatPrice(long minor, int decimals)
    {
        // A negative decimal count is treated as zero.
        if (decimals < 0)
        {
            decimals = 0;
        }

        var negative = minor < 0;
        var magnitude = negative ? -minor : minor;
        if (decimals == 0)
        {
            // The kuruş part is dropped without rounding, so 1999 with zero decimals gives "19".
            var whole = magnitude / 100;
            return (negative ? "-" : string.Empty) + whole.ToString(CultureInfo.InvariantCulture);
        }

        var units = magnitude / 100;
        var frac = magnitude % 100;
        // For 1205 the units are 12 and the fraction 5, padded to "05", giving "12.05" with two
        // decimals, "12.0" with one and "12.050" with three; -1205 gives "-12.05".
        var fracText = frac.ToString("D2", CultureInfo.InvariantCulture);
        if (decimals < 2)
        {
            fracText = fracText[..decimals];
        }
        else if (decimals > 2)
        {
            fracText += new string('0', decimals - 2);
        }

        return (negative ? "-" : string.Empty) + units.ToString(CultureInfo.InvariantCulture) + '.' + fracText;
    }

    /// <summary>Ayırıcı karakter aynı alanın içinde geçerse o alan bozulmasın diye yerine boşluk konur; CR/LF de aynı sebeple boşluğa çevrilir.</summary>
    private static string Sanitize(string value, RongtaTxLayout layout)
    {
        // Null and empty input both give an empty column.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (c == layout.Delimiter || c == '\r' || c == '\n')
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(c);
            }
        }

        // Trimming also removes spaces produced by replacement at the edges, so "Elma|" becomes
        // "Elma".
        return sb.ToString().Trim();
    }
}
