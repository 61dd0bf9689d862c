using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.Drivers.LabelPrinter.RawCommand;

/// <summary>
/// Raw-command çıktılarında indirimli fiyat yerleşimi: alt bantta fiyat, üst bantta üstü çizili eski fiyat
/// ve ters zeminli indirim rozeti.
/// </summary>
internal static class RawDiscountRendering
{
    private const float MinFontPt = 6f;

    /// <summary>Çizgi kalınlığı (0,3 mm, en az 1 dot).</summary>
    public static int LineThickness(int dpi) => Math.Max(1, LabelMeasurements.MmToDots(0.3, dpi));

    /// <summary>Rozet arka plan bloğu kenar boşluğu (0,5 mm, en az 1 dot).</summary>
    public static int BadgePadding(int dpi) => Math.Max(1, LabelMeasurements.MmToDots(0.5, dpi));

    /// <summary>Üst bantta eski fiyat ve rozet için yeterli yükseklik kalıyor mu?</summary>
    public static LabelContentFormatter.PriceDiscountParts Fit(
        IRawTextSink sink,
        JsonElement el,
        LabelContentFormatter.PriceDiscountParts discount,
        int height,
        int dpi)
    {
        var fa = LabelContentFormatter.PriceDiscountParts.SmallFontPt(
            LabelContentFormatter.GetFloat(el, "fontSizePt", 10f));
        // This 0.35 split must match the one in AppendDiscountedPrice, or the fit check tests a
        // different band than the one drawn. For example, a height of 100 dots gives a 35-dot top
        // band and a 65-dot price band.
        var topBandHeightCc = (int)Math.Round(height * 0.35f);
        var hStrike = discount.OldPriceText is { } oldText ? sink.Measure(oldText, fa).Height : 0;
        // The badge height counts the padding on both sides, because the inverted block grows by
        // the padding above and below the text.
        var hBadge = discount.BadgeShortText is { } shortText ? sink.Measure(shortText, fa).Height + 2 * BadgePadding(dpi) : 0;
        return discount.FitTopBand(topBandHeightCc, hStrike, hBadge);
    }

    /// <summary>
    /// CP1254 kod sayfasında ₺ (U+20BA) karşılığı yoktur; sembol "TL" ile değiştirilir. Sembolden önce veya sonra
    /// boşluk yoksa bir boşluk eklenir. ₺ içermeyen metinler olduğu gibi döner.
    /// </summary>
    public static string Lira(string text)
    {
        if (!text.Contains('₺'))
        {
            return text;
        }

        // The extra 4 of capacity covers one symbol growing into " TL ".
        var sb = new StringBuilder(text.Length + 4);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c != '₺')
            {
                sb.Append(c);
                continue;
            }

            // A space is added only when the text so far does not already end in one. For example,
            // "12₺" becomes "12 TL" and "12 ₺" does not get a second space.
            if (sb.Length > 0 && sb[^1] != ' ')
            {
                sb.Append(' ');
            }

            sb.Append("TL");
            // For example, "₺12" becomes "TL 12". A trailing ₺ gets no space after it.
            if (i + 1 < text.Length && text[i + 1] != ' ')
            {
                sb.Append(' ');
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// İndirimli fiyat: fiyat alt bantta, kalan yüksekliğe sığana kadar küçültülerek basılır; üst bantta küçük
    /// puntoyla üstü çizili eski fiyat ve sağa yaslı ters zeminli indirim rozeti yer alır. Rozet metni sığmazsa
    /// <c>BadgeShortText</c> kullanılır.
    /// </summary>
    public static void AppendDiscountedPrice(
        IRawTextSink sink,
        JsonElement el,
        IReadOnlyDictionary<string, object> fields,
        LabelContentFormatter.PriceDiscountParts discount,
        int x,
        int y,
        int width,
        int height,
        int dpi)
    {
        var resolved = LabelContentFormatter.ResolvePrice(el, fields);
        if (string.IsNullOrEmpty(resolved))
        {
            return;
        }

        var fontSizePt = LabelContentFormatter.GetFloat(el, "fontSizePt", 10f);
        var topBandHeight = (int)Math.Round(height * 0.35f);
        // The price starts at the top of the lower band. The old price and badge share the band
        // above it.
        var priceBaselineY = y + topBandHeight;

        var priceMaxH = height - topBandHeight;
        var priceFa = fontSizePt;
        // The font shrinks in 0.5 pt steps until the price fits or reaches MinFontPt. At 6 pt it
        // is printed even if it still overflows. With the TSPL sink only round(pt/10) changes the
        // height, so many steps change nothing.
        while (priceFa > MinFontPt && sink.Measure(resolved, priceFa).Height > priceMaxH)
        {
            priceFa = Math.Max(MinFontPt, priceFa - 0.5f);
        }

        sink.Text(x, priceBaselineY, priceFa, resolved);
        var fa = LabelContentFormatter.PriceDiscountParts.SmallFontPt(fontSizePt);
        var oldText = discount.OldPriceText;
        if (oldText is not null)
        {
            AppendStruckText(sink, x, y, fa, oldText, dpi);
        }

        var badgeText = discount.BadgeText;
        // The badge is drawn only when both texts exist. A missing short text drops the badge even
        // if the long text would fit.
        if (badgeText is null)
        {
            return;
        }

        var shortText = discount.BadgeShortText;
        if (shortText is null)
        {
            return;
        }

        var pad = BadgePadding(dpi);
        var maxBadgeW = (int)discount.BadgeAvailableWidth(width);
        var chosen = badgeText;
        var (w, _) = sink.Measure(chosen, fa);
        // The fallback is not measured again against maxBadgeW. The short text is used even if it
        // also overflows.
        if (w + 2 * pad > maxBadgeW)
        {
            chosen = shortText;
            (w, _) = sink.Measure(chosen, fa);
        }

        // The badge is right-aligned, minus the padding, and clamped to x so a wide badge never
        // starts left of the element.
        var badgeX = Math.Max(x, x + width - w - pad);
        var badgeY = y + pad;
        sink.Badge(badgeX, badgeY, fa, chosen, pad);
    }

    /// <summary>Üstü çizili metin: yazı + metin genişliğinde yatay çizgi.</summary>
    public static void AppendStruckText(IRawTextSink sink, int x, int y, float fontSizePt, string text, int dpi)
    {
        sink.Text(x, y, fontSizePt, text);
        AppendStrikeLine(sink, x, y, fontSizePt, text, dpi);
    }

    /// <summary>Metin yüksekliğinin ortasına, metin genişliğinde yatay çizgi (kalınlık <see cref="LineThickness"/>).</summary>
    public static void AppendStrikeLine(IRawTextSink sink, int x, int y, float fontSizePt, string text, int dpi)
    {
        var (w, h) = sink.Measure(text, fontSizePt);
        var thickness = LineThickness(dpi);
        // The line is centred on the text height. For example, h=24 and thickness=3 give an offset
        // of 12-1=11. The width is at least 1 dot so BAR never gets zero width.
        sink.HorizontalLine(x, y + Math.Max(0, h / 2 - thickness / 2), Math.Max(1, w), thickness);
    }
}
