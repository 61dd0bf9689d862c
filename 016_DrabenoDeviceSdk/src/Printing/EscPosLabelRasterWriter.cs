/*
 * Turns one label bitmap into a self-contained ESC/POS byte stream. It initializes the printer
 * and, when asked, places the label in the middle of a wider white canvas. It then converts the
 * image to a packed 1bpp bitmap and sends it as raster bands through the receipt writer. Finally
 * it feeds and cuts according to the profile and rejects any result over 2 MiB.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Bir etiket bitmap'ini (GS v 0 raster yoluyla) termal kâğıda basan ayrı bir akış üreticisi.
/// </summary>
[SupportedOSPlatform("windows")]
public static class EscPosLabelRasterWriter
{
    public static byte[] Write(Bitmap labelBitmap, ReceiptPrinterProfile profile, int? centerWithinWidthDots = null)
    {
        // Hedef genişlik etiket karesinden büyükse kare kağıdın ortasına yerleştirilir.
        var builder = new EscPosCommandBuilder();
        builder.Initialize();

        // A padded copy is made, and disposed by the using, only when the target is wider than the
        // label; otherwise the caller's bitmap is used as is and is not disposed here.
        using var padded = centerWithinWidthDots is { } target && target > labelBitmap.Width
            ? PadToCenter(labelBitmap, target)
            : null;
        var raster = padded ?? labelBitmap;

        var bitmap = LogoRasterizer.RasterizeBitmap(raster, raster.Width);
        EscPosReceiptWriter.WriteChunkedRaster(builder, bitmap);
        // The profile's feed count is clamped to 0–20, so larger values print as 20 lines.
        builder.FeedLines(Math.Clamp(profile.FeedLinesBeforeCut, 0, 20));
        if (profile.CutType != CutType.None)
        {
            builder.Cut(profile.CutType);
        }

        var bytes = builder.Build();
        // 2_097_152 bytes is 2 MiB, the same cap the receipt writer applies.
        if (bytes.Length > 2_097_152)
        {
            throw new ReceiptTooLargeException(bytes.Length);
        }

        return bytes;
    }

    /// <summary>Kareyi beyaz zemin üzerinde, verilen genişliğin yatay ortasına yerleştirir.</summary>
    public static Bitmap PadToCenter(Bitmap source, int widthDots)
    {
        var padded = new Bitmap(widthDots, source.Height, PixelFormat.Format32bppArgb);
        padded.SetResolution(source.HorizontalResolution, source.VerticalResolution);
        using var graphics = Graphics.FromImage(padded);
        graphics.Clear(Color.White);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        // The left offset is (576 − 384) / 2 = 96 dots for a 384-dot label on 576 dots; integer
        // division puts an odd leftover dot on the right.
        graphics.DrawImage(source,
            new Rectangle((widthDots - source.Width) / 2, 0, source.Width, source.Height),
            0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
        return padded;
    }
}
