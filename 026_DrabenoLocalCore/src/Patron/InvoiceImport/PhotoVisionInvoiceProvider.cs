/*
 * Handles photographed invoices by decoding the image, shrinking it so its longer side is at most
 * 1600 pixels, and re-encoding it as JPEG. The image is then sent through the LLM wrapper's image
 * path with the same schema prompt used for PDFs. InvoiceLlmJsonParser parses the reply. Each
 * failure point returns a Fail result with its own code and message rather than throwing.
 */
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Photo supplier-invoice extractor: downscale → local Ollama vision/multimodal model → same locked structuring
/// prompt as the PDF tier (photo tier). Every failure (low confidence, unreadable, no lines,
/// LLM down, disabled) returns a clean, actionable Turkish result — never a 500.
/// </summary>
public sealed class PhotoVisionInvoiceProvider : IInvoiceExtractionProvider
{
    private const int MaxDimension = 1600;

    private readonly IInvoiceExtractionLlm _llm;
    private readonly InvoiceImportOptions _options;
    private readonly ILogger<PhotoVisionInvoiceProvider> _log;

    public PhotoVisionInvoiceProvider(IInvoiceExtractionLlm llm, InvoiceImportOptions options,
        ILogger<PhotoVisionInvoiceProvider> log)
    {
        _llm = llm;
        _options = options;
        _log = log;
    }

    public bool Enabled => _options.PhotoVisionEnabled;

    /// <summary>
    /// Decides on content type or file extension only, without looking at the sniffed bytes. An
    /// image sent with a generic content type and an unlisted extension is therefore not claimed.
    /// </summary>
    public bool CanHandle(string? contentType, string? fileName, ReadOnlySpan<byte> sniff)
    {
        var ct = (contentType ?? "").ToLowerInvariant();
        if (ct.StartsWith("image/"))
        {
            return true;
        }
        var n = (fileName ?? "").ToLowerInvariant();
        return n.EndsWith(".jpg") || n.EndsWith(".jpeg") || n.EndsWith(".png") || n.EndsWith(".webp");
    }

    public async Task<InvoiceExtractionProviderResult> ExtractAsync(InvoiceSource source, CancellationToken ct)
    {
        // Both this tier's option and the wrapper's own Enabled flag must be on.
        if (!_options.PhotoVisionEnabled || !_llm.Enabled)
        {
            // Honest unsupported signal — matches the spike's behaviour when the vision model is absent.
            return InvoiceExtractionProviderResult.Fail("PHOTO_NOT_SUPPORTED",
                "Fotoğraftan stok girişi bu kurulumda etkin değil. e-Fatura XML veya PDF yükleyin.");
        }
        byte[] small;
        try
        {
            // Decode and encode errors, including bytes SkiaSharp cannot decode, become
            // PHOTO_UNREADABLE here.
            small = Downscale(source.Content);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "InvoiceImport görüntü işlenemedi");
            return InvoiceExtractionProviderResult.Fail("PHOTO_UNREADABLE", "Görüntü dosyası okunamadı.");
        }
        // A null reply is treated as an empty string, so an unavailable model ends as
        // PHOTO_NO_LINES.
        var json = await _llm.StructureImageAsync(small, ct);
        var result = InvoiceLlmJsonParser.TryParse(json ?? "");
        if (result == null || result.Lines.Count == 0)
        {
            return InvoiceExtractionProviderResult.Fail("PHOTO_NO_LINES",
                "Fotoğraftan kalem çıkarılamadı. Daha net bir görüntü deneyin veya elle girin.");
        }
        return InvoiceExtractionProviderResult.Ok(result);
    }

    /// <summary>Longest side ≤ <see cref="MaxDimension"/>, re-encoded JPEG — reduces vision failures and memory.</summary>
    private static byte[] Downscale(byte[] content)
    {
        // SKBitmap.Decode returns null for bytes it cannot decode. That null is turned into an
        // exception so that ExtractAsync reports PHOTO_UNREADABLE.
        using var src = SKBitmap.Decode(content) ?? throw new InvalidOperationException("decode failed");
        // The scale is capped at 1, so small images are never enlarged. A 4000×3000 photo gets
        // 1600/4000 = 0.4 and becomes 1600×1200, while a 1200×800 photo keeps scale 1.
        var scale = Math.Min(1.0, MaxDimension / (double)Math.Max(src.Width, src.Height));
        if (scale >= 1.0)
        {
            // An image already within bounds is still re-encoded, so the model always receives
            // JPEG at quality 85 whatever the upload format.
            using var same = src.Encode(SKEncodedImageFormat.Jpeg, 85);
            return same.ToArray();
        }
        var w = (int)Math.Round(src.Width * scale);
        var h = (int)Math.Round(src.Height * scale);
        using var resized = src.Resize(new SKImageInfo(w, h), SKFilterQuality.Medium);
        using var data = resized!.Encode(SKEncodedImageFormat.Jpeg, 85);
        return data.ToArray();
    }
}
