/*
 * Sends invoice content to an Ollama server's /api/chat endpoint and returns the model's reply
 * text, or null on any failure other than caller cancellation. StructureTextAsync sends extracted
 * text and StructureImageAsync sends a base64 image. Both use the same system prompt describing
 * the JSON schema, with the text and vision model names from the options respectively. Both go
 * through ChatAsync, which posts a non-streaming, JSON-format request and pulls message.content
 * out of the response. Callers then hand that string to InvoiceLlmJsonParser.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Invoice-specialised wrapper over Ollama <c>/api/chat</c>. Non-throwing by contract
/// (mirrors <c>OllamaChatService</c>): any HTTP/connection/parse failure resolves to <c>null</c> so the
/// provider layer degrades to a clean, Turkish "follow-up", never a 500.
/// </summary>
public sealed class OllamaInvoiceExtractionLlm : IInvoiceExtractionLlm
{
    public const string HttpClientName = "InvoiceImportOllama";

    /// <summary>
    /// Web defaults give camelCase property names, which leaves the request's already lowercase
    /// fields, such as num_ctx, unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The field names in this schema are the ones InvoiceLlmJsonParser reads; renaming one here
    /// without changing the parser makes that value come back as null or 0.
    /// </summary>
    private const string SystemPrompt =
        "Sen bir fatura ayrıştırıcısısın. Sana bir tedarikçi faturasının ham metni verilir. " +
        "SADECE geçerli JSON döndür, açıklama yazma. Şema: " +
        "{\"supplierName\":string|null,\"supplierTaxId\":string|null,\"invoiceNumber\":string|null,\"invoiceDate\":string|null," +
        "\"lines\":[{\"name\":string,\"quantity\":number,\"unit\":string|null,\"unitPrice\":number,\"lineTotal\":number,\"kdvRate\":number}]}. " +
        "unitPrice ve lineTotal KDV HARİÇ tutarlardır (Türk Lirası, ondalık nokta). quantity ondalık olabilir. " +
        "kdvRate yüzdedir (ör. 20). Sayı UYDURMA; metinde yoksa 0 yaz. Ürün adını fatura satırından AYNEN al.";

    private readonly IHttpClientFactory _httpFactory;
    private readonly InvoiceImportOptions _options;
    private readonly ILogger<OllamaInvoiceExtractionLlm> _log;

    public OllamaInvoiceExtractionLlm(IHttpClientFactory httpFactory, InvoiceImportOptions options,
        ILogger<OllamaInvoiceExtractionLlm> log)
    {
        _httpFactory = httpFactory;
        _options = options;
        _log = log;
    }

    /// <summary>
    /// True when either the PDF tier or the photo tier is switched on; each provider also checks
    /// its own option.
    /// </summary>
    public bool Enabled => _options.PdfLlmEnabled || _options.PhotoVisionEnabled;

    public Task<string?> StructureTextAsync(string rawText, CancellationToken ct) =>
        ChatAsync(_options.Model, new object[]
        {
            new { role = "system", content = SystemPrompt },
            new { role = "user", content = rawText },
        }, ct);

    public Task<string?> StructureImageAsync(byte[] imageBytes, CancellationToken ct) =>
        ChatAsync(_options.VisionModel, new object[]
        {
            new { role = "system", content = SystemPrompt },
            new
            {
                role = "user",
                content = "Bu fatura görüntüsündeki kalemleri şemaya göre çıkar.",
                images = new[] { Convert.ToBase64String(imageBytes) },
            },
        }, ct);

    // messages is a FRESH one-shot list per call — never an accumulating conversation.
    private async Task<string?> ChatAsync(string model, object[] messages, CancellationToken ct)
    {
        try
        {
            var http = _httpFactory.CreateClient(HttpClientName);
            // The timeout applies to this call. When it expires, the resulting cancellation is not
            // tied to ct, so the general catch below logs it and returns null.
            http.Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
            var endpoint = _options.BaseUrl.TrimEnd('/') + "/api/chat";
            var body = new
            {
                model,
                stream = false,
                format = "json", // grammar-constraint the JSON
                options = new { temperature = _options.Temperature, num_ctx = _options.NumCtx },
                messages,
            };
            using var resp = await http.PostAsJsonAsync(endpoint, body, Json, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("InvoiceImport Ollama HTTP {Status} for model {Model}",
                    (int)resp.StatusCode, model);
                return null;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // Only message.content is read, and a response without it yields null. A non-string
            // content makes GetString throw, which the general catch also turns into null.
            return doc.RootElement.TryGetProperty("message", out var msg)
                && msg.TryGetProperty("content", out var c)
                    ? c.GetString()
                    : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // preserve caller cancellation
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "InvoiceImport Ollama unavailable ({BaseUrl})", _options.BaseUrl);
            return null;
        }
    }
}
