using System.Security.Cryptography;
using System.Text.Json;
using Drabeno.Patron.Shared;

namespace Drabeno.PatronGateway;

/// <summary>
/// Cloud'dan LocalCore iç API'lerine yapılan imzalı HTTP istemcisi.
/// LocalCore'un her HTTP yanıtı <c>Reachable</c> olarak döner; <c>Reachable=false</c> yalnız
/// servis sırrı yokken ya da transport kopukluğunda (erişilemez / zaman aşımı) döner.
/// </summary>
public sealed class LocalCoreClient
{
    private readonly HttpClient _http;
    private readonly IPatronSharedSecretStore _secretStore;
    private readonly ILogger<LocalCoreClient> _log;

    public LocalCoreClient(HttpClient http, IPatronSharedSecretStore secretStore,
                           ILogger<LocalCoreClient> log)
    {
        _http = http;
        _secretStore = secretStore;
        _log = log;
    }

    /// <summary>İmzalı çağrı. Body varsa JSON gönderilir; gövde imzaya dahil edilmez.</summary>
    public async Task<LocalCoreResult> SendAsync(
        HttpMethod method, string path, string? patronUserId = null, object? body = null, CancellationToken ct = default)
    {
        // The secret is read on every call, so a secret stored or rotated while running is used
        // without restarting.
        var secret = await _secretStore.TryReadServiceSecretAsync(ct);
        if (secret is null)
        {
            // Servis sırrı yok → erişilemez sayılır.
            return new LocalCoreResult(Reachable: false, StatusCode: 503, Body: null);
        }

        // Unix saniye zaman damgası, 12 baytlık rastgele hex nonce.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // A fresh nonce per request keeps two calls in the same second from producing the same
        // signature.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        // The signature covers only method, path, timestamp and nonce; the body and the user-id
        // header can change without invalidating it.
        var sig = PatronHmac.Sign(secret, method.Method, path, ts, nonce);

        // The path is passed as a relative URI, so the HttpClient must have a BaseAddress set.
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Patron-Timestamp", ts);
        request.Headers.Add("X-Patron-Nonce", nonce);
        request.Headers.Add("X-Patron-Signature", sig);
        if (patronUserId is not null)
            request.Headers.Add("X-Patron-User-Id", patronUserId);
        if (body is not null)
            request.Content = JsonContent.Create(body);

        return await ExecuteAsync(request, path, ct);
    }

    /// <summary>
    /// İmzalı multipart çağrı (fatura yükleme). Dosya tek "file" parçası olarak gönderilir.
    /// Gövde HMAC'e GİRMEZ.
    /// </summary>
    public async Task<LocalCoreResult> SendMultipartAsync(
        HttpMethod method, string path, string? patronUserId,
        Stream fileStream, string fileName, string? contentType, CancellationToken ct)
    {
        var secret = await _secretStore.TryReadServiceSecretAsync(ct);
        if (secret is null)
            return new LocalCoreResult(Reachable: false, StatusCode: 503, Body: null);

        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        var sig = PatronHmac.Sign(secret, method.Method, path, ts, nonce);

        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-Patron-Timestamp", ts);
        request.Headers.Add("X-Patron-Nonce", nonce);
        request.Headers.Add("X-Patron-Signature", sig);
        if (patronUserId is not null)
            request.Headers.Add("X-Patron-User-Id", patronUserId);

        // The caller owns fileStream; disposing the request disposes this content, which may also
        // close that stream.
        var form = new MultipartFormDataContent();
        var file = new StreamContent(fileStream);
        if (!string.IsNullOrWhiteSpace(contentType))
            file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                SafeMediaType(contentType));
        // An empty or whitespace file name becomes "invoice" so the part always carries a file
        // name.
        form.Add(file, "file", string.IsNullOrWhiteSpace(fileName) ? "invoice" : fileName);
        request.Content = form;

        return await ExecuteAsync(request, path, ct);
    }

    // Parametreleri atar; "/" içermeyen tür application/octet-stream olur.
    private static string SafeMediaType(string contentType)
    {
        // For example "image/png; charset=x" becomes "image/png"; "png" becomes
        // application/octet-stream, so the header constructor is never handed an invalid type.
        var idx = contentType.IndexOf(';');
        var head = (idx >= 0 ? contentType[..idx] : contentType).Trim();
        return head.Contains('/') ? head : "application/octet-stream";
    }

    private async Task<LocalCoreResult> ExecuteAsync(HttpRequestMessage request, string path,
                                                     CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(request, ct);

            // Body opsiyonel: boş cevapta ya da JSON olmayan gövdede Body null kalır.
            JsonDocument? doc = null;
            var stream = await response.Content.ReadAsStreamAsync(ct);
            // Stream.Length can throw on non-seekable streams; the Content-Length check is the
            // fallback signal that a body exists.
            if (stream.Length > 0 || response.Content.Headers.ContentLength is > 0)
            {
                try
                {
                    doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
                }
                catch (JsonException)
                {
                    // A non-JSON body still counts as Reachable with the real status code; callers
                    // must handle a null Body.
                    doc = null;
                }
            }

            // Error statuses from LocalCore such as 401 or 500 also return Reachable=true, so
            // callers must check StatusCode as well.
            return new LocalCoreResult(Reachable: true, StatusCode: (int)response.StatusCode, Body: doc);
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "LocalCore'a erişilemedi. path={Path}", path);
            return new LocalCoreResult(Reachable: false, StatusCode: 503, Body: null);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation not requested by the caller is treated as an HttpClient timeout; a
            // caller-requested cancel propagates as an exception.
            _log.LogWarning(ex, "LocalCore isteği zaman aşımına uğradı. path={Path}", path);
            return new LocalCoreResult(Reachable: false, StatusCode: 503, Body: null);
        }
    }

    /// <param name="Reachable">
    /// <c>false</c> SADECE servis sırrı yokken ya da transport kopukluğunda; LocalCore'un
    /// döndürdüğü TÜM HTTP yanıtları <c>true</c>'dur.
    /// </param>
    /// <param name="StatusCode">
    /// LocalCore'un HTTP durumu; <c>Reachable=false</c> ise 503.
    /// </param>
    public sealed record LocalCoreResult(bool Reachable, int StatusCode, JsonDocument? Body);
}
