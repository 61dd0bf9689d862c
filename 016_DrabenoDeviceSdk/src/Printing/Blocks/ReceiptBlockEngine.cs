/*
 * Turns a family's parsed block list into printable receipt elements. Render walks the blocks in
 * order, drops types unknown to the family, and renders each block that WillRender accepts.
 * Required types that never appeared are then rendered from synthetic blocks and placed at the
 * front or the end. Every block goes through RenderOne, which tries the shared types in
 * RenderCommon, falls back to the caller's family renderer, and can wrap the result in bold. Text
 * output goes through AppendStyled, which cleans and wraps text to the paper width divided by the
 * width multiplier.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing.Blocks;

/// <summary>
/// Bir şablonun blok listesini makbuz öğelerine çevirir. Hidden bloklar baskıya
/// çıkmaz, koşul sağlanmayan bloklar da; zorunlu blok tipi eksikse
/// <b>varsayılan değerle</b> basılır — zorunlu tipler gizlenerek ya da koşula
/// takılarak asla düşürülmez.
/// </summary>
public static class ReceiptBlockEngine
{
    /// <summary>Aileye özel blok basıcısı (satış / fiş-sipariş) — dönüş: derlendi mi.</summary>
    public delegate bool FamilyRenderer(
        ReceiptBlock block, BlockRenderContext context, List<ReceiptElement> output);

    /// <summary>
    /// Eksik zorunlu tiplerden belgenin başına eklenenler; diğer eksik zorunlu
    /// tipler sona eklenir.
    /// </summary>
    private static readonly IReadOnlySet<string> PrependWhenMissing =
        new HashSet<string>(StringComparer.Ordinal) { "reprintStamp", "banner" };

    /// <summary>
    /// Görünür, koşulu sağlayan ya da zorunlu blokların öğe listesi
    /// (sıra korunur); dizide bulunmayan zorunlu tipler varsayılan değerle eklenir.
    /// </summary>
    public static List<ReceiptElement> Render(
        IReadOnlyList<ReceiptBlock> blocks, ReceiptBlockFamily family, BlockRenderContext context, FamilyRenderer familyRenderer)
    {
        var required = ReceiptBlockTypes.Required(family);
        var output = new List<ReceiptElement>();
        // Records every known type that appears, even hidden or condition-failing ones, so a
        // present block is never synthesized a second time.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in blocks)
        {
            // Unknown types are skipped before being marked as seen, so they cannot satisfy a
            // required type.
            if (!ReceiptBlockTypes.IsKnown(block.Type, family)) continue;
            seen.Add(block.Type);
            if (WillRender(block, family, context))
                output.AddRange(RenderOne(block, context, familyRenderer));
        }

        // Ordinal sorting makes the synthetic order fixed. If both prepend types are missing,
        // "banner" is inserted at index 0 first and "reprintStamp" is inserted ahead of it, so the
        // result starts reprintStamp, banner.
        foreach (var type in required.Where(t => !seen.Contains(t)).OrderBy(t => t, StringComparer.Ordinal))
        {
            // Not hidden, with no condition, empty style and empty props, so every prop lookup
            // falls back to its default value.
            var synthetic = new ReceiptBlock("auto-" + type, type, false, ReceiptBlockStyle.Empty, null, ReceiptBlockProps.Empty);
            // Calls RenderOne directly, bypassing WillRender, so the default is emitted
            // unconditionally.
            var defaults = RenderOne(synthetic, context, familyRenderer);
            if (PrependWhenMissing.Contains(type)) output.InsertRange(0, defaults);
            else output.AddRange(defaults);
        }

        return output;
    }

    /// <summary>
    /// A required type renders whatever its Hidden flag or condition says. A null condition counts
    /// as true, so an optional visible block without a condition renders.
    /// </summary>
    public static bool WillRender(ReceiptBlock block, ReceiptBlockFamily family, BlockRenderContext context) =>
        ReceiptBlockTypes.IsKnown(block.Type, family) &&
        (ReceiptBlockTypes.Required(family).Contains(block.Type) ||
            (!block.Hidden && context.Variables.Evaluate(block.Condition)));

    private static List<ReceiptElement> RenderOne(
        ReceiptBlock block, BlockRenderContext context, FamilyRenderer familyRenderer)
    {
        var output = new List<ReceiptElement>();
        // Shared types are tried first, and the family renderer is consulted only when
        // RenderCommon does not handle the type. If neither handles it, the list is returned
        // without the bold wrapping.
        if (!RenderCommon(block, context, output) && !familyRenderer(block, context, output))
            return output;
        // Stili kendi metnine uygulamayan tiplerde blok "kalın" stili tüm üretilmiş öğelere uygulanır.
        return block.Style.Bold == true && !IsTextStyled(block.Type)
            ? ReceiptRenderer.EmboldenAll(output)
            : output;
    }

    /// <summary>
    /// Blok stilini kendi üretimindeki <i>birincil metin</i> öğelerine uygulayan
    /// tipler — stil bunlara zaten aktarıldığı için kalın sarma yeniden
    /// uygulanmaz.
    /// </summary>
    public static bool IsTextStyled(string type) => type is "text" or "title" or "station" or "inWords"
        or "proCari" or "fiscalNo" or "saleNote";

    /// <summary>
    /// Returns true for every type it owns, even when nothing is added (empty QR content, no logo,
    /// no company, no queue number), so those types never fall through to the family renderer.
    /// </summary>
    private static bool RenderCommon(ReceiptBlock block, BlockRenderContext context, List<ReceiptElement> output)
    {
        var p = block.Props;
        switch (block.Type)
        {
            case "text":
            {
                // Localizes the raw text first and then substitutes placeholders. Unknown
                // placeholders become empty.
                var text = context.Variables.Apply(context.Strings.LocalizeDefault(p.Text("text")));
                if (p.Bool("uppercase")) text = context.Strings.Upper(text);
                // Blank lines are kept for text blocks. The bold default is false, so only the
                // style's Bold value makes the text bold.
                AppendStyled(output, text, block.Style, context.Width, TextAlign.Left, bold: false, 1, 1, keepBlankLines: true);
                return true;
            }
            case "rule":
            {
                var c = p.Text("char", "-");
                // Only the first character counts, and only if it is in the allowed set. "=" gives
                // '=', while "ab" or an empty value gives '-'.
                output.Add(new ReceiptElement.Rule(c.Length > 0 && "-=*._~#".Contains(c[0]) ? c[0] : '-'));
                return true;
            }
            case "spacer":
                output.Add(new ReceiptElement.Feed(p.Int("lines", 1, 1, 10)));
                return true;
            case "qr":
            {
                // Placeholders are substituted before sanitizing and trimming. Empty content emits
                // nothing, but the type still counts as handled.
                var content = ReceiptRenderer.SanitizeUserText(context.Variables.Apply(p.Text("content"))).Trim();
                if (content.Length > 0)
                {
                    // A feed line precedes the QR mark. The error-correction level is always M.
                    output.Add(new ReceiptElement.Feed(1));
                    output.Add(new ReceiptElement.QrMark(content, p.Int("size", 6, 3, 8), QrErrorCorrectionLevel.M));
                }
                return true;
            }
            case "barcode":
                AppendBarcode(output, block, context);
                return true;
            case "image":
            {
                // Invalid or empty image data yields null or an empty array, and nothing is
                // printed.
                var logo = DecodeImage(p.String("data"));
                if (logo is { Length: > 0 })
                {
                    // Multiplies before dividing, in integers: a 576-dot paper at 50 percent gives
                    // 576 * 50 / 100 = 288 dots.
                    var widthDots = ReceiptLayoutMetrics.PaperWidthDots(context.Profile) * p.Int("widthPercent", 50, 20, 100) / 100;
                    // Very small results are raised to a 32-dot minimum.
                    output.Add(new ReceiptElement.LogoMark(logo, Math.Max(32, widthDots)));
                }
                return true;
            }
            case "logo":
            {
                // The logo comes from the device profile, not from the block's props.
                var logo = context.Profile.LogoPng;
                if (logo is { Length: > 0 })
                    output.Add(new ReceiptElement.LogoMark(logo, context.Profile.LogoWidthDots));
                return true;
            }
            case "company":
                // Each visibility flag defaults to true when the prop is absent.
                if (context.Company is { } company)
                    ReceiptRenderer.AppendCompanyHeader(
                        output, company, context.Width,
                        new ReceiptCompanyVisibility(
                            p.Bool("showName", true), p.Bool("showAddress", true),
                            p.Bool("showPhone", true), p.Bool("showTaxInfo", true)),
                        context.Strings);
                return true;
            case "queueNo":
                if (context.QueueNo is { } queue)
                    ReceiptRenderer.AppendQueueNoBlock(output, queue, context.Width, context.Strings.QueueNo);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Stilli metin görünümü: font katsayısı ve hizada stil yoksa varsayılan kullanılır
    /// (sarma: <see cref="ReceiptRenderer.WrapText"/>).
    /// </summary>
    public static void AppendStyled(
        List<ReceiptElement> output, string text, ReceiptBlockStyle style, int width,
        TextAlign defaultAlign, bool bold, int defaultWidthMultiplier = 1, int defaultHeightMultiplier = 1,
        bool keepBlankLines = false)
    {
        // Style values override the caller's defaults, and both multipliers are kept between 1 and
        // 2.
        var widthMultiplier = Math.Clamp(style.WidthMultiplier ?? defaultWidthMultiplier, 1, 2);
        var heightMultiplier = Math.Clamp(style.HeightMultiplier ?? defaultHeightMultiplier, 1, 2);
        var align = style.Align ?? defaultAlign;
        var isBold = style.Bold ?? bold;
        var underline = style.Underline == true;
        // Integer division with a floor of 4: width 32 at double width gives 16, and width 6 at
        // double width gives 3, raised to 4.
        var effectiveWidth = Math.Max(4, width / widthMultiplier);
        // Metin temizlenir (`ReceiptRenderer.SanitizeUserText`), CR'ler atılır ve satırlara bölünür.
        var lines = ReceiptRenderer.SanitizeUserText(text).Replace("\r", string.Empty).Split('\n');
        // Trailing blank lines are always dropped, even when keepBlankLines is set. Leading and
        // inner blank lines reach the check below.
        var lastContent = lines.Length - 1;
        while (lastContent >= 0 && string.IsNullOrWhiteSpace(lines[lastContent])) lastContent--;
        for (var i = 0; i <= lastContent; i++)
        {
            // A kept blank line is written unstyled at 1x1, ignoring bold, underline and the
            // multipliers.
            if (string.IsNullOrWhiteSpace(lines[i]))
            {
                // Boş satır yalnız istenirse korunur.
                if (keepBlankLines)
                    output.Add(new ReceiptElement.TextLine(string.Empty, align, false, false, 1, 1));
                continue;
            }

            // Each wrapped piece carries the same alignment, weight, underline and size.
            foreach (var wrapped in ReceiptRenderer.WrapText(lines[i], effectiveWidth))
                output.Add(new ReceiptElement.TextLine(wrapped, align, isBold, underline, widthMultiplier, heightMultiplier));
        }
    }

    /// <summary>
    /// Çubuk kod işareti; geçersiz içerik sessizce düşürülür. CODE128 modül
    /// genişliği kâğıt genişliğine göre 1–3 arasında ölçeklenir.
    /// </summary>
    private static void AppendBarcode(List<ReceiptElement> output, ReceiptBlock block, BlockRenderContext context)
    {
        var p = block.Props;
        var content = ReceiptRenderer.SanitizeUserText(context.Variables.Apply(p.Text("content"))).Trim();
        // Empty content adds neither a barcode nor its caption.
        if (content.Length == 0) return;

        var height = p.Int("height", 80, 40, 200);
        // Any symbology other than exactly "ean13" is printed as CODE128.
        if (p.Text("symbology", "code128") == "ean13")
        {
            // EAN-13 needs exactly 12 or 13 ASCII digits. Otherwise the method returns early,
            // which also suppresses the caption.
            if (content.Length is not (12 or 13) || !content.All(char.IsAsciiDigit)) return;
            output.Add(new ReceiptElement.BarcodeMark(BarcodeSymbology.Ean13, content, height));
        }
        else
        {
            var modules = PreparationTicketRenderer.Code128ModuleCount(content.Length);
            // Integer division clamped to 1–3: 576 dots over 150 modules gives 3, and over 300
            // modules gives 1.
            var scale = Math.Clamp(ReceiptLayoutMetrics.PaperWidthDots(context.Profile) / Math.Max(1, modules), 1, 3);
            output.Add(new ReceiptElement.BarcodeMark(BarcodeSymbology.Code128, content, height, scale));
        }

        if (!p.Bool("showText", true)) return;
        // The caption is plain, centered, and wrapped to the full character width.
        foreach (var line in ReceiptRenderer.WrapText(content, context.Width))
            output.Add(new ReceiptElement.TextLine(line, TextAlign.Center, false, false, 1, 1));
    }

    /// <summary>
    /// Base64 (ya da data URL) → PNG bayt dizisi; çözülemezse <c>null</c>.
    /// </summary>
    public static byte[]? DecodeImage(string? data)
    {
        if (string.IsNullOrWhiteSpace(data)) return null;
        var comma = data.IndexOf(',');
        // A "data:" prefix is cut off up to the first comma. Any other string is treated as bare
        // Base64.
        var payload = data.StartsWith("data:", StringComparison.Ordinal) && comma > 0 ? data[(comma + 1)..] : data;
        try
        {
            // "data:," leaves an empty payload, which decodes to an empty array. Callers reject
            // that through their Length check.
            return Convert.FromBase64String(payload.Trim());
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
