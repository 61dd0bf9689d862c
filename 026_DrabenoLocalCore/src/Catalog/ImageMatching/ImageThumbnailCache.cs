using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// Serves downsized WebP previews and falls back to the raw file whenever it returns null.
/// </summary>
public static class ImageThumbnailCache
{
    private const int MaxDimension = 320;
    private const int WebpQuality = 82;

    // Kaynak görselden küçültülmüş bir WebP önizleme üretir ve önbellek dizinine yazar.
    // `null` dönerse çağıran ham dosyayı sunar.
    public static async Task<(string Path, string ContentType)?> TryGetOrCreateAsync(string sourceFullPath,
        string cacheDirectory, string cacheKeySeed, CancellationToken ct, int maxDimension = MaxDimension)
    {
        var info = new FileInfo(sourceFullPath);
        if (!info.Exists) return null;

        // Zero or negative sizes fall back to 320.
        if (maxDimension <= 0)
            maxDimension = MaxDimension;

        // Anahtar: anahtar tohumunun özeti + kaynağın son yazma zamanı; kaynak değişince yeni bir dosya adı oluşur.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cacheKeySeed))).Substring(0, 24);
        // Non-default sizes get their own file name, so a 160 preview never shadows the 320 one.
        var suffix = maxDimension == MaxDimension ? string.Empty : $"_w{maxDimension}";
        var cacheFileName = $"{hash}_{info.LastWriteTimeUtc.Ticks}{suffix}.webp";
        var cachePath = Path.Combine(cacheDirectory, cacheFileName);
        if (File.Exists(cachePath)) return (cachePath, "image/webp");

        try
        {
            using var sourceStream = File.OpenRead(sourceFullPath);
            using var codec = SKCodec.Create(sourceStream);
            if (codec is null) return null;

            // Checks header dimensions before a full decode. Images within the limit on both sides
            // get no preview.
            if (codec.Info.Width <= maxDimension && codec.Info.Height <= maxDimension)
                return null; // zaten küçük — çağıran ham dosyayı sunar.

            // The codec has read from the stream, so rewind before decoding.
            sourceStream.Position = 0;
            using var original = SKBitmap.Decode(sourceStream);
            if (original is null) return null;

            // Longest side becomes maxDimension. 1280x960 at 320 gives scale 0.25, so 320x240.
            // Max(1, …) keeps a 4000x5 strip from rounding to 0 height.
            var scale = (double)maxDimension / Math.Max(original.Width, original.Height);
            var w = Math.Max(1, (int)Math.Round(original.Width * scale));
            var h = Math.Max(1, (int)Math.Round(original.Height * scale));

            using var resized = original.Resize(new SKImageInfo(w, h), SKFilterQuality.Medium);
            if (resized is null) return null;

            using var image = SKImage.FromBitmap(resized);
            using var encoded = image.Encode(SKEncodedImageFormat.Webp, WebpQuality);
            Directory.CreateDirectory(cacheDirectory);

            // Paralel istemciler aynı anda aynı küçük resmi üretebilir — bir temp dosyasına yaz + atomik taşı,
            // böylece okuyucular hiçbir zaman yarım yazılmış bir dosya görmez.
            var tempPath = Path.Combine(cacheDirectory, $"{cacheFileName}.{Guid.NewGuid():N}.tmp");
            await using (var output = File.Create(tempPath))
                encoded.SaveTo(output);
            // overwrite lets a second finished writer replace the first instead of throwing.
            File.Move(tempPath, cachePath, overwrite: true);
            return (cachePath, "image/webp");
        }
        catch (Exception)
        {
            return null;
        }
    }
}
