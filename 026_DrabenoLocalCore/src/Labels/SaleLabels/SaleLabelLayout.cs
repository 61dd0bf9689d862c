/*
 * Turns one sale item into a 58 × 40 mm label, as a list of positioned text, rule and QR elements
 * for either a GDI renderer or a raw-command printer. Build picks a vertical Geometry from the
 * number of header lines. It then stacks the header, the name, detail and option block, and a
 * rule, and puts the QR on the left with the price and info rows in the column to its right. The
 * footer goes last. The clamped user offset is added to every element position. Wrap, WrapOptions
 * and Fit cut text to character budgets, and Text, Rule and Qr serialize each element into a JSON
 * node.
 */
using System.Globalization;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.LocalCore.Labels.SaleLabels;

public static class SaleLabelLayout
{
    /// <summary>
    /// Build adds this string as the footer row on every label, in both modes.
    /// </summary>
    public const string FooterText = "Drabeno Yazılım 05000000000";

    /// <summary>
    /// WidthMm and HeightMm go into the returned document; MaxOffsetMm bounds the user offset on
    /// both axes.
    /// </summary>
    public static readonly decimal WidthMm = 58m;
    public static readonly decimal HeightMm = 40m;
    public static readonly decimal MaxOffsetMm = 10m;

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The width is repeated as a float const because a static readonly decimal cannot appear in
    /// const expressions; FullWidth works out to 58 - 3 = 55 mm.
    /// </summary>
    private const float Width = (float)58m;
    private const float Margin = 1.5f;
    private const float FullWidth = Width - 2 * Margin;
    private const float NameLineHeight = 4.1f;
    private const float RuleThickness = 0.4f;
    private const float RuleInset = 3f;
    private const float HeaderTop = 1.2f;
    private const float HeaderFirstLineHeight = 2.9f;
    private const float HeaderSecondLineHeight = 2.7f;
    private const float QrEdge = 2.5f;
    private const float QrTargetModuleMm = 0.75f;
    private const float QrColumnGap = 2f;
    /// <summary>
    /// The bottom limits step down the label: the QR must end by 34.9 mm and the info rows by 35.9
    /// mm, and the GDI footer runs from 36.9 to 38.8 mm, inside the 40 mm height.
    /// </summary>
    private const float QrBottomLimit = 34.9f;
    private const float RowsBottom = 35.9f;
    private const float FooterTop = 36.9f;
    private const float FooterHeight = 1.9f;
    private const float FooterFontPt = 5f;
    private const float RawFooterTop = 36.3f;
    private const float RawFooterHeight = 2.5f;
    private const float RowHeight = 3f;
    /// <summary>
    /// At 2 mm per raw character, the 55 mm width holds 27 characters, which is the literal 27 used
    /// for raw names, options and header contact lines.
    /// </summary>
    private const float RawCharWidthMm = 2f;
    private const float RawCharHeightMm = RowHeight;
    /// <summary>
    /// 55 / 2.5 gives 22 characters per GDI name line, the same budget AddTopBlockWithOptions
    /// hard-codes as GdiNameChars.
    /// </summary>
    private const float GdiNameCharWidthMm = 2.5f;
    private const int GdiNameMaxChars = 56;
    private const string GdiFont = "Arial";
    private const float OptionRowHeight = 2.8f;
    private const float OptionFontPt = 7f;
    /// <summary>
    /// Option lines get 55 / 1.7 = 32 characters, or 55 / 1.45 = 37 in the compact layout.
    /// </summary>
    private const float GdiOptionCharWidthMm = 1.7f;
    private const int MaxOptionRows = 2;
    private const float CompactNameLineHeight = 3.7f;
    private const float CompactDetailHeight = 2.1f;
    private const float CompactOptionRowHeight = 2f;
    private const float CompactNameFontPt = 9f;
    private const float CompactDetailFontPt = 6.5f;
    private const float CompactOptionFontPt = 6f;
    private const float GdiCompactOptionCharWidthMm = 1.45f;

