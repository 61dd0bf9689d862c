/*
 * Converts a receipt document into one ESC/POS byte array. Write prepares the builder with the
 * resolved text encoding and, except for raster UTF-8, a code page, then walks the elements in
 * order and turns each into builder calls or helper calls. One currentAlign value, passed by ref
 * to the helpers, records the last alignment sent, so an ESC a command is emitted only when it
 * changes. Text and rules take a raster path when the encoding is RasterUtf8 or a raster font size
 * is set. If imaging is unavailable that path falls back to ASCII text, while a logo that fails is
 * left out with a warning.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>Üretilen fiş verisi izin verilen üst sınırı aştığında fırlatılır.</summary>
public sealed class ReceiptTooLargeException : Exception
{
    public ReceiptTooLargeException(int actualBytes)
        : base($"Fiş verisi izin verilen üst sınırı aşıyor ({actualBytes} bayt).")
    {
    }
}

/// <summary>
/// Fiş belgesini ESC/POS yazıcıya gönderilecek baytlara dönüştürür.
/// Kod sayfası seçimi, metin genişliği ayarı, kesim ve çekmece darbesi gibi
/// komutlar burada, cihaz uçlarında tekrar etmeden birleştirilmiş biçimde üretilir.
/// </summary>
public static class EscPosReceiptWriter
{
    public static byte[] Write(ReceiptDocument document, ReceiptPrinterProfile profile, ReceiptEncoding encoding, int codePageNumber, ILogger? logger = null)
    {
        var builder = new EscPosCommandBuilder(TurkishEncoding.Resolve(encoding));
        builder.Initialize();

        // RasterUtf8 prints text as images, so no code page is needed; for other encodings kanji
        // mode is cancelled first because ESC t follows it.
        if (encoding != ReceiptEncoding.RasterUtf8)
        {
            builder.CancelKanjiMode().SelectCodePage(codePageNumber);
        }

        // ESC @ from Initialize resets printer settings, so tracking starts from Left.
        var currentAlign = TextAlign.Left;
        var paperWidthDots = ReceiptLayoutMetrics.PaperWidthDots(profile);

        // Element types that match no case below add no bytes.
        foreach (var element in document.Elements)
        {
            switch (element)
            {
                case ReceiptElement.TextLine line:
                    WriteTextLine(builder, line, ref currentAlign, encoding, profile.CharactersPerLine, profile.RasterFontScale, profile.RasterFontPt, paperWidthDots);
                    break;
                case ReceiptElement.Rule rule:
                    // Rules are always printed left-aligned across the full line width.
                    if (currentAlign != TextAlign.Left)
                    {
                        builder.AlignLeft();
                        currentAlign = TextAlign.Left;
                    }

                    WriteRule(builder, rule, encoding, profile);
                    break;
                case ReceiptElement.Feed feed:
                    builder.FeedLines(feed.Lines);
                    break;
                case ReceiptElement.CutMark cutMark:
                    builder.Cut(cutMark.Type);
                    break;
                case ReceiptElement.DrawerPulse drawerPulse:
                    builder.OpenDrawer(drawerPulse.Pin, drawerPulse.PulseOnMs, drawerPulse.PulseOffMs);
                    break;
                case ReceiptElement.BarcodeMark barcodeMark:
                    // Barcodes and QR codes are centered, and the alignment stays Center for later
                    // elements until one of them changes it.
                    if (currentAlign != TextAlign.Center)
                    {
                        builder.AlignCenter();
                        currentAlign = TextAlign.Center;
                    }
                    // When no module width is given, no GS w is sent and the printer keeps
                    // whatever width is already in effect.
                    if (barcodeMark.ModuleWidth is { } barcodeWidth)
                    {
                        builder.SetBarcodeWidth(barcodeWidth);
                    }

                    // Text position 2 prints the human-readable digits below the bars; the
                    // trailing line feed moves past the printed code.
                    builder
                        .SetBarcodeHeight(barcodeMark.HeightDots)
                        .SetBarcodeTextPosition(2)
                        .PrintBarcode(barcodeMark.Symbology, barcodeMark.Data)
                        .LineFeed(1);
                    break;
                case ReceiptElement.QrMark qrMark:
                    if (currentAlign != TextAlign.Center)
                    {
                        builder.AlignCenter();
                        currentAlign = TextAlign.Center;
                    }

                    builder.PrintQrCode(qrMark.Content, qrMark.ModuleSize, qrMark.Level).LineFeed(1);
                    break;
                case ReceiptElement.LogoMark logoMark:
                    WriteLogo(builder, logoMark, ref currentAlign, logger);
                    break;
            }
        }

        var bytes = builder.Build();
        if (bytes.Length > 2_097_152)
        {
            throw new ReceiptTooLargeException(bytes.Length);
        }

        return bytes;
    }

    private static void WriteTextLine(EscPosCommandBuilder builder, ReceiptElement.TextLine line, ref TextAlign currentAlign, ReceiptEncoding encoding, int charactersPerLine, int fontScale, int fontPt, int paperWidthDots)
    {
        // Alignment persists between lines, but bold and underline are switched on here and off at
        // the end of this method, so they never carry over to the next line.
        if (line.Align != currentAlign)
        {
            builder.Align(line.Align);
            currentAlign = line.Align;
        }

        if (line.Bold)
        {
            builder.Bold(true);
        }

        if (line.Underline)
        {
            builder.Underline(true);
        }

        // Font scale and the line's multipliers go to the rasterizer here instead of to GS !.
        if (encoding == ReceiptEncoding.RasterUtf8 || fontPt > 0)
        {
            WriteRasterText(builder, line.Content, charactersPerLine, fontScale,
                line.WidthMultiplier, line.HeightMultiplier, fontPt, line.Align, paperWidthDots);
        }
        else
        {
            // Example: font scale 2 with a line multiplier of 3 gives 6; a scale of 3 with a
            // multiplier of 3 gives 9, which clamps to 8.
            var widthMultiplier = Math.Clamp(fontScale * line.WidthMultiplier, 1, 8);
            var heightMultiplier = Math.Clamp(fontScale * line.HeightMultiplier, 1, 8);
            if (widthMultiplier != 1 || heightMultiplier != 1)
            {
                builder.SetCharacterSize(widthMultiplier, heightMultiplier);
            }

            // The line feed is sent before the size reset, so the line ends at the enlarged size
            // and the next line starts at 1×1.
            builder.Text(line.Content).LineFeed(1);

            if (widthMultiplier != 1 || heightMultiplier != 1)
            {
                builder.SetCharacterSize(1, 1);
            }
        }

        if (line.Underline)
        {
            builder.Underline(false);
        }

        if (line.Bold)
        {
            builder.Bold(false);
        }
    }

    private static void WriteRule(EscPosCommandBuilder builder, ReceiptElement.Rule rule, ReceiptEncoding encoding, ReceiptPrinterProfile profile)
    {
        // The rule is one character repeated CharactersPerLine times, for example '-' 48 times.
        var line = new string(rule.Character, profile.CharactersPerLine);
        if (encoding == ReceiptEncoding.RasterUtf8 || profile.RasterFontPt > 0)
        {
            WriteRasterText(builder, line, profile.CharactersPerLine, profile.RasterFontScale, 1, 1, profile.RasterFontPt, TextAlign.Left, ReceiptLayoutMetrics.PaperWidthDots(profile));
        }
        else
        {
            builder.Text(line).LineFeed(1);
        }
    }

    /// <summary>
    /// The 576 default applies only when no width is passed; both callers here pass one.
    /// </summary>
    private static void WriteRasterText(EscPosCommandBuilder builder, string text, int charactersPerLine, int rasterFontScale, int widthMultiplier, int heightMultiplier, int rasterFontPt, TextAlign align = TextAlign.Left, int paperWidthDots = 576)
    {
        try
        {
            // Throwing here lets the exception filter catch it, so on a non-Windows system text is
            // always printed through the ASCII fallback.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("RASTER_UTF8 metin rasterleştirme yalnızca Windows'ta desteklenir.");
            }

            var bitmap = TextRasterizer.RasterizeLine(text, charactersPerLine, rasterFontScale, widthMultiplier, heightMultiplier, rasterFontPt, align, paperWidthDots);
            WriteChunkedRaster(builder, bitmap);
        }
        catch (Exception ex) when (IsImagingUnavailable(ex))
        {
            // Rasterleştirme kullanılamıyorsa metin ASCII'ye indirgenerek basılır.
            builder.Text(AsciiFallback(text)).LineFeed(1);
        }
    }

    /// <summary>ASCII dışındaki karakterleri '?' ile değiştirir.</summary>
    private static string AsciiFallback(string text)
    {
        // Each UTF-16 unit above 127 becomes one '?', so the length is kept; "Çay" becomes "?ay",
        // and a surrogate pair becomes two '?'.
        var chars = new char[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            chars[i] = text[i] <= 127 ? text[i] : '?';
        }

        return new string(chars);
    }

    private static void WriteLogo(EscPosCommandBuilder builder, ReceiptElement.LogoMark logo, ref TextAlign currentAlign, ILogger? logger)
    {
        try
        {
            // Any failure counted as imaging-unavailable, and any ArgumentException raised while
            // rasterizing, is logged and the logo is omitted; the rest of the receipt still
            // prints.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Logo rasterleştirme yalnızca Windows'ta desteklenir.");
            }

            var bitmap = LogoRasterizer.Rasterize(logo.PngBytes, logo.TargetWidthDots);
            // Centering is sent only after rasterizing succeeds, so a failed logo leaves both the
            // printer and currentAlign unchanged.
            if (currentAlign != TextAlign.Center)
            {
                builder.AlignCenter();
                currentAlign = TextAlign.Center;
            }

            WriteChunkedRaster(builder, bitmap);
            builder.LineFeed(1);
        }
        catch (Exception ex) when (ex is ArgumentException || IsImagingUnavailable(ex))
        {
            // With no logger the failure passes silently.
            logger?.LogWarning(ex, "Logo rasterleştirilemedi; fiş logosuz basılıyor.");
        }
    }

    /// <summary>
    /// Görüntüleme altyapısı (System.Drawing.Common / GDI+) kullanılamadığında fırlatılan
    /// istisna türlerini tanır; bu durumda fiş basımı düşmeden devam eder.
    /// </summary>
    private static bool IsImagingUnavailable(Exception ex) => ex is InvalidOperationException
        or PlatformNotSupportedException
        or DllNotFoundException
        or TypeInitializationException
        or System.Runtime.InteropServices.ExternalException;

    /// <summary>
    /// Splits the image into bands of at most 128 rows, each sent as its own GS v 0 command; 300
    /// rows become bands of 128, 128 and 44. The row stride rounds the width up to whole bytes (500
    /// dots give 63 bytes), and PackedBits must be stored row after row with that stride for the
    /// copy offsets to line up.
    /// </summary>
    internal static void WriteChunkedRaster(EscPosCommandBuilder builder, PackedBitmap bitmap)
    {
        var bytesPerRow = (bitmap.WidthDots + 7) / 8;
        const int rowsPerChunk = 128;

        for (var startRow = 0; startRow < bitmap.HeightDots; startRow += rowsPerChunk)
        {
            var rowsThisChunk = Math.Min(rowsPerChunk, bitmap.HeightDots - startRow);
            var chunk = new byte[bytesPerRow * rowsThisChunk];
            Array.Copy(bitmap.PackedBits, startRow * bytesPerRow, chunk, 0, chunk.Length);
            builder.RasterBitmap(bitmap.WidthDots, rowsThisChunk, chunk);
        }
    }
}
