/*
 * Encodes text into a square QR module grid using QRCoder, mapping the SDK's error-correction
 * level to QRCoder's and copying its module rows into a two-dimensional array where true marks a
 * dark module.
 */
using Drabeno.DeviceSdk.Printing;
using QRCoder;

namespace Drabeno.DeviceSdk.Labels;

/// <summary>QR modül matrisi üretici.</summary>
public static class QrCodeRasterizer
{
    /// <summary>
    /// QR modül matrisi üretir (<c>true</c> = siyah modül). Boş içerik reddedilir.
    /// </summary>
    public static bool[,] Encode(string content, QrErrorCorrectionLevel errorCorrection)
    {
        if (string.IsNullOrEmpty(content))
        {
            throw new ArgumentException("QR kod içeriği boş olamaz.", nameof(content));
        }

        var eccLevel = ToEccLevel(errorCorrection);
        using var generator = new QRCodeGenerator();
        // forceUtf8 false leaves the text encoding to QRCoder's own choice instead of forcing
        // UTF-8.
        using var data = generator.CreateQrCode(content, eccLevel, forceUtf8: false);

        var count = data.ModuleMatrix.Count;
        var matrix = new bool[count, count];
        // The copy is indexed row first, then column, matching ModuleMatrix.
        for (var row = 0; row < count; row++)
        {
            for (var column = 0; column < count; column++)
            {
                matrix[row, column] = data.ModuleMatrix[row][column];
            }
        }

        return matrix;
    }

    /// <summary>
    /// Any enum value outside L, M, Q and H throws.
    /// </summary>
    private static QRCodeGenerator.ECCLevel ToEccLevel(QrErrorCorrectionLevel level) =>
        level switch
        {
            QrErrorCorrectionLevel.L => QRCodeGenerator.ECCLevel.L,
            QrErrorCorrectionLevel.M => QRCodeGenerator.ECCLevel.M,
            QrErrorCorrectionLevel.Q => QRCodeGenerator.ECCLevel.Q,
            QrErrorCorrectionLevel.H => QRCodeGenerator.ECCLevel.H,
            _ => throw new ArgumentOutOfRangeException(nameof(level)),
        };
}
