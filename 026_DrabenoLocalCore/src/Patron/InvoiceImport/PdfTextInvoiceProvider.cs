/*
 * Handles PDF supplier invoices by pulling the text layer of every page with PdfPig, sending it to
 * the LLM wrapper's text path, and parsing the reply with InvoiceLlmJsonParser. Each stopping
 * point returns a Fail result with its own code and operator message instead of throwing: tier
 * disabled, unreadable file, too little text, model disabled, or no usable lines.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// PDF supplier-invoice extractor: PdfPig text extraction → Ollama structuring (PDF tier).
/// No rendering pipeline, no OCR — a scanned/image PDF yields no/low text and routes the operator to photo
/// upload with a clean "follow-up" message instead of a crash.
/// </summary>
public sealed class PdfTextInvoiceProvider : IInvoiceExtractionProvider
{
    private readonly IInvoiceExtractionLlm _llm;
    private readonly InvoiceImportOptions _options;
    private readonly ILogger<PdfTextInvoiceProvider> _log;

    public PdfTextInvoiceProvider(IInvoiceExtractionLlm llm, InvoiceImportOptions options, ILogger<PdfTextInvoiceProvider> log)
    {
        _llm = llm;
        _options = options;
        _log = log;
    }

    public bool Enabled => _options.PdfLlmEnabled;

    /// <summary>
    /// Accepts the file on any of three signals, checked in order: a content type containing "pdf",
    /// a .pdf file name in any case, or sniffed bytes starting with the %PDF signature.
    /// </summary>
    public bool CanHandle(string? contentType, string? fileName, ReadOnlySpan<byte> sniff)
    {
        var ct = (contentType ?? "").ToLowerInvariant();
        if (ct.Contains("pdf"))
        {
            return true;
        }
        if (fileName?.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }
        return sniff.Length >= 5 && sniff[0] == '%' && sniff[1] == 'P' && sniff[2] == 'D' && sniff[3] == 'F';
    }

    public async Task<InvoiceExtractionProviderResult> ExtractAsync(InvoiceSource source, CancellationToken ct)
    {
        if (!_options.PdfLlmEnabled)
        {
            return InvoiceExtractionProviderResult.Fail("PDF_DISABLED", "PDF'ten stok girişi bu kurulumda etkin değil.");
        }
        string text;
        try
        {
            // Page texts are appended one per line in page order. Any exception raised while
            // opening or reading, such as from a damaged file, becomes PDF_UNREADABLE.
            var sb = new StringBuilder();
            using var doc = PdfDocument.Open(source.Content);
            foreach (var page in doc.GetPages())
            {
                ct.ThrowIfCancellationRequested();
                sb.AppendLine(page.Text);
            }
            text = sb.ToString();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "InvoiceImport PDF açılamadı");
            return InvoiceExtractionProviderResult.Fail("PDF_UNREADABLE", "PDF dosyası okunamadı.");
        }

        // Trimmed text shorter than 20 characters counts as no text, so a page holding only a
        // 12-character footer is rejected before any model call.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < 20)
        {
            // Scanned/low-text PDF — telling the operator is the fallback; no render pipeline.
            return InvoiceExtractionProviderResult.Fail("PDF_NO_TEXT",
                "Bu PDF'te metin bulunamadı (taranmış/görüntü olabilir). Fotoğraf yükleyerek deneyin.");
        }
        if (!_llm.Enabled)
        {
            return InvoiceExtractionProviderResult.Fail("PDF_LLM_UNAVAILABLE",
                "PDF çözümleme modeli şu anda kullanılamıyor.");
        }
        // A null reply from the wrapper is passed on as an empty string, which TryParse maps to
        // null and so to PDF_NO_LINES.
        var json = await _llm.StructureTextAsync(text, ct);
        var result = InvoiceLlmJsonParser.TryParse(json ?? "");
        if (result == null || result.Lines.Count == 0)
        {
            return InvoiceExtractionProviderResult.Fail("PDF_NO_LINES",
                "PDF'ten kalem çıkarılamadı. Lütfen elle girin veya XML (e-Fatura) yükleyin.");
        }
        return InvoiceExtractionProviderResult.Ok(result);
    }
}