    /// <summary>
    /// The vertical positions of the top region, the rule and the price block; For picks one set by
    /// header line count, and the QR and info rows are placed from these values.
    /// </summary>
    internal readonly record struct Geometry(
        float TopRegionTop,
        float TopRegionHeight,
        float RuleY,
        float PriceTop,
        float PriceHeight,
        float PriceFontWithQr,
        float PriceFontNoQr)
    {
        /// <summary>
        /// With no header, RuleY 13.1 gives QrTop 15.3 and QrMaxMm 19.6; with two header lines the
        /// QR may only be 34.9 - 17.8 = 17.1 mm tall.
        /// </summary>
        public float QrTop => RuleY + 2.2f;
        public float QrMaxMm => QrBottomLimit - QrTop;
        /// <summary>
        /// With no header, the info rows start at 13.8 + 7.5 = 21.3 mm.
        /// </summary>
        public float InfoRowsTop => PriceTop + PriceHeight;

        /// <summary>
        /// Geometry for the content header exists only when there IS a header,
        /// so every label without one keeps its exact original vertical layout.
        /// The header pushes the item names down; the price block shrinks to make
        /// room and the font is reduced.
        /// </summary>
        public static Geometry For(int headerLines) => headerLines switch
        {
            0 => new Geometry(
                TopRegionTop: Margin,
                TopRegionHeight: 11.2f,
                RuleY: 13.1f,
                PriceTop: 13.8f,
                PriceHeight: 7.5f,
                PriceFontWithQr: 20f,
                PriceFontNoQr: 24f),
            1 => new Geometry(
                TopRegionTop: 4.4f,
                TopRegionHeight: 10f,
                RuleY: 14.8f,
                PriceTop: 15.5f,
                PriceHeight: 6.8f,
                PriceFontWithQr: 18f,
                PriceFontNoQr: 22f),
            _ => new Geometry(
                TopRegionTop: 7.1f,
                TopRegionHeight: 8.2f,
                RuleY: 15.6f,
                PriceTop: 16.2f,
                PriceHeight: 6.2f,
                PriceFontWithQr: 16f,
                PriceFontNoQr: 20f),
        };
    }

