/*
 * Sends one sync batch to the server as a gzip-compressed JSON POST and turns the outcome into a
 * push result. PushAsync reads the base URL and device secret from the runtime on every call. It
 * stamps the batch with the configured protocol version and a local core version, then serializes,
 * compresses, adds headers and sends it. Non-2xx responses go through ClassifyStatus and
 * ReadErrorFields, and thrown exceptions, except caller cancellation, go through
 * ClassifyException. Every helper is static and the instance fields are only the injected
 * dependencies, so pushes share no mutable state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Sunucunun POST /api/v1/sync/push uç noktası istemcisi. Adresi her push'ta aktif çalışma
/// zamanından (ICloudSyncRuntime) okur; yapılan değişiklik bir sonraki batch'ten itibaren geçerli olur.
///
/// Başarı kriteri: HTTP 2xx + "accepted" listesi. Başarılı dönüp accepted alanı olmayan/boş
/// gövde de boş listelerle başarılı sayılır.
///
/// Hata sınıflandırması:
///   transient     : ağ/zaman aşımı, HTTP 5xx, 429, 408, 425 → backoff + yeniden dene
///   clockSkew     : HTTP 401 + STALE_REQUEST
///   authOrConfig  : 401/403 (STALE_REQUEST hariç), 400 TENANT_MISMATCH → kendiliğinden iyileşmez
///   payloadTooLarge : HTTP 413
/// </summary>
public sealed class HttpCloudSyncClient : ICloudSyncClient
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient, so any handler or defaults registered under
    /// this name apply to every push.
    /// </summary>
    public const string HttpClientName = "CloudSync";

    /// <summary>
    /// Sunucunun HTTP 400 hata gövdesinde döndürdüğü tenant uyuşmazlığı kodu; kalıcı
    /// yapılandırma hatası olarak sınıflanır.
    /// </summary>
    public const string TenantMismatchCode = "TENANT_MISMATCH";

    /// <summary>
    /// Web defaults use camelCase names when writing and case-insensitive matching when reading,
    /// and they apply to both the outgoing body and the ack.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Resolved once when the type initializes and reused for every batch that carries no version
    /// of its own.
    /// </summary>
    private static readonly string LocalCoreVersion = ResolveVersion();

    private readonly IHttpClientFactory _httpFactory;
    private readonly CloudSyncOptions _options;
    private readonly ICloudSyncRuntime _runtime;
    private readonly ILogger<HttpCloudSyncClient> _log;

    public HttpCloudSyncClient(IHttpClientFactory httpFactory, CloudSyncOptions options, ICloudSyncRuntime runtime, ILogger<HttpCloudSyncClient> log)
    {
        _httpFactory = httpFactory;
        _options = options;
        _runtime = runtime;
        _log = log;
    }

    public async Task<CloudSyncPushResult> PushAsync(CloudSyncBatch batch, CancellationToken ct)
    {
        CloudSyncEffective effective;
        HttpClient http;
        string url;
        try
        {
            effective = _runtime.Current();
            http = _httpFactory.CreateClient(HttpClientName);
            // A timeout here surfaces as TaskCanceledException while ct is not cancelled. It
            // therefore reaches the general catch and is classified Transient.
            http.Timeout = TimeSpan.FromSeconds(_options.HttpTimeoutSeconds);
            url = effective.BaseUrl.TrimEnd('/') + "/api/v1/sync/push";

            using var request = new HttpRequestMessage(HttpMethod.Post, url);

            // The with-expression builds a copy, so the caller's batch keeps its own values; a
            // LocalCoreVersion the caller set is preserved.
            var wire = batch with
            {
                ProtocolVersion = _options.ProtocolVersion,
                LocalCoreVersion = batch.LocalCoreVersion ?? LocalCoreVersion,
            };
            var body = SerializeBody(wire);
            var gzipped = Gzip(body);

            var content = new ByteArrayContent(gzipped);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            // Content-Encoding tells the server to decompress before reading the body as JSON.
            content.Headers.ContentEncoding.Add("gzip");
            request.Content = content;

            // Kurulum/fingerprint + protokol + bekleyen sayısı + sürüm başlıkları.
            request.Headers.TryAddWithoutValidation("X-Drabeno-Installation", wire.InstallationId);
            request.Headers.TryAddWithoutValidation("X-Drabeno-Fingerprint", wire.DeviceFingerprint);
            request.Headers.TryAddWithoutValidation("X-Drabeno-Sync-Protocol", wire.ProtocolVersion.ToString());
            request.Headers.TryAddWithoutValidation("X-Drabeno-Pending-Count", wire.PendingCount.ToString());
            request.Headers.TryAddWithoutValidation("X-Drabeno-LocalCore-Version", wire.LocalCoreVersion ?? "unknown");

            // Blank or missing secrets send no Authorization header at all.
            if (!string.IsNullOrWhiteSpace(effective.DeviceSecret))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", effective.DeviceSecret);

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The detail is truncated to 500 characters before classification. A longer JSON
                // error body is cut, fails to parse, and yields null code and tenant fields.
                var detail = await SafeReadAsync(response, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                var kind = ClassifyStatus(status, detail);
                var (errorCode, registeredTenantId) = ReadErrorFields(detail);
                return CloudSyncPushResult.Fail($"HTTP {status} {response.StatusCode}: {detail}", kind, status)
                    with { ErrorCode = errorCode, RegisteredTenantId = registeredTenantId };
            }

            // A null ack, from an empty or unparseable body, becomes a success with empty lists
            // and CommandsPending false.
            var ack = await ReadAckAsync(response.Content, ct).ConfigureAwait(false);
            return CloudSyncPushResult.Ok(
                ack?.AcceptedEventIds ?? Array.Empty<string>(),
                ack?.DuplicateEventIds ?? Array.Empty<string>(),
                ack?.RejectedEvents ?? Array.Empty<CloudSyncRejectedEvent>(),
                ack?.CommandsPending ?? false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates; every other exception becomes
            // a failure result.
            throw;
        }
        catch (Exception ex)
        {
            // The failure built here carries no status code, unlike the HTTP failure branch.
            _log.LogDebug(ex, "CloudSync push hatası (backoff'a geçilecek).");
            return CloudSyncPushResult.Fail(ex.Message, ClassifyException(ex));
        }
    }

    /// <summary>
    /// Order matters: STALE_REQUEST is checked before the generic 401 rule. For example, 401 with
    /// STALE_REQUEST in the body gives ClockSkew and a plain 401 gives AuthOrConfig. A 400 whose
    /// code is TENANT_MISMATCH gives AuthOrConfig, while any other 400, or a 404, gives Unknown.
    /// </summary>
    internal static CloudSyncFailureKind ClassifyStatus(int status, string? body)
    {
        if (status == 401 && body is not null && body.Contains("STALE_REQUEST", StringComparison.Ordinal))
            return CloudSyncFailureKind.ClockSkew;
        if (status == 400 && ReadErrorFields(body).ErrorCode == TenantMismatchCode)
            return CloudSyncFailureKind.AuthOrConfig; // kalıcı intake hatası
        return status switch
        {
            401 or 403 => CloudSyncFailureKind.AuthOrConfig,
            413 => CloudSyncFailureKind.PayloadTooLarge,
            408 or 425 or 429 => CloudSyncFailureKind.Transient,
            >= 500 => CloudSyncFailureKind.Transient,
            _ => CloudSyncFailureKind.Unknown,
        };
    }

    /// <summary>
    /// Unmatched exceptions are retried through their inner exception. A SocketException wrapped in
    /// another exception type still yields Transient, and only a chain with no match ends as
    /// Unknown.
    /// </summary>
    internal static CloudSyncFailureKind ClassifyException(Exception ex) => ex switch
    {
        HttpRequestException => CloudSyncFailureKind.Transient,
        TaskCanceledException or TimeoutException => CloudSyncFailureKind.Transient,
        System.IO.IOException or System.Net.Sockets.SocketException => CloudSyncFailureKind.Transient,
        _ when ex.InnerException is not null => ClassifyException(ex.InnerException),
        _ => CloudSyncFailureKind.Unknown,
    };

    /// <summary>Hata gövdesinden code ve registeredTenantId alanlarını okur.
    /// Gövde yoksa veya JSON nesnesi değilse boş döner.</summary>
    internal static (string? ErrorCode, string? RegisteredTenantId) ReadErrorFields(string? body)
    {
        // This quick check skips parsing for non-JSON bodies such as HTML or the unreadable-body
        // placeholder. Indexing is safe because a body that is not blank keeps at least one
        // character after TrimStart.
        if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{')
            return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
            return (JString(doc.RootElement, "code"), JString(doc.RootElement, "registeredTenantId"));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    internal static byte[] SerializeBody(CloudSyncBatch wire) => JsonSerializer.SerializeToUtf8Bytes(wire, Json);

    /// <summary>
    /// Counts the uncompressed UTF-8 JSON bytes of one event using the same options as
    /// SerializeBody.
    /// </summary>
    internal static int SerializedEventBytes(CloudSyncEvent e) =>
        JsonSerializer.SerializeToUtf8Bytes(e, Json).Length;

    private static byte[] Gzip(byte[] raw)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the gzip stream is disposed. Disposing it flushes
        // the gzip trailer, so calling ToArray inside the block would return incomplete data.
        using (var gz = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            gz.Write(raw, 0, raw.Length);
        }
        return output.ToArray();
    }

    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // For example, a 1200-character error body is cut to its first 500 characters.
            return text.Length > 500 ? text[..500] : text;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A read failure yields a placeholder instead of an exception, unless the caller
            // cancelled.
            return "<gövde okunamadı>";
        }
    }

    private static async Task<CloudSyncAck?> ReadAckAsync(HttpContent content, CancellationToken ct)
    {
        try
        {
            await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync<CloudSyncAck>(stream, Json, ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Malformed JSON in a 2xx response is swallowed here, so the push still counts as
            // successful.
            return null;
        }
    }

    /// <summary>Nesneden verilen string alanı okur; yoksa veya string değilse null döner.</summary>
    internal static string? JString(JsonElement o, string name)
        => o.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static string ResolveVersion()
    {
        try
        {
            var asm = typeof(HttpCloudSyncClient).Assembly;
            var info = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault();
            // The informational version is preferred, then the assembly version, then "unknown".
            return info?.InformationalVersion ?? asm.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}
