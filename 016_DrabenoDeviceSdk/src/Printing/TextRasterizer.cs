using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Windows-only renderer shared by every raster printer path: draws one receipt line with
/// GDI+ (hinted monospace, Consolas with generic-monospace fallback) at up to 3x oversample and
/// scales down before thresholding — clean antialiased Turkish glyphs on 1-bit media.
/// Everything above <see cref="PackedBitmap"/> stays cross-platform.
///
/// Size control comes from exactly one knob: <paramref name="fontPt"/> > 0 renders an explicit
/// Font at that point size (the slot DSL's <c>font_size</c>, and the engine-computed
/// GROW/SHRINK spacing fonts), while 0 keeps the legacy reference-size scaling
/// (analytics/text/image reports): 24 dots tall, 48-dot advance = 12 chars on 576.
/// <paramref name="paperWidthDots"/> caps a slot line to its reserved cells so glyphs
/// can never bleed into the adjacent slot.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TextRasterizer
{
    private const int DotsPerCharacter = 12;
    private const int LineHeightDots = 24;
    private const int Dpi = 203;

    private static readonly ConcurrentDictionary<int, int> CellDotsCache = new();
    private static readonly FontFamily MonoFamily = ResolveMonoFamily();

    private static FontFamily ResolveMonoFamily()
    {
        foreach (var name in new[] { "Consolas", "Cascadia Mono", "Lucida Console" })
        {
            try
            {
                return new FontFamily(name);
            }
            catch (ArgumentException)
            {
                // family not installed (e.g. Linux/minimal Windows Server) — try next
            }
        }

        return FontFamily.GenericMonospace;
    }

    public static PackedBitmap RasterizeLine(
        string text,
        int charactersPerLine,
        int fontScale = 1,
        int widthMultiplier = 1,
        int heightMultiplier = 1,
        int fontPt = 0,
        TextAlign align = TextAlign.Left,
        int paperWidthDots = 576)
    {
        int scale = Math.Clamp(fontScale, 1, 8);
        int wm = Math.Clamp(widthMultiplier, 1, 8);
        int hm = Math.Clamp(heightMultiplier, 1, 8);
        int explicitPt = fontPt > 0 ? Math.Clamp(fontPt, 6, 72) : 0;
        // Font size is the ONLY size knob: an explicit point size wins (slot DSL font_size /
        // engine GROW-SHRINK); otherwise legacy FontScale scaling against the 72pt/24dot ref.
        float emSize = explicitPt > 0 ? explicitPt * Dpi / 72f * wm : LineHeightDots * scale * wm * 0.72f;
        using var font = new Font(MonoFamily, emSize, FontStyle.Regular, GraphicsUnit.Pixel);
        // In legacy mode the advance is fixed at 12 dots per character times scale and width
        // multiplier. In explicit mode it is measured from the font, so it agrees with
        // MeasureCellDots.
        int advance = explicitPt > 0 ? MeasureAdvanceDots(font) : DotsPerCharacter * scale * wm;
        // heightDots is the height the glyphs are drawn at, and it includes the width multiplier.
        // targetHeight uses the height multiplier instead. Their ratio gives the vertical stretch
        // applied later.
        int heightDots = explicitPt > 0
            ? Math.Max(8, (int)Math.Ceiling(emSize / 0.72f))
            : LineHeightDots * scale * wm;
        int targetHeight = explicitPt > 0
            ? Math.Max(8, (int)Math.Ceiling(explicitPt * Dpi / 72f * hm / 0.72f))
            : LineHeightDots * scale * hm;
        int paperWidth = Math.Clamp(paperWidthDots, 8, 576);
        // The line width is capped at the paper or slot width, so a long charactersPerLine cannot
        // produce a bitmap wider than the reserved area.
        int widthDots = Math.Clamp(charactersPerLine * advance, 8, paperWidth);
        int textWidth = text.Length * (explicitPt > 0 ? advance : MeasureAdvanceDots(font));
        // Text wider than the line gets an offset of 0 and is clipped at the right edge, never
        // shifted left.
        int dx = align switch
        {
            TextAlign.Center => Math.Max(0, (widthDots - textWidth) / 2),
            TextAlign.Right => Math.Max(0, widthDots - textWidth),
            _ => 0,
        };
        // Draw at up to 3x oversample, stepping down while the oversampled bitmap would
        // exceed the memory budget.
        int oversample = 3;
        // The budget is 8,000,000 bytes at 4 bytes per pixel. For example, 576 × 48 at 3x is 1728
        // × 144 × 4 ≈ 1.0 MB, so it keeps 3x. Very tall lines drop toward 1x.
        while (oversample > 1 && (long)widthDots * oversample * targetHeight * oversample * 4L > 8_000_000L)
        {
            oversample--;
        }

        int bigWidth = widthDots * oversample;
        int bigHeight = targetHeight * oversample;

        using var bigBitmap = new Bitmap(bigWidth, bigHeight, PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bigBitmap))
        {
            // AntiAliasGridFit: smooth stem/curve edges with the grid-fitted baseline that
            // ClearType lacks without a display — crisp receipt text on 1-bit media.
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            graphics.Clear(Color.White);
            using var brush = new SolidBrush(Color.Black);
            // Draw every character at a fixed advance without wrapping; GDI+ otherwise
            // adds padding and kerns per glyph pair.
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                FormatFlags = StringFormat.GenericTypographic.FormatFlags | StringFormatFlags.NoWrap,
            };
            graphics.ScaleTransform(oversample, oversample);
            // Stretch vertically so the drawn line fills the target height.
            float yScale = heightDots > 0 ? (float)targetHeight / heightDots : 1f;
            if (Math.Abs(yScale - 1f) > 0.01f)
            {
                graphics.ScaleTransform(1f, yScale);
            }

            // Coordinates here are in output dots because the ScaleTransform above maps them onto
            // the oversampled bitmap.
            graphics.DrawString(text, font, brush, new RectangleF(dx, 0, widthDots - dx, heightDots), format);
        }

        using var bitmap = new Bitmap(widthDots, targetHeight, PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.Clear(Color.White);
            graphics.DrawImage(bigBitmap, new Rectangle(0, 0, widthDots, targetHeight));
        }

        return ThresholdToPacked(bitmap, widthDots, targetHeight);
    }

    private static PackedBitmap ThresholdToPacked(Bitmap bitmap, int widthDots, int heightDots)
    {
        var locked = bitmap.LockBits(new Rectangle(0, 0, widthDots, heightDots), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        int stride = locked.Stride;
        var pixels = new byte[stride * heightDots];
        try
        {
            // The copy covers the full stride, which can include row padding. That is why indexing
            // below uses stride and not widthDots × 4.
            Marshal.Copy(locked.Scan0, pixels, 0, pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(locked);
        }

        // Each packed row is rounded up to whole bytes. For example, 577 dots need 73 bytes, and
        // the unused trailing bits stay 0 (white).
        int rowBytes = (widthDots + 7) / 8;
        var packed = new byte[rowBytes * heightDots];
        for (int y = 0; y < heightDots; y++)
        {
            int rowOffset = y * stride;
            for (int x = 0; x < widthDots; x++)
            {
                int p = rowOffset + x * 4;
                // The locked bytes are in BGRA order, so index +2 is red and +0 is blue.
                double luma = pixels[p + 2] * 0.299 + pixels[p + 1] * 0.587 + pixels[p] * 0.114;
                // Pixels darker than luma 150 become black. They are packed most-significant bit
                // first, so x = 0 is bit 0x80.
                if (luma < 150)
                {
                    packed[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
        }

        return new PackedBitmap(widthDots, heightDots, packed);
    }

    /// <summary>
    /// The default monospace font's advance width in printer DOTS at a given point size —
    /// the engine's GROW/SHRINK cell metric. Measured once per size with the exact
    /// (GenericTypographic, zero-padding) format <see cref="RasterizeLine"/> draws with, so
    /// the engine packs columns by the rasterizer's own advance and glyphs can neither
    /// overflow their cell nor leave gaps.
    /// </summary>
    public static int MeasureCellDots(int fontPt)
    {
        int pt = Math.Clamp(fontPt, 6, 72);
        // The cache key is the clamped size, so out-of-range requests share the 6 or 72 pt entry.
        // GetOrAdd may run the factory more than once under contention, but every run yields the
        // same value.
        return CellDotsCache.GetOrAdd(pt, static p =>
        {
            using var font = new Font(MonoFamily, p * Dpi / 72f, FontStyle.Regular, GraphicsUnit.Pixel);
            return MeasureAdvanceDots(font);
        });
    }

    private static int MeasureAdvanceDots(Font font)
    {
        using var probe = new Bitmap(1, 1);
        using var graphics = System.Drawing.Graphics.FromImage(probe);
        // Measuring ten characters and dividing by ten reduces per-glyph rounding error. The
        // result is rounded up and has a minimum of 1, so the advance is never zero.
        var measured = graphics.MeasureString("0000000000", font, int.MaxValue, StringFormat.GenericTypographic);
        return Math.Max(1, (int)Math.Ceiling(measured.Width / 10f));
    }
}