    /// <summary>
    /// The dpi sets the QR dot size and the snapping of the QR position; rawCommandMode switches
    /// every text element to fixed-width character math.
    /// </summary>
    public static ResolvedLabelDocument Build(SaleLabelContent content, int dpi, bool rawCommandMode)
    {
        var elements = new List<ResolvedLabelElement>();
        var options = content.Options;
        // An offset of 15 mm is clamped to 10 mm; ox and oy are added at each element's use, not
        // baked into the layout variables.
        var ox = (float)Math.Clamp(options.OffsetXMm, -MaxOffsetMm, MaxOffsetMm);
        var oy = (float)Math.Clamp(options.OffsetYMm, -MaxOffsetMm, MaxOffsetMm);

        // HeaderLines returns at most two lines, so For's last case covers the two-line header.
        var headerLines = HeaderLines(content.Header, rawCommandMode);
        var g = Geometry.For(headerLines.Count);

        // Header lines stack from 1.2 mm: one line ends at 4.1 mm, just above TopRegionTop 4.4,
        // and two lines end at 6.8 mm, just above 7.1.
        var headerY = HeaderTop;
        for (var i = 0; i < headerLines.Count; i++)
        {
            var (id, text, bold) = headerLines[i];
            var height = i == 0 ? HeaderFirstLineHeight : HeaderSecondLineHeight;
            // The bold company line prints at 8 pt and the contact line at 6.5 pt.
            elements.Add(Centered(id, text, Margin + ox, FullWidth, headerY + oy, height,
                bold ? 8f : CompactDetailFontPt, bold, rawCommandMode));
            headerY += height;
        }

        // Hiding the product name also hides the options, and DetailText then drops the variant,
        // leaving only the quantity.
        var name = options.ShowProductName ? content.Item.ProductName.Trim() : string.Empty;
        var detail = DetailText(content.Item, options.ShowProductName, rawCommandMode);
        var optionNames = options.ShowProductName ? OptionNames(content.Item, rawCommandMode) : [];
        // Options share the block above the rule with the name and the detail row.
        float topBlockBottom;
        if (optionNames.Count > 0)
        {
            // The returned value is the block height, used below only to decide whether a rule is
            // drawn.
            topBlockBottom = AddTopBlockWithOptions(elements, name, detail, optionNames, g, ox, oy, rawCommandMode);
        }
        else
        {
            var detailReserve = detail is null ? 0f : RowHeight;
            // With no header and a detail row, (11.2 - 3) / 3 = 2.73 gives two name lines; with
            // two header lines, (8.2 - 3) / 3 = 1.73 gives one.
            var nameLinesFit = (int)((g.TopRegionHeight - detailReserve) / RowHeight);
            var maxNameLines = Math.Clamp(nameLinesFit, 1, 2);
            var nameChars = rawCommandMode ? (int)(FullWidth / RawCharWidthMm) : Math.Max(4, (int)(FullWidth / GdiNameCharWidthMm));
            // Only raw mode pre-wraps the name; the GDI path sends the whole name as one element
            // with wrapping enabled and keeps the list empty.
            var nameLines = name.Length == 0 || !rawCommandMode ? [] : Wrap(name, nameChars, maxNameLines);
            // In GDI mode a name that fits one 22-character line reserves 4.1 mm, and otherwise
            // 8.2 mm, capped by the region: with two header lines and a detail row, min(8.2, 5.2)
            // = 5.2.
            var nameReserve = name.Length == 0
                ? 0f
                : rawCommandMode ? nameLines.Count * RowHeight
                : Math.Min(Wrap(name, nameChars, 2).Count <= 1 ? NameLineHeight : NameLineHeight * 2f, g.TopRegionHeight - detailReserve);
            topBlockBottom = nameReserve + detailReserve;
            // Centers the name and detail stack in the top region: with no header, one GDI line
            // and a detail row, nameY = 1.5 + (11.2 - 7.1) / 2 = 3.55 mm.
            var nameY = g.TopRegionTop + (g.TopRegionHeight - topBlockBottom) / 2f;
            if (name.Length > 0)
            {
                if (rawCommandMode)
                {
                    foreach (var line in nameLines)
                    {
                        elements.Add(Centered("name", line, Margin + ox, FullWidth, nameY + oy, RawCharHeightMm, 10f, true, rawCommandMode));
                        nameY += RawCharHeightMm;
                    }
                }
                else
                {
                    // Fit caps the name at 56 characters before the renderer shrinks it down to
                    // 6.5 pt over at most 3 lines.
                    elements.Add(Text("name", Fit(name, GdiNameMaxChars), Margin + ox, nameY + oy, FullWidth, nameReserve, 10f, true, "center", "middle", "shrink", CompactDetailFontPt, 3, noWrap: false, lineLimit: true));
                    nameY += nameReserve;
                }
            }

            if (detail is not null)
            {
                elements.Add(Centered("detail", detail, Margin + ox, FullWidth, nameY + oy, RowHeight, 8f, false, rawCommandMode));
            }
        }

        // A zero block height means nothing was drawn above, so the rule is left off.
        if (topBlockBottom > 0f)
        {
            // The rule is centered on RuleY and inset 3 mm from each side, giving a width of 49 mm
            // starting at x 4.5 before the offset.
            elements.Add(Rule("rule", Margin + RuleInset + ox, g.RuleY - RuleThickness / 2f + oy, FullWidth - 2 * RuleInset));
        }

        // The QR sits on the left below the rule; the price block moves to its right.
        var priceX = Margin;
        if (options.ShowQr)
        {
            // Removing the blank border makes the QR's dark modules start right at QrEdge.
            var matrix = WithoutQuietZone(QrCodeRasterizer.Encode(content.QrValue, QrErrorCorrectionLevel.M));
            var modules = matrix.GetLength(0);
            // This is millimetres per printer dot, for example 0.1251 at 203 dpi; a dpi of zero or
            // below is treated as 1.
            var pixelMm = 25.4f / Math.Max(1, dpi);
            // Snap the dot size to the printer's own dot pitch so every module is a
            // whole number of dots.
            var dots = Math.Max(1, (int)Math.Round(QrTargetModuleMm / pixelMm));
            // At 203 dpi, a 25-module code at 6 dots is 18.77 mm, which fits the 19.6 mm limit
            // with no header; with two header lines it steps down to 5 dots, or 15.64 mm. The loop
            // stops at 1 dot even if that is still too tall.
            while (dots > 1 && modules * dots * pixelMm > g.QrMaxMm)
            {
                dots--;
            }

            var size = modules * dots * pixelMm;
            var qrX = SnapToDots(QrEdge + ox, dpi);
            var qrY = SnapToDots(g.QrTop + oy, dpi);
            elements.Add(Qr(content.QrValue, matrix, qrX, qrY, size));
            // priceX uses the unsnapped QrEdge and leaves out ox, because ox is added where priceX
            // is used; an 18.77 mm QR gives priceX 23.27 mm.
            priceX = QrEdge + size + QrColumnGap;
        }

        // Continuing that example, the right column is 1.5 + 55 - 23.27 = 33.23 mm wide; without a
        // QR it is the full 55 mm.
        var priceWidth = Margin + FullWidth - priceX;

        if (options.ShowPrice)
        {
            // Complimentary items print "İKRAM" instead of a price.
            var priceText = content.Item.IsIkram ? "İKRAM" : FormatPrice(content.Item.PriceMinor, rawCommandMode);
            if (rawCommandMode)
            {
                // Picks the largest raw scale whose characters fit the column: "1.234,50 TL" has
                // 11 characters, so it needs 66 or 44 mm at scale 3 or 2, and gets scale 1 beside
                // the QR but scale 2 across the full 55 mm.
                var height = priceText.Length * 3 * RawCharWidthMm <= priceWidth ? 3
                    : priceText.Length * 2 * RawCharWidthMm <= priceWidth ? 2
                    : 1;
                var priceCharHeight = height * RawCharHeightMm;
                var priceY = g.PriceTop + (g.PriceHeight - priceCharHeight) / 2f + oy;
                // Passing height × 10 pt lets Centered turn the point size back into the same
                // character multiplier.
                elements.Add(Centered("price", priceText, priceX + ox, priceWidth, priceY, priceCharHeight, height * 10f, true, rawCommandMode));
            }
            else
            {
                // The GDI price starts at the geometry's font size, which is smaller when it
                // shares the width with the QR, and shrinks no lower than 10 pt on one line.
                elements.Add(Text("price", priceText, priceX + ox, g.PriceTop + oy,
                    priceWidth, g.PriceHeight, options.ShowQr ? g.PriceFontWithQr : g.PriceFontNoQr,
                    true, "center", "middle", "shrink", minFontSizePt: 10f, maxLines: 1, noWrap: true));
            }
        }

        var rows = new List<(string id, string text, bool bold)>();
        // The unit price row only appears together with the price.
        if (options.ShowPrice && UnitPriceText(content.Item, rawCommandMode) is var unit && unit is not null)
        {
            // Raw rows cannot shrink, so a unit price too wide for the column loses its label word.
            if (rawCommandMode && unit.Length * RawCharWidthMm > priceWidth)
            {
                // Drop the word, keep the amount and its currency sign.
                unit = unit["Birim ".Length..];
            }
            rows.Add(("unitPrice", unit, false));
        }

        if (content.SoldAtLocal is { } soldAt)
        {
            rows.Add(("soldAt", FormatSoldAt(soldAt), false));
        }

        if (options.ShowQr && !string.IsNullOrWhiteSpace(content.QrCaption))
        {
            rows.Add(("qrCaption", content.QrCaption.Trim(), false));
        }

        // The document number goes with the QR, so hiding the QR also drops it.
        if (options.ShowQr)
        {
            rows.Add(("documentNo", content.DocumentNo, true));
        }

        if (options.ShowCustomer && !string.IsNullOrWhiteSpace(content.CustomerName))
        {
            rows.Add(("customer", content.CustomerName.Trim(), true));
        }

        // The info rows start right under the price; rows that do not fit above
        // the footer are left off this label.
        var rowY = options.ShowPrice ? g.InfoRowsTop : g.PriceTop;
        foreach (var row in rows)
        {
            if (rowY + RowHeight > RowsBottom)
            {
                break;
            }

            elements.Add(Centered(row.id, row.text, priceX + ox, priceWidth, rowY + oy, RowHeight, 7.5f, row.bold, rawCommandMode));
            rowY += RowHeight;
        }

        // The raw footer starts higher and is taller so that it holds a full 3 mm raw character
        // row.
        var footerTop = rawCommandMode ? RawFooterTop : FooterTop;
        var footerHeight = rawCommandMode ? RawFooterHeight : FooterHeight;
        var footerFont = rawCommandMode ? CompactDetailFontPt : FooterFontPt;
        elements.Add(Centered("footer", FooterText, Margin + ox, FullWidth, footerTop + oy, footerHeight, footerFont, false, rawCommandMode));
        return new ResolvedLabelDocument(WidthMm, HeightMm, dpi, new Dictionary<string, object>(), elements);
    }

