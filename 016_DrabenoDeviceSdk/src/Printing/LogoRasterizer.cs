/*
 * Turns encoded image bytes or an already open bitmap into a 1-bit packed raster for the printer.
 * The image is redrawn onto a white 32-bit canvas at the clamped dot width, with the height scaled
 * to keep the aspect ratio. Each pixel is blended over white by its alpha and reduced to luma
 * gray. A single pass, top to bottom and left to right, then thresholds each pixel at 128 and
 * pushes the rounding error into neighbours not yet visited through Distribute, packing the bits
 * MSB-first per row into a PackedBitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.DeviceSdk.Printing;

using System.Runtime.Versioning;

/// <summary>
/// Logo raster dönüştürme: herhangi bir resim, yazıcı dot genişliğine (8–576) ölçeklenir,
/// şeffaf pikseller beyaz zemine yassılaştırılıp griye çevrilir ve Floyd–Steinberg hata
/// dağıtmalı dithering ile 1 bit/piksel raster'e indirilir.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LogoRasterizer
{
    /// <summary>Ham resim (PNG/JPEG/BMP/GIF) baytlarını, dot genişliğine ölçekleyip Floyd–Steinberg dithering'le raster'e dönüştürür.</summary>
    public static PackedBitmap Rasterize(byte[] sourceImageBytes, int targetWidthDots)
    {
        // Empty input is rejected here instead of being passed to the Bitmap decoder.
        if (sourceImageBytes.Length == 0)
        {
            throw new ArgumentException("Logo verisi boş.", nameof(sourceImageBytes));
        }

        // The size cap is 2 MiB, which is 2,097,152 bytes, and it is checked before any decoding.
        const int MaxSourceBytes = 2 * 1024 * 1024;
        if (sourceImageBytes.Length > MaxSourceBytes)
        {
            throw new InvalidOperationException($"Logo dosyası izin verilen üst sınırı ({MaxSourceBytes} bayt) aşıyor.");
        }

        // The stream and the decoded bitmap are disposed once RasterizeBitmap returns, because the
        // result holds only the packed bits.
        using var stream = new MemoryStream(sourceImageBytes);
        using var source = new Bitmap(stream);
        return RasterizeBitmap(source, targetWidthDots);
    }

    /// <summary>Zaten açılmış bir <see cref="Bitmap"/>'i Floyd–Steinberg ile raster'e çevirir.</summary>
    public static PackedBitmap RasterizeBitmap(Bitmap source, int targetWidthDots)
    {
        // A width outside 8–576 is clamped, so 600 becomes 576 and 4 becomes 8.
        var widthPx = Math.Clamp(targetWidthDots, 8, 576);
        // The height keeps the aspect ratio and is at least 1: a 1000×500 source at 384 dots gives
        // 500 × 0.384 = 192 rows.
        var heightPx = Math.Max(1, (int)Math.Round(source.Height * ((double)widthPx / source.Width)));

        using var canvas = new Bitmap(widthPx, heightPx, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Clearing to white first means transparent areas of the source end up white on the
            // canvas.
            graphics.Clear(Color.White);
            graphics.DrawImage(source, 0, 0, widthPx, heightPx);
        }

        // Flatten: her piksel alpha değerine göre beyaz zeminle karıştırılır, ardından parlaklığa göre griye çevrilir.
        var gray = new int[widthPx * heightPx];
        for (int y = 0; y < heightPx; y++)
        {
            for (int x = 0; x < widthPx; x++)
            {
                var pixel = canvas.GetPixel(x, y);
                // Blending over white maps a fully transparent pixel to 255. The luma weights
                // 0.299/0.587/0.114 then turn pure red into 76.
                var alpha = pixel.A / 255.0;
                var r = pixel.R * alpha + 255 * (1 - alpha);
                var g = pixel.G * alpha + 255 * (1 - alpha);
                var b = pixel.B * alpha + 255 * (1 - alpha);
                gray[y * widthPx + x] = (int)Math.Round((r * 0.299) + (g * 0.587) + (b * 0.114));
            }
        }

        // Each row is rounded up to whole bytes, so 390 dots take 49 bytes, and the unused
        // trailing bits stay 0 (white).
        var rowBytes = (widthPx + 7) / 8;
        var bits = new byte[rowBytes * heightPx];

        for (int y = 0; y < heightPx; y++)
        {
            for (int x = 0; x < widthPx; x++)
            {

                var index = y * widthPx + x;
                var oldPixel = gray[index];
                var isDark = oldPixel < 128;
                if (isDark)
                {
                    // Bits are stored MSB-first: x = 10 sets byte 1 of the row with mask 0x80 >> 2
                    // = 0x20.
                    bits[y * rowBytes + (x / 8)] |= (byte)(0x80 >> (x % 8));
                }

                // Hata dağıt (eşik 128): niceleme hatası komşu piksellere Floyd–Steinberg ağırlıklarıyla aktarılır.
                var error = oldPixel - (isDark ? 0 : 255);
                // Only the right and lower neighbours receive error, so pixels that are already
                // thresholded are never changed. Integer division truncates toward zero: an error
                // of 100 sends 43, 18, 31 and 6, and an error of −55 sends −24, −10, −17 and −3.
                Distribute(gray, widthPx, heightPx, x + 1, y, error * 7 / 16);
                Distribute(gray, widthPx, heightPx, x - 1, y + 1, error * 3 / 16);
                Distribute(gray, widthPx, heightPx, x, y + 1, error * 5 / 16);
                Distribute(gray, widthPx, heightPx, x + 1, y + 1, error * 1 / 16);
            }
        }

        return new PackedBitmap(widthPx, heightPx, bits);
    }

    private static void Distribute(int[] gray, int width, int height, int x, int y, int amount)
    {
        // Neighbours outside the image, such as past the edge columns or below the last row, drop
        // their share. Results are clamped to 0–255 so that accumulated error stays in the gray
        // range.
        if (x < 0 || x >= width || y < 0 || y >= height)
        {
            return;
        }

        var index = (y * width) + x;
        gray[index] = Math.Clamp(gray[index] + amount, 0, 255);
    }
}
