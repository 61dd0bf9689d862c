/*
 * Forwards a local HTTP request to a central license server and turns the outcome into an ASP.NET
 * Core result. SendAsync reads the server base URL from configuration, loads the stored device
 * credential, sends an authenticated request through a named HttpClient, and maps each failure to
 * a 503 or 502 JSON body carrying codes from the caller's profile. JSON replies from the server,
 * whether success or rejection, pass through unchanged via JsonProxyResult, which writes the
 * server's status code and raw JSON back to the local caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Per-endpoint settings: the logger category, a label placed in log messages, the error codes for
/// an unreachable server or a non-JSON reply, and an optional message that, when set, turns a 404
/// from the server into a 503.
/// </summary>
internal sealed record LicenseProxyProfile(
    string LoggerCategory,
    string LogLabel,
    string UnavailableCode,
    string BadResponseCode,
    string? NotFoundMessage = null);

internal static class LicenseServerProxy
{
    /// <summary>
    /// Web defaults give camelCase property names when request bodies are serialized.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<IResult> SendAsync(
        HttpContext ctx,
        LicenseProxyProfile profile,
        HttpMethod method,
        string path,
        object? body,
        CancellationToken ct,
        TimeSpan? minimumTimeout = null,
        IReadOnlyDictionary<string, string>? headers = null)
    {
        var sp = ctx.RequestServices;
        var config = sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
        var hostEnv = sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>();
        var options = HttpLicenseProviderOptions.FromConfiguration(config);
        var log = sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger(profile.LoggerCategory);

        if (string.IsNullOrWhiteSpace(options.BaseUrl)
            || !Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out var baseUri)
            || (!string.Equals(baseUri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
                && !hostEnv.IsDevelopment()))
        {
            return Results.Json(
                new { code = profile.UnavailableCode, message = "Merkezi lisans sunucusu yapılandırılmamış." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        var store = sp.GetRequiredService<IDeviceCredentialStore>();
        var credential = await store.LoadAsync(ct).ConfigureAwait(false);
        // Without a stored credential no Device authorization header can be built, so the call
        // stops before any network traffic.
        if (credential is null)
        {
            return Results.Json(
                new { code = profile.UnavailableCode, message = "Cihaz henüz merkezi sunucuya kayıtlı değil; internet bağlantısını kontrol edip lisansı yenileyin." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        try
        {
            var factory = sp.GetRequiredService<IHttpClientFactory>();
            var client = factory.CreateClient("DrabenoCentralLicenseServer");
            // The timeout is only ever raised, never lowered: asking for 30 s against a client
            // default of 100 s keeps 100 s.
            if (minimumTimeout is { } requiredTimeout && requiredTimeout > client.Timeout)
            {
                client.Timeout = requiredTimeout;
            }
            // Standard Uri combining applies: a path starting with "/" replaces the whole path of
            // the base URL, while a relative path resolves against the base's last segment.
            using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Device", credential.DeviceToken);
            // The server-assigned installation id is preferred, with the local id as the fallback.
            request.Headers.TryAddWithoutValidation(
                "X-Installation-Id",
                credential.ServerInstallationId ?? credential.InstallationId);
            foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }
            if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: Json);
            }

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // Only profiles that define NotFoundMessage map a 404 to 503; for others the server's
            // 404 body flows through like any other reply.
            if (response.StatusCode == HttpStatusCode.NotFound && profile.NotFoundMessage is not null)
            {
                log.LogWarning("{Label} ucu lisans sunucusunda yok (path={Path}).", profile.LogLabel, path);
                return Results.Json(
                    new { code = profile.UnavailableCode, message = profile.NotFoundMessage },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty body keeps the server's status code but sends no content.
            if (string.IsNullOrWhiteSpace(raw))
                return Results.StatusCode((int)response.StatusCode);

            JsonElement json;
            try
            {
                // Clone copies the root element so it stays usable after parsing, independent of
                // the JsonDocument.
                json = JsonDocument.Parse(raw).RootElement.Clone();
            }
            catch (JsonException)
            {
                log.LogWarning("{Label} sunucusu JSON dışı yanıt verdi (http_status={Status}, path={Path}).",
                    profile.LogLabel, (int)response.StatusCode, path);
                return Results.Json(
                    new { code = profile.BadResponseCode, message = "Lisans sunucusundan beklenmeyen yanıt." },
                    statusCode: StatusCodes.Status502BadGateway);
            }

            // Non-success replies are still relayed as-is; they are only logged here.
            if (!response.IsSuccessStatusCode)
            {
                log.LogInformation("{Label} isteği reddedildi (http_status={Status}, path={Path}).",
                    profile.LogLabel, (int)response.StatusCode, path);
            }

            return new JsonProxyResult((int)response.StatusCode, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException)
        {
            // Client timeouts surface as TaskCanceledException, so they land here, as does
            // cancellation through ct; all use the fixed code SERVER_UNAVAILABLE rather than the
            // profile's code.
            log.LogWarning(ex, "{Label} isteği lisans sunucusuna ulaşamadı (path={Path}).", profile.LogLabel, path);
            return Results.Json(
                new { code = "SERVER_UNAVAILABLE", message = "Merkezi lisans sunucusuna ulaşılamadı. İnternet bağlantınızı kontrol edin." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}

public sealed class JsonProxyResult : IResult
{
    public JsonProxyResult(int statusCode, JsonElement body)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }
    public JsonElement Body { get; }

    public Task ExecuteAsync(HttpContext httpContext)
    {
        httpContext.Response.StatusCode = StatusCode;
        httpContext.Response.ContentType = "application/json; charset=utf-8";
        // The JSON text is written verbatim, and the write is cancelled if the local client
        // disconnects.
        return httpContext.Response.WriteAsync(Body.GetRawText(), httpContext.RequestAborted);
    }
}