    /// <summary>"4.999,99"; raw commands get a spelled-out currency because the TSC font has no ₺.</summary>
    public static string FormatPrice(long minor, bool rawCommandMode)
    {
        // Minor units are divided by 100 and grouped in the tr-TR style: 499999 becomes
        // "4.999,99", and a negative amount keeps its minus sign.
        var text = ((decimal)minor / 100m).ToString("#,##0.00", Tr);
        return rawCommandMode ? $"{text} TL" : $"{text} ₺";
    }

    /// <summary>"13.05.2026 14:30".</summary>
    public static string FormatSoldAt(DateTimeOffset local) => local.ToString("dd.MM.yyyy HH:mm", Tr);

    /// <summary>
    /// Quantity is in thousandths: a UnitCount above 1 yields "2/3", 1000 or less than 1 yields
    /// nothing, 3000 yields "3 adet", and 1250 with unit "kg" yields "1,250 KG".
    /// </summary>
    public static string? QuantityText(SaleLabelItem item, bool rawCommandMode)
    {
        if (item.UnitCount > 1)
        {
            return $"{item.UnitIndex}/{item.UnitCount}";
        }

        if (item.Quantity <= 0 || item.Quantity == 1000)
        {
            return null;
        }

        if (item.Quantity % 1000 == 0)
        {
            return $"{item.Quantity / 1000} adet";
        }

        var amount = ((decimal)item.Quantity / 1000).ToString("0.000", Tr);
        var unit = item.Unit?.Trim();
        return string.IsNullOrEmpty(unit) ? amount : $"{amount} {unit.ToUpper(Tr)}";
    }

