/*
 * Sends one non-streaming chat request to an Ollama server and returns the model's JSON text, or
 * null. Model, endpoint, timeout and sampling settings are read from the shared options on every
 * call. A disabled provider, a non-success status, an unreadable reply or any transport error all
 * return null. Only a cancellation requested by the caller is rethrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// Calls a local Ollama chat model expecting a structured-JSON completion.
/// Returns null on transport failure so the caller can fall back to the
/// deterministic path.
/// </summary>
public sealed class OllamaStockAiProvider : IStockAiChatProvider
{
    public const string HttpClientName = "StockAiOllama";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly StockAiOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<OllamaStockAiProvider> _log;

    public OllamaStockAiProvider(
        IHttpClientFactory httpFactory,
        StockAiOptions options,
        Microsoft.Extensions.Logging.ILogger<OllamaStockAiProvider> log)
    {
        _httpFactory = httpFactory;
        _options = options;
        _log = log;
    }

    public bool Enabled => _options.Enabled;

    /// <summary>
    ///   Sends the chat prompt to Ollama and requests `format:"json"` so the
    ///   model emits a single JSON object (no markdown fencing).
    /// </summary>
    public async Task<string?> CompleteJsonAsync(
        string systemPrompt, string userText, CancellationToken ct)
    {
        if (!_options.Enabled) return null;

        try
        {
            var http = _httpFactory.CreateClient(HttpClientName);
            http.Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);

            // TrimEnd avoids a double slash, so a base URL ending in '/' still gives a single
            // slash before api/chat.
            var endpoint = _options.BaseUrl.TrimEnd('/') + "/api/chat";
            var body = new
            {
                model = _options.Model,
                stream = false,
                format = "json",
                options = new { temperature = _options.Temperature, num_ctx = _options.NumCtx },
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userText }
                }
            };

            // With stream=false the server answers with one complete JSON object instead of a
            // series of chunks, and the single parse below depends on that.
            using var resp = await http.PostAsJsonAsync(endpoint, body, Json, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("StockAi Ollama HTTP {Status} for model {Model}",
                                (int)resp.StatusCode, _options.Model);
                return null;
            }

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // The model's output is the string at message.content. If that field is missing, the
            // result is null; a body that is not JSON throws into the catch below.
            return doc.RootElement.TryGetProperty("message", out var msg) &&
                   msg.TryGetProperty("content", out var cont)
                       ? cont.GetString()
                       : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // An HttpClient timeout also raises a cancellation exception, but ct is not set then,
            // so it falls through to the warning and returns null.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "StockAi Ollama unavailable ({BaseUrl})", _options.BaseUrl);
            return null;
        }
    }
}
