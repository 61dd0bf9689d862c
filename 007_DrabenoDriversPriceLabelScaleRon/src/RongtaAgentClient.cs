using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>Terazi senkronizasyon yardımcı uygulamasına (RongtaSyncAgent) giden localhost HTTP istemcisi.</summary>
public sealed class RongtaAgentClient
{
    public const string DefaultBaseUrl = "http://127.0.0.1:5177";
    public const string TokenHeader = "X-Agent-Token";
    public const int ProtocolVersion = 1;

    private readonly HttpClient _http;
    private readonly string _token;

    public RongtaAgentClient(HttpClient http, string token)
    {
        _http = http;
        _token = token;
    }

    /// <summary>Ortak istek oluşturucu — token yoksa (boş) başlık eklenmez.</summary>
    private HttpRequestMessage Build(HttpMethod method, string baseUrl, string path)
    {
        var req = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        // Sending an empty header would still be a header; skipping it lets an agent with no token
        // configured accept the request.
        if (!string.IsNullOrEmpty(_token))
            req.Headers.Add(TokenHeader, _token);
        return req;
    }

    /// <summary>Yalnız <c>/health</c> ucu; başarısız yanıtta null döner.</summary>
    public async Task<AgentHealthResponse?> GetHealthAsync(string baseUrl, CancellationToken ct)
    {
        using var req = Build(HttpMethod.Get, baseUrl, "/health");
        using var res = await _http.SendAsync(req, ct);
        // Any non-2xx status is reported as null rather than thrown, so callers treat it like an
        // unreachable agent; transport failures still throw.
        if (!res.IsSuccessStatusCode) return null;
        return await res.Content.ReadFromJsonAsync<AgentHealthResponse>(ct);
    }

    /// <summary>
    /// Ajan sürüm bilgisi (driver TestConnection: IsRunning + Protocol/Sürüm).
    /// Başarısız yanıtta (ör. <c>/info</c> 404) null döner, driver AgentDown sayar.
    /// </summary>
    public async Task<AgentInfoResponse?> GetInfoAsync(string baseUrl, CancellationToken ct)
    {
        using var req = Build(HttpMethod.Get, baseUrl, "/info");
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return null;
        return await res.Content.ReadFromJsonAsync<AgentInfoResponse>(ct);
    }

    /// <summary>
    /// Senkronizasyon uçları (<c>/sync/incremental</c>, <c>/sync/full</c>).
    /// Ajan ulaşılamıyorsa exception fırlatır (HttpRequestException) — <see cref="RongtaRls1000Provider"/>
    /// bunu AgentDown hatasına eşler.
    /// </summary>
    public async Task<AgentSyncResponse?> SyncAsync(string baseUrl, string path, AgentSyncRequest request, CancellationToken ct)
    {
        using var req = Build(HttpMethod.Post, baseUrl, path);
        req.Content = JsonContent.Create(request);
        // The status code is not checked here: an error status with a JSON body is still parsed,
        // so the agent's Success/ErrorCode fields reach the caller for mapping.
        using var res = await _http.SendAsync(req, ct);
        try
        {
            return await res.Content.ReadFromJsonAsync<AgentSyncResponse>(ct);
        }
        catch (JsonException)
        {
            // Only malformed JSON is swallowed; connection failures and cancellation propagate to
            // the provider.
            return null; // geçersiz JSON → protokol hatası
        }
    }

    /// <summary>Bilkur yapılandırması (<c>/bilkur/configure</c>); geçersiz JSON yanıtında null döner.</summary>
    public async Task<AgentConfigureResponse?> ConfigureAsync(string baseUrl, AgentConfigureRequest request, CancellationToken ct)
    {
        using var req = Build(HttpMethod.Post, baseUrl, "/bilkur/configure");
        req.Content = JsonContent.Create(request);
        using var res = await _http.SendAsync(req, ct);
        try
        {
            // Like SyncAsync, the status code is ignored so an error body carrying ErrorCode is
            // still returned.
            return await res.Content.ReadFromJsonAsync<AgentConfigureResponse>(ct);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
