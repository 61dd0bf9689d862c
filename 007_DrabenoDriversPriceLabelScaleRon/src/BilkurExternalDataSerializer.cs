/*
 * Turns scale catalog items into a Bilkur external data file, one line per item, and writes the
 * matching `.ini` mapping that tells the scale where each field sits. BuildFile calls BuildLine
 * for each item, which resolves the barcode and price text and then either joins the fields with a
 * separator or places them into fixed columns. BuildDisVeriIni must be given the same layout used
 * for the data file, because its field positions, price decimals and product type prefixes come
 * from that layout.
 */
using System.Globalization;
using System.Text;
using Drabeno.DeviceSdk.PriceLabelScale;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// <see cref="ScaleCatalogItem"/> listesini Bilkur "Dış veri" dosyasına çevirir
/// ve eşleme `.ini` metnini üretir.
/// </summary>
public static class BilkurExternalDataSerializer
{
    /// <summary>
    /// A PLU of up to five digits plus a two-digit prefix gives the seven-character scale barcode
    /// that ResolveBarcode builds and accepts.
    /// </summary>
    public const int ScalePluDigits = 5;

    /// <summary>Veri dosyası içeriği.</summary>
    public static string BuildFile(IReadOnlyList<ScaleCatalogItem> items, BilkurLayout layout)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(layout);

        // An empty list gives an empty string, and every line, the last included, ends with the
        // layout's line ending.
        StringBuilder sb = new();
        foreach (ScaleCatalogItem item in items)
        {
            sb.Append(BuildLine(item, layout));
            sb.Append(layout.LineEnding);
        }

