using System;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Rasterleştirilmiş tek bitli (1bpp) bitmap — etiket ve logo yoluyla basım için hazır veri.
/// </summary>
/// <param name="WidthDots">Görüntünün genişliği nokta (piksel) olarak.</param>
/// <param name="HeightDots">Görüntünün yüksekliği nokta (satır) olarak.</param>
/// <param name="PackedBits">Her biti bir piksel olan, satır satır paketlenmiş 1bpp veri.</param>
public sealed record PackedBitmap(int WidthDots, int HeightDots, byte[] PackedBits);

/// <summary>Etiket kâğıdı ölçülerini (mm) yazıcı noktalarına (dot) çevirir.</summary>
public static class LabelMeasurements
{
    public static int MmToDots(double mm, int dpi)
    {
        if (dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi), "DPI sıfırdan büyük olmalıdır.");
        }

        // 25.4 mm per inch; midpoint rounding goes away from zero: 80 mm at 203 dpi gives 639.37,
        // which rounds to 639.
        return (int)Math.Round(mm / 25.4 * dpi, MidpointRounding.AwayFromZero);
    }

    public static double DotsToMm(int dots, int dpi)
    {
        if (dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi), "DPI sıfırdan büyük olmalıdır.");
        }

        return (double)dots / dpi * 25.4;
    }
}