    /// <summary>
    /// An explicit UnitPriceMinor wins. Otherwise a price is derived only for whole-piece
    /// quantities: PriceMinor 1000 for Quantity 3000 gives 333.33, rounded to 333, so "Birim 3,33
    /// ₺". A fractional quantity with no explicit unit price gets no row.
    /// </summary>
    public static string? UnitPriceText(SaleLabelItem item, bool rawCommandMode)
    {
        if (item.IsIkram || item.Quantity <= 0)
        {
            return null;
        }

        var perPiece = item.Quantity % 1000 == 0;
        var unitPrice = item.UnitPriceMinor ?? (perPiece
            ? (long)Math.Round(item.PriceMinor / (decimal)(item.Quantity / 1000),
                MidpointRounding.AwayFromZero)
            : (long?)null);
        if (unitPrice is null)
        {
            return null;
        }

        var unit = item.Unit?.Trim();
        // Only fractional quantities with a unit get a "/KG" style suffix. Build relies on the
        // "Birim " prefix length when it strips the word.
        var suffix = perPiece || string.IsNullOrEmpty(unit) ? string.Empty : $"/{unit.ToUpper(Tr)}";
        return $"Birim {FormatPrice(unitPrice.Value, rawCommandMode)}{suffix}";
    }

    /// <summary>
    /// Fills lines greedily with whole words, up to maxLines. Wrap("alpha beta gamma", 10, 1) gives
    /// "alpha beta" and then, since "gamma" is left over, trims it to "alpha bet." so the line
    /// stays within 10 characters. Empty text yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, int maxChars, int maxLines)
    {
        var words = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var current = new System.Text.StringBuilder();
        var i = 0;
        while (i < words.Length && lines.Count < maxLines)
        {
            var word = words[i];
            if (current.Length == 0 && word.Length > maxChars)
            {
                // A word longer than a line is hard-split; the rest continues on the next line.
                lines.Add(word[..maxChars]);
                words[i] = word[maxChars..];
            }
            else if (current.Length + (current.Length > 0 ? 1 : 0) + word.Length > maxChars)
            {
                lines.Add(current.ToString());
                current.Clear();
            }
            else
            {
                if (current.Length > 0)
                {
                    current.Append(' ');
                }

                current.Append(word);
                i++;
            }
        }

        // A partly filled last line is kept only if the line limit still allows it.
        if (current.Length > 0 && lines.Count < maxLines)
        {
            lines.Add(current.ToString());
        }

        // Words were left over: the last line ends with a dot, counted inside `maxChars`.
        if (i < words.Length && lines.Count > 0)
        {
            var last = lines[^1];
            // A full-length last line gives up one character so the dot still fits in maxChars.
            var stem = last.Length >= maxChars ? last[..(maxChars - 1)] : last;
            lines[^1] = stem.TrimEnd() + ".";
        }

        return lines;
    }

    /// <summary>
    /// Produces at most two parts, such as "Large - 2/3" in raw mode; with neither a variant nor a
    /// quantity it returns null and no detail row is drawn.
    /// </summary>
    private static string? DetailText(SaleLabelItem item, bool showProductName, bool rawCommandMode)
    {
        var parts = new List<string>(2);
        if (showProductName && !string.IsNullOrWhiteSpace(item.VariantName))
        {
            parts.Add(item.VariantName.Trim());
        }

        if (QuantityText(item, rawCommandMode) is { } quantity)
        {
            parts.Add(quantity);
        }

        return parts.Count == 0 ? null : string.Join(rawCommandMode ? " - " : " · ", parts);
    }

    /// <summary>
    /// Returns zero, one or two lines: the bold company name, then a combined contact line.
    /// </summary>
    internal static IReadOnlyList<(string id, string text, bool bold)> HeaderLines(SaleLabelHeader? header, bool rawCommandMode)
    {
        if (header is null)
        {
            return [];
        }

        var lines = new List<(string id, string text, bool bold)>(2);
        if (!string.IsNullOrWhiteSpace(header.CompanyName))
        {
            lines.Add(("companyName", header.CompanyName.Trim(), true));
        }

        var website = header.Website?.Trim();
        var phone = header.Phone?.Trim();
        var delimiter = rawCommandMode ? " - " : " · ";
        if (rawCommandMode && !string.IsNullOrEmpty(website) && !string.IsNullOrEmpty(phone))
        {
            // Shorten the website so website and phone fit one raw line.
            const int RawHeaderChars = 27;
            // A 20-character website with " - " and an 11-character phone needs 34 characters, so
            // the website is cut to Fit(website, 13): 12 characters plus a dot.
            if (website.Length + delimiter.Length + phone.Length > RawHeaderChars)
            {
                website = Fit(website, Math.Max(4, RawHeaderChars - delimiter.Length - phone.Length));
            }
        }

        var contact = new[] { website, phone }.Where(v => !string.IsNullOrEmpty(v)).ToList();
        if (contact.Count > 0)
        {
            // Website and phone share one row.
            lines.Add(("companyContact", string.Join(delimiter, contact), false));
        }

        return lines;
    }