        return sb.ToString();
    }

    private static string BuildLine(ScaleCatalogItem item, BilkurLayout layout)
    {
        string plu = item.Plu.Trim();
        string barcode = ResolveBarcode(item, layout);
        string name = item.Name1; // fixed alanda Fixed() pad/kesmeyi üstleniyor.
        // The price goes into the line unsanitized, since FormatPrice only emits invariant-culture
        // integer text.
        string price = FormatPrice(item.UnitPriceMinor, layout.PriceDecimals);

        return layout.Separator switch
        {
            BilkurSeparator.Semicolon => string.Join(';',
                Sanitize(plu, ';'),
                Sanitize(barcode, ';'),
                Sanitize(name, ';'),
                price),
            BilkurSeparator.Tab => string.Join('\t',
                Sanitize(plu, '\t'),
                Sanitize(barcode, '\t'),
                Sanitize(name, '\t'),
                price),
            BilkurSeparator.FixedWidth => BuildFixedLine(item, plu, barcode, Sanitize(name, '\0'), price, layout),
            _ => throw new ArgumentOutOfRangeException(nameof(layout)),
        };
    }

    private static string BuildFixedLine(
        ScaleCatalogItem item,
        string plu,
        string barcode,
        string name,
        string price,
        BilkurLayout layout)
    {
        BilkurFixedColumns columns = layout.ResolveFixedColumns();
        string fixedPlu = plu;
        string fixedPrice = price;

        // The price is checked before padding because Fixed would otherwise silently cut off its
        // leading digits.
        if (fixedPrice.Length > columns.Price.Width)
        {
            throw new ArgumentOutOfRangeException(
                nameof(item),
                $"'{item.Name1}' fiyatı ({price}) terazi fiyat alanına ({columns.Price.Width} hane) sığmıyor.");
        }

        if (layout.ZeroPadNumericFields)
        {
            if (plu.Length > 0 && plu.All(char.IsAsciiDigit))
            {
                // Leading zeros are stripped and then re-added up to the column width, so "042"
                // becomes "00042" in a five-wide column. A non-numeric PLU is left as is.
                fixedPlu = plu.TrimStart('0').PadLeft(columns.Plu.Width, '0');
            }

            fixedPrice = fixedPrice.PadLeft(columns.Price.Width, '0');
        }

        // Gaps between columns stay as spaces, and `written` records which cells are already taken
        // so overlapping columns can be checked.
        char[] line = new char[columns.LineLength];
        Array.Fill(line, ' ');
        bool[] written = new bool[line.Length];

        // The barcode is placed before the PLU because in ScaleReference7 the PLU (columns 3-7)
        // lies inside the barcode (1-7). For PLU 42 with prefix 27, the barcode "2700042" already
        // holds "00042" at those positions, so the PLU write matches it and is accepted.
        Place(line, written, columns.Barcode, barcode, item);
        Place(line, written, columns.Plu, fixedPlu, item);
        Place(line, written, columns.Name, name, item);
        Place(line, written, columns.Price, fixedPrice, item);

        return new string(line);
    }

    private static void Place(
        char[] line,
        bool[] written,
        BilkurFixedColumn column,
        string value,
        ScaleCatalogItem item)
    {
        string fixedValue = Fixed(value, column.Width);
        for (int index = 0; index < column.Width; index++)
        {
            int target = column.Offset + index;
            // Overlapping writes are allowed only when they put the same character in each shared
            // cell. Any difference throws, and the error names the 1-based column.
            if (written[target] && line[target] != fixedValue[index])
            {
                throw new InvalidOperationException(
                    $"'{item.Name1}' (PLU {item.Plu}) için çakışan dış veri alanları uyuşmuyor (kolon {target + 1}).");
            }

            line[target] = fixedValue[index];
            written[target] = true;
        }
    }

    /// <summary>
    /// Terazi barkodu: tartılı üründe ya da PLU'nun barkod alanı içinde durduğu
    /// sabit düzende önek + 5 haneli PLU; aksi halde ürünün barkodu, o da yoksa
    /// önek + PLU.
    /// </summary>
    private static string ResolveBarcode(ScaleCatalogItem item, BilkurLayout layout)
    {
        bool weighted = item.Kind == ScaleProductKind.Weighted;
        // The prefixed form is used for weighted items, or for fixed layouts whose explicit PLU
        // column lies inside the barcode column. Columns derived by ResolveFixedColumns do not
        // count here, because only `layout.FixedColumns` is checked. Both paths also need a PLU
        // that normalizes to five digits.
        if ((weighted
                || (layout.Separator == BilkurSeparator.FixedWidth
                    && layout.FixedColumns is { } fixedColumns
                    && fixedColumns.Plu.Offset >= fixedColumns.Barcode.Offset
                    && fixedColumns.Plu.End <= fixedColumns.Barcode.End))
            && TryNormalizeScalePlu(item.Plu, out string plu5))
        {
            string? explicitEan = item.Barcode?.Trim();
            // A weighted item keeps its own seven-digit barcode only when its last five digits
            // equal the normalized PLU.
            if (weighted && explicitEan is { Length: 7 } &&
                explicitEan.All(char.IsAsciiDigit) &&
                string.Equals(explicitEan[2..], plu5, StringComparison.Ordinal))
            {
                return explicitEan;
            }

            int prefix = weighted ? layout.WeightedPrefix : layout.PiecePrefix;
            return prefix.ToString("D2", CultureInfo.InvariantCulture) + plu5;
        }

        if (!string.IsNullOrWhiteSpace(item.Barcode))
        {
            return item.Barcode.Trim();
        }

        int fallbackPrefix = weighted ? layout.WeightedPrefix : layout.PiecePrefix;
        // This fallback pads the PLU to four digits and does not format the prefix to two digits.
        // For example, piece prefix 29 and PLU "7" give "290007".
        return $"{fallbackPrefix}{item.Plu.Trim().PadLeft(4, '0')}";
    }

    private static bool TryNormalizeScalePlu(string plu, out string plu5)
    {
        plu5 = string.Empty;
        string trimmed = plu.Trim();
        if (trimmed.Length == 0 || !trimmed.All(char.IsAsciiDigit))
        {
            return false;
        }

        // With leading zeros removed, "000123" becomes "00123". "0" fails because nothing is left,
        // and "123456" fails because it is longer than five digits.
        string semantic = trimmed.TrimStart('0');
        // Terazi PLU alanı en fazla 5 hanedir; daha uzun değerler türetilemez.
        if (semantic.Length == 0 || semantic.Length > ScalePluDigits)
        {
            return false;
        }

        plu5 = semantic.PadLeft(ScalePluDigits, '0');
        return true;
    }

    public static string FormatPrice(long minor, int decimals)
    {
        // The minor value is in hundredths. Zero or negative decimals use integer division, so
        // 1299 becomes "12".
        if (decimals <= 0)
        {
            return (minor / 100).ToString(CultureInfo.InvariantCulture);
        }
        if (decimals == 2)
        {
            return minor.ToString(CultureInfo.InvariantCulture);
        }
        // Other decimal counts rescale from two places: 1299 becomes "12990" with 3 decimals and
        // "129" with 1 (truncated).
        long scaled = decimals > 2
            ? minor * (long)Math.Pow(10, decimals - 2)
            : minor / (long)Math.Pow(10, 2 - decimals);
        return scaled.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Bilkur dış veri `.ini` eşlemesi.
    /// </summary>
    public static string BuildDisVeriIni(
        string dataFilePath,
        BilkurLayout layout,
        int standardShelfLifeDays = 0,
        int tareGrams = 0)
    {
        // The separator is written as the enum's integer value.
        int separator = (int)layout.Separator;
        StringBuilder sb = new();
        sb.Append("[ExtData]\r\n");
        sb.Append($"Seperator={separator}\r\n");
        sb.Append($"Dosya={dataFilePath}\r\n");

        if (layout.Separator == BilkurSeparator.FixedWidth)
        {
            // Sabit kolonda BSL 1 tabanlı başlangıç, ADT genişliktir; ALN boş kalır.
            BilkurFixedColumns columns = layout.ResolveFixedColumns();
            // Field numbers 1 to 4 follow BuildLine's order: PLU, barcode, name, price.
            AppendFieldFixed(sb, 1, columns.Plu.Start, columns.Plu.Width);
            AppendFieldFixed(sb, 2, columns.Barcode.Start, columns.Barcode.Width);
            AppendFieldFixed(sb, 3, columns.Name.Start, columns.Name.Width);
            AppendFieldFixed(sb, 4, columns.Price.Start, columns.Price.Width);
        }
        else
        {
            // In delimited mode each field's ALN entry points to its source column, matching the
            // join order used in BuildLine.
            AppendFieldDelimited(sb, 1, 1);
            AppendFieldDelimited(sb, 2, 2);
            AppendFieldDelimited(sb, 3, 3);
            AppendFieldDelimited(sb, 4, 4);
        }

        sb.Append($"KURUS={layout.PriceDecimals}\r\n");
        sb.Append("SKTVRM=H\r\n");
        sb.Append("VRM05=H\r\nBSL05=\r\nADT05=\r\nALN05=\r\n");
        sb.Append("UrtipCount=2\r\n");
        sb.Append($"STDSKT={standardShelfLifeDays}\r\n");
        sb.Append("RAF=0\r\n");
        sb.Append($"DARA={tareGrams}\r\n");
        sb.Append("MESAJNO=0\r\nBASTAN=0\r\nSONDAN=0\r\n");

        sb.Append("[ProductTypes]\r\n");
        // These prefixes are the same layout values that ResolveBarcode puts in front of the
        // five-digit PLU.
        sb.Append($"UtOnEk1={layout.WeightedPrefix}\r\nUtTipi1=Tartili\r\nUtBarNo1=7\r\nUtEtNo1=1\r\nUtEtValue1=A0\r\n");
        sb.Append($"UtOnEk2={layout.PiecePrefix}\r\nUtTipi2=Adetli\r\nUtBarNo2=9\r\nUtEtNo2=2\r\nUtEtValue2=A1\r\n");
        return sb.ToString();
    }

    private static void AppendFieldFixed(StringBuilder sb, int n, int start, int len)
    {
        // The "0{n}" keys give the intended two-digit form only for single-digit n, and only
        // fields 1 to 4 are passed in.
        sb.Append($"ALN0{n}=\r\nVRM0{n}=E\r\nBSL0{n}={start}\r\nADT0{n}={len}\r\n");
        // ONEK02 is written only for field 2, the barcode field.
        if (n == 2)
        {
            sb.Append("ONEK02=\r\n");
        }
    }

    private static void AppendFieldDelimited(StringBuilder sb, int n, int sourceColumn)
    {
        sb.Append($"ALN0{n}={sourceColumn}\r\nVRM0{n}=E\r\nBSL0{n}=\r\nADT0{n}=\r\n");
        if (n == 2)
        {
            sb.Append("ONEK02=\r\n");
        }
    }

    private static string Sanitize(string value, char separator)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        StringBuilder sb = new(value.Length);
        foreach (char ch in value)
        {
            // Ayraç ve satır sonu alanları kaydırmasın diye boşlukla değiştirilir.
            if (ch == separator || ch == '\r' || ch == '\n')
            {
                sb.Append(' ');
                continue;
            }

            sb.Append(ch);
        }

        // The result is trimmed, so a separator or line break at either end leaves no padding
        // behind. Null or empty input gives an empty string.
        return sb.ToString().Trim();
    }

    private static string Fixed(string value, int width)
    {
        if (value is null)
        {
            value = string.Empty;
        }

        // Text longer than the width is cut to fit, and shorter text is right-padded with spaces.
        // For example, a 30-character name in a 25-wide column keeps its first 25 characters.
        return value.Length >= width
            ? value[..width]
            : value.PadRight(width);
    }
}
