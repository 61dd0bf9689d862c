/*
 * Calls three per-installation endpoints of the provisioning API: heartbeat, tunnel token rotation
 * and revocation. Each call first reads the installation metadata and the raw API key from the
 * store. If either is missing, it returns false or null without sending a request. The URL joins
 * the stored base URL, with its trailing slashes removed, to the installation id, and the key goes
 * out as a Bearer token. Only the heartbeat catches network failures and timeouts; rotation and
 * revocation let those exceptions reach the caller and turn non-success status codes into null or
 * false.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Drabeno.Patron.Shared;
using Microsoft.Extensions.Logging;

namespace Drabeno.PatronAgent;

/// <summary>
/// Patron.Agent'in merkezi Provisioning API'si istemcisi. <see cref="HttpClient"/>
/// test edilebilirlik (HttpMessageHandler mock'lanır) için constructor'dan enjekte edilir;
/// base URL kurulum metadata'sından okunur.
/// </summary>
public sealed class ProvisioningApiClient
{
    /// <summary>
    /// Every request carries an absolute URL, so no BaseAddress on this client is needed.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IPatronInstallationMetadataStore _metadataStore;
    private readonly ILogger<ProvisioningApiClient> _log;

    public ProvisioningApiClient(
        HttpClient http,
        IPatronInstallationMetadataStore metadataStore,
        ILogger<ProvisioningApiClient> log)
    {
        _http = http;
        _metadataStore = metadataStore;
        _log = log;
    }

    /// <summary>Sürüm ve durum bilgilerini heartbeat olarak yollar. Erişilemezse <c>false</c> döner.</summary>
#pragma warning disable CA1031 // Ağ hatası/provisioning API erişilemezliği düşülerek yutulur (havuz doktrini).
    public async Task<bool> SendHeartbeatAsync(
        string? gatewayVersion, string? agentVersion, string? cloudflaredVersion,
        string? gatewayStatus, string? agentStatus, string? tunnelStatus, string? lastError,
        CancellationToken ct)
    {
        // Both values are read again on every call, so a newly stored key or base URL is used
        // without building a new client.
        var metadata = await _metadataStore.TryReadAsync(ct);
        var apiKey = await _metadataStore.TryReadRawApiKeyAsync(ct);
        if (metadata is null || apiKey is null)
        {
            // Missing provisioning returns the same false as an unreachable server.
            return false; // henüz provision edilmemiş -- heartbeat atlanır
        }
        try
        {
            // A base of "x/" becomes "x", which gives "x/api/v1/..." with a single slash.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{metadata.ProvisioningApiBaseUrl.TrimEnd('/')}/api/v1/patron/installations/{metadata.InstallationId}/heartbeat");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            // Serialized with web defaults; null arguments are still sent as explicit JSON nulls.
            request.Content = JsonContent.Create(new
            {
                gatewayVersion,
                agentVersion,
                cloudflaredVersion,
                gatewayStatus,
                agentStatus,
                tunnelStatus,
                lastError
            });
            using var response = await _http.SendAsync(request, ct);
            // A non-success status such as 401 yields false and, unlike the exceptions below, is
            // not logged.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException e)
        {
            _log.LogWarning(e, "Provisioning API'ye heartbeat gönderilemedi (merkezi erişim yok — yerel işlemler ETKİLENMEZ).");
            return false;
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) // timeout
        {
            // The filter admits only cancellations not asked for by the caller, in practice the
            // HttpClient timeout; caller cancellation still propagates.
            _log.LogWarning(e, "Provisioning API heartbeat isteği zaman aşımına uğradı.");
            return false;
        }
    }
#pragma warning restore CA1031

    /// <summary>
    /// Tunnel rotasyonu çağrısı -- yanıt gövdesinden YENİ tunnel token string'i döner.
    /// </summary>
    public async Task<string?> RotateTunnelTokenAsync(CancellationToken ct)
    {
        var metadata = await _metadataStore.TryReadAsync(ct);
        var apiKey = await _metadataStore.TryReadRawApiKeyAsync(ct);
        if (metadata is null || apiKey is null)
        {
            // The caller cannot tell this null apart from a rejected rotation.
            return null;
        }
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{metadata.ProvisioningApiBaseUrl.TrimEnd('/')}/api/v1/patron/installations/{metadata.InstallationId}/rotate-token");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // There is no catch here, so network errors and timeouts propagate, unlike in the
        // heartbeat.
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        // Property matching is case-insensitive under web defaults; a JSON null body or a missing
        // tunnelToken both end as null.
        var body = await response.Content.ReadFromJsonAsync<RotateTokenResponse>(ct);
        return body?.TunnelToken;
    }

    private sealed record RotateTokenResponse(string TunnelToken);

    public async Task<bool> RevokeAsync(CancellationToken ct)
    {
        var metadata = await _metadataStore.TryReadAsync(ct);
        var apiKey = await _metadataStore.TryReadRawApiKeyAsync(ct);
        if (metadata is null || apiKey is null)
        {
            return false;
        }
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{metadata.ProvisioningApiBaseUrl.TrimEnd('/')}/api/v1/patron/installations/{metadata.InstallationId}/revoke");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var response = await _http.SendAsync(request, ct);
        // True only for a 2xx response; this method does not clear the local metadata or the key.
        return response.IsSuccessStatusCode;
    }
}