    /// <summary>
    /// Null and blank options are dropped and the rest trimmed; raw mode swaps × for a plain x.
    /// </summary>
    private static IReadOnlyList<string> OptionNames(SaleLabelItem item, bool rawCommandMode) =>
        item.Options is null ? [] : [.. item.Options.Select(o => o?.Trim()).Where(o => !string.IsNullOrEmpty(o)).Select(o => rawCommandMode ? o!.Replace('×', 'x') : o!)];

    private static float AddTopBlockWithOptions(
        List<ResolvedLabelElement> elements, string name, string? detail,
        IReadOnlyList<string> optionNames, Geometry g, float ox, float oy, bool rawCommandMode)
    {
        var nameRowHeight = rawCommandMode ? RowHeight : NameLineHeight;
        var detailRowHeight = RowHeight;
        var optionRowHeight = rawCommandMode ? RowHeight : OptionRowHeight;

        // Counts the option rows left after the name lines and the optional detail row. The 0.001
        // absorbs float error before flooring: (11.2 - 4.1 - 3) / 2.8 = 1.46 gives one row.
        int RowsThatFit(int lines, bool withDetailRow) =>
            (int)MathF.Floor(
                (g.TopRegionHeight - lines * nameRowHeight - (withDetailRow ? detailRowHeight : 0f)) / optionRowHeight + 0.001f);

        // Keep the name readable first: at most two lines; the option rows take what is left.
        var compact = false;
        const int GdiNameChars = 22;
        var nameChars = rawCommandMode ? 27 : Math.Max(4, GdiNameChars);
        // An empty name takes no lines; otherwise the name is measured at one or two lines.
        var nameWrapped = name.Length == 0 ? 0 : Math.Max(1, Wrap(name, nameChars, 2).Count);
        var nameLines = nameWrapped;
        var showDetail = detail is not null;
        int rows;
        // With no header, two name lines and a detail row leave 11.2 - 8.2 - 3 = 0 mm, so the name
        // drops to one line to free a row for options.
        while (RowsThatFit(nameLines, showDetail) < 1 && nameLines > 1)
        {
            nameLines--;
        }

        rows = RowsThatFit(nameLines, showDetail);
        var leadDetail = string.Empty;
        // Two fallbacks apply in turn. With two header lines in GDI mode, 8.2 - 4.1 - 3 leaves
        // 0.39 of a row, so the compact heights are tried, and 8.2 - 3.7 - 2.1 = 2.4 mm holds one
        // 2 mm row. If even that fails, the detail row goes away and the detail text leads the
        // first option line.
        if (rows < 1 && showDetail)
        {
            if (!rawCommandMode)
            {
                compact = true;
                nameRowHeight = CompactNameLineHeight;
                detailRowHeight = CompactDetailHeight;
                optionRowHeight = CompactOptionRowHeight;
                rows = RowsThatFit(nameLines, showDetail);
            }

            if (rows < 1)
            {
                showDetail = false;
                leadDetail = detail + (rawCommandMode ? " - " : " · ");
                rows = RowsThatFit(nameLines, showDetail);
            }
        }

        // At least one and at most two option lines are written, even when RowsThatFit returned
        // zero or less.
        rows = Math.Clamp(rows, 1, MaxOptionRows);
        var maxChars = rawCommandMode ? 27 : (int)(FullWidth / (compact ? GdiCompactOptionCharWidthMm : GdiOptionCharWidthMm));
        var optionLines = WrapOptions(optionNames, maxChars, rows, leadDetail);
        var nameBlockHeight = nameLines * nameRowHeight;
        var blockHeight = nameBlockHeight + (showDetail ? detailRowHeight : 0f) + optionLines.Count * optionRowHeight;
        var y = g.TopRegionTop + (g.TopRegionHeight - blockHeight) / 2f;

        if (nameLines > 0)
        {
            if (rawCommandMode)
            {
                // Re-wraps the raw name to the possibly reduced line count, so a two-line name cut
                // to one ends with a dot.
                foreach (var line in Wrap(name, 27, nameLines))
                {
                    elements.Add(Centered("name", line, Margin + ox, FullWidth, y + oy, RowHeight, 10f, true, rawCommandMode));
                    y += RowHeight;
                }
            }
            else
            {
                // A one-line GDI name is kept on a single unwrapped line; a two-line name may wrap
                // up to 3 lines within the block height.
                elements.Add(Text("name", Fit(name, GdiNameMaxChars), Margin + ox, y + oy, FullWidth, nameBlockHeight, compact ? CompactNameFontPt : 10f, true, "center", "middle", "shrink", CompactDetailFontPt, nameLines == 1 ? 1 : 3, noWrap: nameLines == 1, lineLimit: nameLines > 1));
                y += nameBlockHeight;
            }
        }

        if (showDetail)
        {
            elements.Add(Centered("detail", detail!, Margin + ox, FullWidth, y + oy, detailRowHeight, compact ? CompactDetailFontPt : 8f, false, rawCommandMode));
            y += detailRowHeight;
        }

        for (var i = 0; i < optionLines.Count; i++)
        {
            // The first option line gets id "options" and later ones "options2" and so on.
            elements.Add(Centered(i == 0 ? "options" : $"options{i + 1}", optionLines[i], Margin + ox, FullWidth, y + oy, optionRowHeight, compact ? CompactOptionFontPt : OptionFontPt, false, rawCommandMode));
            y += optionRowHeight;
        }

        return blockHeight;
    }

