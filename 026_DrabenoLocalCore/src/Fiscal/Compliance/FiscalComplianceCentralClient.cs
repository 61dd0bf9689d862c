/*
 * Sends device-authenticated requests to three compliance endpoints on a central server and wraps
 * each outcome in a CentralCall that carries an outcome, an HTTP status and an error code. The
 * public methods only build the path, query or JSON body, and SendAsync does the rest. SendAsync
 * checks the base URL, then loads the device credential, then sends the request and maps the
 * response. The base URL comes from the licensing configuration and must be absolute and HTTPS,
 * except in the Development environment. Callers can check IsConfigured before calling.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.Fiscal.Compliance;

public sealed class FiscalComplianceCentralClient
{
    public const string HttpClientName = "DrabenoFiscalCompliance";
    public const string RecordsPath = "/api/v1/device/fiscal-compliance/records";
    public const string PolicyPath = "/api/v1/device/fiscal-compliance/policy";
    public const string ExemptionsPath = "/api/v1/device/fiscal-compliance/exemptions";

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, for both request
    /// bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _http;
    private readonly IDeviceCredentialStore _credentials;
    private readonly IHostEnvironment _environment;
    private readonly string _baseUrl;

    public FiscalComplianceCentralClient(
        IHttpClientFactory http,
        IDeviceCredentialStore credentials,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        _http = http;
        _credentials = credentials;
        _environment = environment;
        // The base URL is read once at construction from the license provider's settings, so these
        // endpoints share that server, and later configuration changes are not seen.
        _baseUrl = HttpLicenseProviderOptions.FromConfiguration(configuration).BaseUrl;
    }

    /// <summary>
    /// This applies the same URL checks as SendAsync but does not check whether the device is
    /// registered.
    /// </summary>
    public bool IsConfigured => TryGetBaseUri(out _);

    public Task<CentralCall<ComplianceRecordsResponseIn>> PostRecordsAsync(ComplianceRecordsRequestOut request, CancellationToken ct) =>
        SendAsync<ComplianceRecordsResponseIn>(HttpMethod.Post, RecordsPath, JsonContent.Create(request, options: JsonOptions), ct);

    public Task<CentralCall<CompliancePolicyResponseIn>> GetPolicyAsync(string country, int have, CancellationToken ct) =>
        SendAsync<CompliancePolicyResponseIn>(
            HttpMethod.Get,
            $"{PolicyPath}?country={Uri.EscapeDataString(country)}&have={have.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            null,
            ct);

    public Task<CentralCall<ComplianceExemptionsResponseIn>> GetExemptionsAsync(CancellationToken ct) =>
        SendAsync<ComplianceExemptionsResponseIn>(HttpMethod.Get, ExemptionsPath, null, ct);

    private async Task<CentralCall<T>> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        // Configuration is checked before the credential store is read; a status of 0 means no
        // HTTP exchange took place.
        if (!TryGetBaseUri(out var baseUri))
            return new CentralCall<T>(CentralCallOutcome.NotConfigured, 0, default, "LICENSE_SERVER_NOT_CONFIGURED");

        var credential = await _credentials.LoadAsync(ct).ConfigureAwait(false);
        if (credential is null)
            return new CentralCall<T>(CentralCallOutcome.NotRegistered, 0, default, "DEVICE_NOT_REGISTERED");

        HttpResponseMessage response;
        try
        {
            var client = _http.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(method, new Uri(baseUri!.ToString().TrimEnd('/') + path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Device", credential.DeviceToken);
            request.Content = content;
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException) && !ct.IsCancellationRequested)
        {
            return new CentralCall<T>(CentralCallOutcome.Unreachable, 0, default, "CENTRAL_UNREACHABLE");
        }

        // Disposes the response on every return path below.
        using (response)
        {
            var status = (int)response.StatusCode;
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                return new CentralCall<T>(CentralCallOutcome.NotModified, status, default);

            // Only 200 is parsed as success. Other 2xx codes such as 204 fall through to the
            // failure path and yield "HTTP_204".
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                try
                {
                    var body = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
                    // A body of literal JSON null deserializes to null and is reported as
                    // RESPONSE_INVALID.
                    return body is null
                        ? new CentralCall<T>(CentralCallOutcome.Failed, status, default, "RESPONSE_INVALID")
                        : new CentralCall<T>(CentralCallOutcome.Ok, status, body);
                }
                catch (Exception ex) when (ex is JsonException or NotSupportedException)
                {
                    return new CentralCall<T>(CentralCallOutcome.Failed, status, default, "RESPONSE_INVALID");
                }
            }

            JsonElement? error = null;
            string? code = null;
            try
            {
                var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Empty bodies and bodies of 64 KiB or more are not parsed, so the code falls back
                // to HTTP_{status}.
                if (raw.Length is > 0 and < 65_536)
                {
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // Clone is needed because doc is disposed when this block ends, and the
                        // original element would then point at released memory.
                        error = doc.RootElement.Clone();
                        // A throwaway CentralCall is built only so its ErrorString helper can read
                        // the "code" member of the error object.
                        code = new CentralCall<T>(CentralCallOutcome.Failed, status, default, null, error).ErrorString("code");
                    }
                }
            }
            catch (JsonException)
            {
                // Non-JSON error body — code stays null.
            }

            // For example, a 500 with an HTML body gives "HTTP_500" and a null error element.
            return new CentralCall<T>(CentralCallOutcome.Failed, status, default, code ?? $"HTTP_{status}", error);
        }
    }

    private bool TryGetBaseUri(out Uri? baseUri)
    {
        baseUri = null;
        if (string.IsNullOrWhiteSpace(_baseUrl) || !Uri.TryCreate(_baseUrl, UriKind.Absolute, out var uri))
            return false;

        // Plain HTTP is accepted only when the host environment is Development.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !_environment.IsDevelopment())
            return false;

        baseUri = uri;
        return true;
    }
}
