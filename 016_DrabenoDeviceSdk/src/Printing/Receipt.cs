using System;

namespace Drabeno.DeviceSdk.Printing
{
    /// <summary>
    /// Termal fiş yazıcı profili — kâğıt genişliği, karakter hizası, kesim ve logo tek yerde.
    /// </summary>
    public sealed record ReceiptPrinterProfile(
        PaperWidth PaperWidth,
        int CharactersPerLine,
        CutType CutType,
        int FeedLinesBeforeCut,
        int Copies,
        byte[]? LogoPng,
        int LogoWidthDots,
        int RasterFontScale = 1,
        int RasterFontPt = 0);

    public static class ReceiptLayoutMetrics
    {
        private const int Dpi = 203;
        private const double FallbackAdvanceRatio = 0.6;

        public static int PaperWidthDots(ReceiptPrinterProfile profile)
            => profile.PaperWidth == PaperWidth.Mm58 ? 384 : 576;

        public static int RasterCellDots(int fontPt)
        {
            // Font size is clamped to 6..72 pt before measuring, so the cell width stays bounded.
            var pt = Math.Clamp(fontPt, 6, 72);
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    return TextRasterizer.MeasureCellDots(pt);
                }
                catch (Exception ex) when (ex is TypeInitializationException
                    or PlatformNotSupportedException
                    or DllNotFoundException)
                {
                    // GDI başlatma hatası — sabit oran.
                }
            }

            // Fallback cell width: points to dots at 203 dpi, times the 0.6 advance ratio, rounded
            // up and at least 1. At 12 pt: 12*203/72 = 33.83, times 0.6 = 20.3, so 21 dots.
            return Math.Max(1, (int)Math.Ceiling(pt * Dpi / 72.0 * FallbackAdvanceRatio));
        }

        public static int WrapWidth(ReceiptPrinterProfile profile)
        {
            if (profile.RasterFontPt > 0)
            {
                // Character slots that fit the paper's dot width. At 12 pt with 21-dot cells on 58
                // mm paper: 384/21 = 18 slots.
                var slots = PaperWidthDots(profile) / RasterCellDots(profile.RasterFontPt);
                // Never wider than the profile's own count and never below 10, however large the
                // font.
                return Math.Max(10, Math.Min(profile.CharactersPerLine, slots));
            }

            // Eski yol: ESC M sabit genişliği karakter başına font_scale* ölçüyor — wrap buna göre.
            return Math.Max(20, profile.CharactersPerLine / Math.Max(1, profile.RasterFontScale));
        }
    }

    /// <summary>Fiş satırları satış kaydıyla tutarlı değil — sessiz çözüm yerine kullanıcıya hata.</summary>
    public sealed class ReceiptTotalMismatchException : Exception
    {
        public ReceiptTotalMismatchException()
            : base("Fiş toplamları satış kaydıyla uyuşmuyor; baskı reddedildi.")
        {
        }
    }
}