    /// <summary>
    /// Option names joined by ", " on lines of at most <paramref name="maxChars"/>
    /// characters; the part that did not fit becomes " +N" on the last line.
    /// Options carrying no choice (empty answer) are dropped — the caller filters.
    /// </summary>
    internal static IReadOnlyList<string> WrapOptions(IReadOnlyList<string> options, int maxChars, int maxLines, string lead = "")
    {
        // A passed lead (the detail text) replaces the "+ " prefix when the detail row no longer fits.
        var lines = new List<string>();
        // The "+ " or lead text goes only in front of the first line; it is cleared once that line
        // is flushed.
        var prefix = lead.Length > 0 ? lead : "+ ";
        var current = new List<string>();
        var rendered = 0;
        foreach (var o in options)
        {
            // An option joins the current line if it fits, counting the ", " separator in front of
            // it.
            if (Len() + (current.Count > 0 ? 2 : 0) + o.Length <= maxChars)
            {
                current.Add(o);
                rendered++;
                continue;
            }

            // With line budget left, the current line is closed with a trailing comma and the
            // option starts the next line, cut to maxChars.
            if (current.Count > 0 && lines.Count < maxLines - 1)
            {
                lines.Add(prefix + string.Join(", ", current) + ",");
                prefix = string.Empty;
                current.Clear();
                current.Add(Fit(o, maxChars));
                rendered++;
                continue;
            }

            if (current.Count == 0)
            {
                // single option too long for a line: hard-limit it on the line
                current.Add(Fit(o, Math.Max(1, maxChars - prefix.Length)));
                rendered++;
            }

            // The first option that cannot be placed ends the loop; it and all later options count
            // as remaining.
            break;
        }

        var remaining = options.Count - rendered;
        // Options are dropped from the last line until " +N" fits, each one raising the count.
        // With maxChars 20, "+ Ketchup, Mustard" plus " +1" is too long, so Mustard is dropped and
        // the line becomes "+ Ketchup +2".
        while (remaining > 0 && current.Count > 1 && Len() + $" +{remaining}".Length > maxChars)
        {
            current.RemoveAt(current.Count - 1);
            remaining++;
        }

        var last = prefix + string.Join(", ", current);
        if (remaining > 0)
        {
            var extra = $" +{remaining}";
            if (last.Length + extra.Length > maxChars)
            {
                // If a single remaining option still leaves no room, the line itself is cut so the
                // " +N" marker stays visible.
                last = Fit(last, Math.Max(1, maxChars - extra.Length));
            }

            last += extra;
        }

        lines.Add(last);
        return lines;

        // Len reads prefix and current as they are at each call, and returns the length of the
        // line joined with ", ".
        int Len() => prefix.Length + current.Sum(x => x.Length) + 2 * Math.Max(0, current.Count - 1);
    }

    /// <summary>
    /// Text longer than maxChars keeps maxChars - 1 characters plus a dot: Fit("Hamburger", 5)
    /// gives "Hamb.". Callers keep maxChars at least 1.
    /// </summary>
    private static string Fit(string text, int maxChars) =>
        text.Length <= maxChars ? text : text[..(maxChars - 1)].TrimEnd() + ".";

    /// <summary>Rounds a millimeter position to a whole printer dot, so grid-aligned elements stay grid-aligned after rasterization.</summary>
    internal static float SnapToDots(float mm, int dpi)
    {
        var pixelMm = 25.4f / Math.Max(1, dpi);
        // At 203 dpi, 2.5 mm is 19.98 dots, which rounds to 20 dots, or 2.5025 mm.
        return MathF.Round(mm / pixelMm) * pixelMm;
    }

    internal static ResolvedLabelElement Centered(string id, string text, float x, float width, float y, float height, float fontSizePt, bool bold, bool rawCommandMode)
    {
        if (!rawCommandMode)
        {
            // In GDI mode the renderer centers and may shrink the text, down to 5.5 pt or the
            // requested size if that is smaller.
            return Text(id, text, x, y, width, height, fontSizePt, bold, "center", "middle", "shrink", Math.Min(fontSizePt, 5.5f), 1, noWrap: true);
        }

        // The point size maps to a raw character multiplier: 7.5 to 10 pt round to 1 (2 mm
        // characters) and 30 pt to 3 (6 mm).
        var charWidth = RawCharWidthMm * Math.Clamp((int)Math.Round(fontSizePt / 10d), 1, 10);
        var fitted = Fit(text, Math.Max(1, (int)(width / charWidth)));
        // Raw text is centered by hand: three characters at scale 1 take 6 mm, so in a 55 mm
        // column the text starts 24.5 mm in and is left-aligned over the remaining 30.5 mm.
        var start = x + (width - Math.Min(width, fitted.Length * charWidth)) / 2f;
        return Text(id, fitted, start, y, x + width - start, height, fontSizePt, bold, "left", "middle", "clip", 6f);
    }

    /// <summary>
    /// A text element. The font size is part of the measured fit, so the measured
    /// wrap and the printed line can never disagree.
    /// </summary>
    internal static ResolvedLabelElement Text(string id, string text, float x, float y, float width, float height, float fontSizePt, bool bold, string align = "left", string verticalAlign = "middle", string overflow = "clip", float minFontSizePt = 6f, int maxLines = 1, bool noWrap = false, bool lineLimit = false)
    {
        // Every text element uses the same fixed GDI font and is serialized into a JsonElement
        // node; the node carries all the layout settings.
        var node = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["id"] = id, ["type"] = "text", ["x"] = x, ["y"] = y, ["width"] = width, ["height"] = height,
            ["fontFamily"] = GdiFont, ["fontSizePt"] = fontSizePt, ["minFontSizePt"] = minFontSizePt,
            ["bold"] = bold, ["align"] = align, ["verticalAlign"] = verticalAlign, ["overflow"] = overflow,
            ["maxLines"] = maxLines, ["staticText"] = text, ["noWrap"] = noWrap, ["lineLimit"] = lineLimit
        });
        // Text elements pass true and nulls after the type, whereas the QR element puts its value
        // and matrix in two of those slots.
        return new ResolvedLabelElement(node, id, "text", true, null, null, null, null);
    }

    internal static ResolvedLabelElement Rule(string id, float x, float y, float width)
    {
        // The rule is a line shape whose height is the 0.4 mm rule thickness.
        var node = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["id"] = id, ["type"] = "shape", ["shapeType"] = "line", ["x"] = x, ["y"] = y, ["width"] = width, ["height"] = RuleThickness
        });
        return new ResolvedLabelElement(node, id, "shape", true, null, null, null, null);
    }

    /// <summary>Strips the rasterizer's own 4-module quiet zone when it is blank.</summary>
    internal static bool[,] WithoutQuietZone(bool[,] matrix)
    {
        var size = matrix.GetLength(0);
        // A QR symbol is 17 + 4 × version modules per side, from 21 upward. A 33-wide matrix gives
        // 25 inner modules, which passes; any other size is returned unchanged.
        var modules = size - 8;
        if (modules < 21 || (modules - 17) % 4 != 0)
        {
            return matrix;
        }

        for (var i = 0; i < size; i++)
        {
            for (var k = 0; k < 4; k++)
            {
                // Any dark cell in the outer four rows or columns on any side means there is no
                // blank quiet zone, so the matrix is kept whole.
                if (matrix[i, k] || matrix[k, i] || matrix[i, size - 1 - k] || matrix[size - 1 - k, i])
                {
                    return matrix;
                }
            }
        }

        var inner = new bool[modules, modules];
        for (var y = 0; y < modules; y++)
        {
            for (var x = 0; x < modules; x++)
            {
                // Copies the inner square, shifted by the four-module border.
                inner[y, x] = matrix[y + 4, x + 4];
            }
        }

        return inner;
    }

    private static ResolvedLabelElement Qr(string value, bool[,] matrix, float x, float y, float size)
    {
        var node = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["id"] = "qr", ["type"] = "qr", ["x"] = x, ["y"] = y, ["width"] = size, ["height"] = size,
            ["errorCorrection"] = "M", ["pixelSnap"] = true
        });
        // The element carries the encoded value and the trimmed matrix, and the node asks for
        // error correction M with dot snapping.
        return new ResolvedLabelElement(node, "qr", "qr", true, value, null, null, matrix);
    }
}
