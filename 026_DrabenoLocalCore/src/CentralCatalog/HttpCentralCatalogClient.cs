/*
 * Connects a tenant to a remote product catalog service over HTTP: it pulls change pages, looks up
 * barcodes one at a time or in batches, uploads images, submits observation and demand-signal
 * batches, and downloads images. Each call except image download first reads the tenant's row from
 * central_catalog_settings. That row is merged with configuration to decide whether the feature is
 * on and which bearer token to send. The base URL is then validated before any request is built.
 * Requests carry bearer, tenant and installation headers. Non-success statuses, network errors,
 * timeouts and bad JSON are logged and turned into null or an Unavailable result instead of being
 * thrown.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// <see cref="ICentralCatalogClient"/> kontratının HTTP uygulaması. Central Catalog servisine HTTP ile bağlanır.
///
/// <c>Enabled=false</c>, <c>BaseUrl</c> boş/geçersiz veya Catalog servisi ulaşılamaz/hatalı olduğunda
/// <see cref="CentralCatalogLookupResult.Unavailable"/> veya <c>null</c> döner — çekirdek barkod/import akışı bunlara bakmaz.
///
/// <b>Kiracı bazlı override</b>: <c>central_catalog_settings</c> tablosundaki satır; tabloda satır yoksa veya sütun null ise
/// <c>appsettings.json</c> değerlerine düşer.
///
/// <b>Barkod arama yanıtı</b>: <c>GET /api/catalog/products/lookup</c> yanıtı doğrudan <c>{ Found, Product, Barcode }</c>
/// nesnesidir; <see cref="LookupResponseBody"/> aynı şekle bire bir karşılık gelir.
///
/// <b>Cihaz token'ı</b>: <c>device_token_override</c> boş/null ise yapılandırmadaki cihaz token'ı kullanılır
/// (o da yoksa Authorization başlığı gönderilmez).
/// </summary>
public sealed class HttpCentralCatalogClient : ICentralCatalogClient
{
    /// <summary>
    /// Every request here gets its HttpClient from the factory under this name, so any handlers or
    /// timeouts registered for the name apply to all of them.
    /// </summary>
    public const string HttpClientName = "DrabenoCentralCatalog";

    /// <summary>Kurulum kimliği başlığı.</summary>
    public const string InstallationHeader = "X-Drabeno-Installation";

    /// <summary>Kiracı kimliği başlığı.</summary>
    public const string TenantHeader = "X-Drabeno-Tenant";

    /// <summary>
    /// Web defaults give case-insensitive property matching. The explicit JsonPropertyName
    /// attributes on the body records fix the wire names anyway.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDbConnectionFactory _dbFactory;
    private readonly CentralCatalogOptions _options;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment _environment;
    private readonly Microsoft.Extensions.Logging.ILogger<HttpCentralCatalogClient> _logger;
    private readonly IInstallationIdentityService? _installationIdentity;
    /// <summary>
    /// Stays null until an installation id that passes IsSafeHeaderToken has been resolved. After
    /// that it is reused for every later request on this instance.
    /// </summary>
    private string? _cachedInstallationId;

    public HttpCentralCatalogClient(
        IHttpClientFactory httpClientFactory,
        IDbConnectionFactory dbFactory,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<HttpCentralCatalogClient> logger,
        IInstallationIdentityService? installationIdentity = null)
    {
        _httpClientFactory = httpClientFactory;
        _dbFactory = dbFactory;
        _environment = environment;
        _logger = logger;
        _options = CentralCatalogOptions.FromConfiguration(configuration);
        // When no identity service is supplied, the installation header is never sent.
        _installationIdentity = installationIdentity;
    }

    /// <inheritdoc />
    public async Task<bool> IsEnabledAsync(string tenantId, CancellationToken ct)
    {
        // A non-null tenant value wins over the configured Enabled. Even when enabled, the result
        // is false if the base URL is missing, not absolute, or plain HTTP outside development.
        var tenantOverride = await LoadTenantOverrideAsync(tenantId, ct);
        var enabled = tenantOverride.EnabledOverride ?? _options.Enabled;
        return enabled && TryGetBaseUri(out _);
    }

    /// <inheritdoc />
    public async Task<CentralCatalogChangesPage?> FetchChangesAsync(long since, int limit, string tenantId, CancellationToken ct)
    {
        // Inputs are clamped before they reach the query string: since -7 becomes 0, limit 0
        // becomes 1, and limit 5000 becomes 1000.
        var path = $"/api/catalog/products/changes?since={Math.Max(0, since)}&limit={Math.Clamp(limit, 1, 1000)}";
        // Null here covers several cases alike: disabled, bad base URL, non-success status,
        // network failure, unparsable JSON, and a literal JSON null body.
        var body = await GetJsonAsync<ChangesResponseBody>(path, tenantId, "değişiklik listesi", ct);
        if (body is null) return null;

        // A missing items array gives an empty page. A missing status becomes "ACTIVE" and a
        // missing VAT rate becomes 0. A missing id is passed on as null despite the null-forgiving
        // operator.
        var changes = (body.Items ?? new List<ChangeItemBody>()).Select(i => new CentralCatalogChange(
            new CentralCatalogProduct(i.Id!, i.Barcode, i.Name, i.Brand, i.Category, NormalizeUnit(i.Unit), i.VatRate ?? 0m, i.ImageUrl),
            i.PackageQuantity,
            i.Status ?? "ACTIVE",
            i.Version,
            i.TenantCount)).ToList();
        // NextSince and HasMore are passed through as received; if the server omits them they
        // deserialize to 0 and false.
        return new CentralCatalogChangesPage(changes, body.NextSince, body.HasMore);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CentralCatalogProduct>?> LookupBatchAsync(IReadOnlyList<string> barcodes, string tenantId, CancellationToken ct)
    {
        // An empty request returns an empty list before any database read or HTTP call. The caller
        // gets an empty list rather than null even when the feature is disabled.
        if (barcodes.Count == 0) return Array.Empty<CentralCatalogProduct>();

        // The JSON body is a single object whose barcodes property holds the caller's list.
        var body = await PostAsync<LookupBatchResponseBody>("/api/catalog/products/lookup-batch", new { barcodes }, tenantId, "toplu arama", ct);
        if (body is null) return null;

        // VatRate is non-nullable in LookupProductBody. An absent field maps to 0, but an explicit
        // JSON null throws JsonException, which PostAsync turns into a null result for the whole
        // batch.
        return (body.Items ?? new List<LookupProductBody>()).Select(p => new CentralCatalogProduct(
            p.Id!, p.Barcode, p.Name, p.Brand, p.Category, NormalizeUnit(p.Unit), p.VatRate, p.ImageUrl)).ToList();
    }

    /// <inheritdoc />
    public async Task<string?> SubmitImageAsync(string barcode, string contentType, byte[] bytes, string tenantId, CancellationToken ct)
    {
        // The image travels inline as base64, which takes 4 characters per 3 bytes, so a 3000-byte
        // image becomes a 4000-character field.
        var body = await PostAsync<SubmitImageResponseBody>("/api/catalog/images",
            new { barcode, contentType, contentBase64 = Convert.ToBase64String(bytes) }, tenantId, "görsel yükleme", ct);
        if (body is null) return null;
        // Accepted with no status gives "PENDING". Rejected gives "REJECTED:" plus the reason, or
        // "REJECTED:UNKNOWN" when the reason is absent. Null means the call was not made or
        // failed.
        return body.Accepted ? (body.Status ?? "PENDING") : "REJECTED:" + (body.Reason ?? "UNKNOWN");
    }

    /// <inheritdoc />
    public async Task<CentralCatalogImage?> DownloadImageAsync(string imageUrl, CancellationToken ct)
    {
        // Unlike the other calls, this one reads no tenant override, ignores Enabled, and sends
        // imageUrl as given with no bearer token or device headers.
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var response = await client.GetAsync(imageUrl, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("CentralCatalog görsel indirilemedi (http_status={Status}).", (int)response.StatusCode);
                return null;
            }
            // Falls back to image/png when the response has no Content-Type.
            var mime = response.Content.Headers.ContentType?.MediaType ?? "image/png";
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            // With redirects followed by the handler, this is the URI the bytes were finally
            // served from. When it is null, the origin check below is skipped.
            var resp = response.RequestMessage?.RequestUri;
            if (resp is not null)
            {
                // The image is still refused when the configured base URL is unusable, because
                // there is nothing to compare against.
                if (!TryGetBaseUri(out var baseUri))
                {
                    _logger.LogError("CentralCatalog görsel doğrulaması: BaseUrl geçersiz, doğrulanamadı.");
                    return null;
                }
                // Only host (case-insensitive) and port are compared; scheme and path are not.
                // Uri.Port fills in the scheme's default, so the same host reached on another port
                // is rejected.
                if (!string.Equals(resp.Host, baseUri!.Host, StringComparison.OrdinalIgnoreCase) ||
                    resp.Port != baseUri.Port)
                {
                    _logger.LogError(
                        "CentralCatalog görsel bildirilen kökenden farklı bir sunucudan geldi (beklenen={Expected}, alınan={Received}).",
                        baseUri.Host, resp.Host);
                    return null;
                }
            }

            return new CentralCatalogImage(bytes, mime);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException)
        {
            // TaskCanceledException is caught here too, so a caller cancellation also ends in null
            // instead of propagating. Exception types outside this filter reach the caller.
            _logger.LogWarning(ex, "CentralCatalog görsel indirilemedi.");
            return null;
        }
    }

    /// <summary>
    /// Shared GET path: override and enablement check, URL build, headers, send, then deserialize
    /// into T.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string path, string tenantId, string what, CancellationToken ct) where T : class
    {
        // One database round trip happens per request, because the override is not cached.
        var tenantOverride = await LoadTenantOverrideAsync(tenantId, ct);
        var enabled = tenantOverride.EnabledOverride ?? _options.Enabled;
        if (!enabled || !TryGetBaseUri(out var baseUri)) return null;

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, CombineUrl(baseUri!, path));
            AddBearer(request, tenantOverride);
            await AddDeviceContextHeadersAsync(request, tenantId, ct).ConfigureAwait(false);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // Any non-success status, including 404, ends as null; callers cannot tell it apart
            // from a network failure.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("CentralCatalog {What} isteği reddedildi (http_status={Status}).", what, (int)response.StatusCode);
                return null;
            }

            T? body;
            try
            {
                body = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                // Parse failures get their own log message, separate from the connectivity catch
                // below.
                _logger.LogWarning(ex, "CentralCatalog {What} yanıtı JSON olarak parse edilemedi.", what);
                return null;
            }

            return body;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException)
        {
            // This filter runs first, so a TaskCanceledException from a timeout or a caller
            // cancellation is logged and returns null.
            _logger.LogWarning(ex, "CentralCatalog {What} sunucuya ulaşamadı.", what);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Everything except OperationCanceledException is caught, so a plain cancellation
            // still propagates to the caller.
            _logger.LogWarning(ex, "CentralCatalog {What} beklenmeyen istisna (genel işlem).", what);
            return null;
        }
    }

    /// <summary>
    /// Same pipeline as GetJsonAsync, but the payload is serialized from its runtime type into the
    /// request body.
    /// </summary>
    private async Task<T?> PostAsync<T>(string path, object payload, string tenantId, string what, CancellationToken ct) where T : class
    {
        var tenantOverride = await LoadTenantOverrideAsync(tenantId, ct);
        var enabled = tenantOverride.EnabledOverride ?? _options.Enabled;
        if (!enabled || !TryGetBaseUri(out var baseUri)) return null;

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Post, CombineUrl(baseUri!, path)) { Content = JsonContent.Create(payload) };
            AddBearer(request, tenantOverride);
            await AddDeviceContextHeadersAsync(request, tenantId, ct).ConfigureAwait(false);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("CentralCatalog {What} isteği reddedildi (http_status={Status}).", what, (int)response.StatusCode);
                return null;
            }

            T? body;
            try
            {
                body = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "CentralCatalog {What} yanıtı JSON olarak parse edilemedi.", what);
                return null;
            }

            return body;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException)
        {
            _logger.LogWarning(ex, "CentralCatalog {What} sunucuya ulaşamadı.", what);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "CentralCatalog {What} beklenmeyen istisna.", what);
            return null;
        }
    }

    private void AddBearer(HttpRequestMessage request, TenantCatalogOverride tenantOverride)
    {
        // An empty string in the tenant column counts as unset and falls back to the configured
        // token. If both are empty, no Authorization header is sent.
        var token = !string.IsNullOrEmpty(tenantOverride.DeviceTokenOverride) ? tenantOverride.DeviceTokenOverride : _options.DeviceToken;
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    private sealed record SubmitImageResponseBody(
        [property: JsonPropertyName("accepted")] bool Accepted,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("reason")] string? Reason);

    /// <inheritdoc />
    public Task<CentralCatalogSubmitResult?> SubmitObservationsAsync(IReadOnlyList<CatalogObservation> items, string tenantId, CancellationToken ct)
        => PostBatchAsync("/api/catalog/observations", new { items }, tenantId, "gözlem", ct);

    /// <inheritdoc />
    public Task<CentralCatalogSubmitResult?> SubmitDemandSignalsAsync(IReadOnlyList<CatalogDemandSignal> items, string tenantId, CancellationToken ct)
        => PostBatchAsync("/api/catalog/demand-signals", new { items }, tenantId, "talep sinyali", ct);

    /// <summary>
    /// Unlike PostAsync, this path logs up to 300 characters of a rejected response body. It
    /// catches JsonException in the same filter and has no general catch, so other exceptions
    /// propagate.
    /// </summary>
    private async Task<CentralCatalogSubmitResult?> PostBatchAsync(string path, object payload, string tenantId, string what, CancellationToken ct)
    {
        var tenantOverride = await LoadTenantOverrideAsync(tenantId, ct);
        var enabled = tenantOverride.EnabledOverride ?? _options.Enabled;
        if (!enabled || !TryGetBaseUri(out var baseUri)) return null;

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Post, CombineUrl(baseUri!, path)) { Content = JsonContent.Create(payload) };
            AddBearer(request, tenantOverride);
            await AddDeviceContextHeadersAsync(request, tenantId, ct).ConfigureAwait(false);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Reading the error body can itself fail; that HttpRequestException is handled by
                // the catch below.
                var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                _logger.LogWarning("CentralCatalog {What} gönderimi reddedildi (http_status={Status}): {Body}", what, (int)response.StatusCode, Truncate(text));
                return null;
            }

            var body = await response.Content.ReadFromJsonAsync<SubmitResponseBody>(JsonOptions, ct).ConfigureAwait(false);
            if (body is null) return null;

            // Each rejected entry keeps the server's index into the submitted list and defaults
            // its reason to "REJECTED".
            var rejected = (body.Rejected ?? new List<SubmitRejectedBody>()).Select(r => new CentralCatalogRejectedItem(r.Index, r.Reason ?? "REJECTED")).ToList();
            // A missing wantImages array becomes an empty list, so callers never see null there.
            return CentralCatalogSubmitResult.Accepted(body.Accepted, rejected) with { WantImages = body.WantImages ?? new List<string>() };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException or JsonException)
        {
            _logger.LogWarning(ex, "CentralCatalog {What} gönderimi sunucuya ulaşamadı veya yanıt geçersizdi.", what);
            return null;
        }
    }

    /// <summary>
    /// For example, a 1200-character error body is cut to its first 300 characters for the log.
    /// </summary>
    private static string Truncate(string text) => text.Length > 300 ? text.Substring(0, 300) : text;

    private sealed record ChangesResponseBody(
        [property: JsonPropertyName("items")] List<ChangeItemBody>? Items,
        [property: JsonPropertyName("nextSince")] long NextSince,
        [property: JsonPropertyName("hasMore")] bool HasMore);

    /// <summary>
    /// VatRate and PackageQuantity are nullable here, while Version and TenantCount default to 0
    /// when the server omits them.
    /// </summary>
    private sealed record ChangeItemBody(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("barcode")] string? Barcode,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("brand")] string? Brand,
        [property: JsonPropertyName("category")] string? Category,
        [property: JsonPropertyName("unit")] string? Unit,
        [property: JsonPropertyName("vatRate")] decimal? VatRate,
        [property: JsonPropertyName("packageQuantity")] decimal? PackageQuantity,
        [property: JsonPropertyName("imageUrl")] string? ImageUrl,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("version")] long Version,
        [property: JsonPropertyName("tenantCount")] int TenantCount);

    private sealed record LookupBatchResponseBody(
        [property: JsonPropertyName("items")] List<LookupProductBody>? Items);

    /// <summary>
    /// Accepted is a count, not a flag; rejected entries point back into the submitted list by
    /// index.
    /// </summary>
    private sealed record SubmitResponseBody(
        [property: JsonPropertyName("accepted")] int Accepted,
        [property: JsonPropertyName("rejected")] List<SubmitRejectedBody>? Rejected,
        [property: JsonPropertyName("wantImages")] List<string>? WantImages);

    private sealed record SubmitRejectedBody(
        [property: JsonPropertyName("index")] int Index,
        [property: JsonPropertyName("reason")] string? Reason);

    /// <summary>
    /// Kept as a class with setters so Dapper can map the aliased columns. A value with both
    /// properties null means "use configuration".
    /// </summary>
    private sealed class TenantCatalogOverride
    {
        public bool? EnabledOverride { get; set; }
        public string? DeviceTokenOverride { get; set; }
    }

    /// <summary>
    /// The barcode echoed by the server is not used; results are built with the caller's barcode.
    /// </summary>
    private sealed record LookupResponseBody(
        [property: JsonPropertyName("found")] bool Found,
        [property: JsonPropertyName("product")] LookupProductBody? Product,
        [property: JsonPropertyName("barcode")] string Barcode);

    /// <summary>
    /// Shared by single and batch lookups, so both map VAT and unit the same way.
    /// </summary>
    private sealed record LookupProductBody(
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("barcode")] string? Barcode,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("brand")] string? Brand,
        [property: JsonPropertyName("category")] string? Category,
        [property: JsonPropertyName("unit")] string? Unit,
        [property: JsonPropertyName("vatRate")] decimal VatRate,
        [property: JsonPropertyName("imageUrl")] string? ImageUrl);

    /// <inheritdoc />
    public async Task<CentralCatalogLookupResult> LookupByBarcodeAsync(string barcode, string tenantId, CancellationToken ct)
    {
        // Tenant override yüklenir; Enabled=false veya BaseUrl geçersizse hiç HTTP atılmaz, Unavailable döner.
        var tenantOverride = await LoadTenantOverrideAsync(tenantId, ct);
        var enabled = tenantOverride.EnabledOverride ?? _options.Enabled;
        if (!enabled) return CentralCatalogLookupResult.Unavailable(barcode);
        // Disabled and misconfigured both report Unavailable, never NotFound.
        if (!TryGetBaseUri(out var baseUri)) return CentralCatalogLookupResult.Unavailable(barcode);

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // EscapeDataString keeps characters such as '&' or '+' in the barcode from splitting
            // or altering the query string.
            using var request = new HttpRequestMessage(HttpMethod.Get, CombineUrl(baseUri!, "/api/catalog/products/lookup?barcode=" + Uri.EscapeDataString(barcode)));
            // Same token choice as AddBearer: a non-empty tenant token, else the configured one.
            var token = !string.IsNullOrEmpty(tenantOverride.DeviceTokenOverride) ? tenantOverride.DeviceTokenOverride : _options.DeviceToken;
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            await AddDeviceContextHeadersAsync(request, tenantId, ct).ConfigureAwait(false);

            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status reports Unavailable, so a 404 here is not read as "not found".
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("CentralCatalog barkod araması reddedildi (http_status={Status}).", (int)response.StatusCode);
                return CentralCatalogLookupResult.Unavailable(barcode);
            }

            var body = await response.Content.ReadFromJsonAsync<LookupResponseBody>(JsonOptions, ct).ConfigureAwait(false);
            // A literal JSON null body counts as Unavailable. Only a parsed body with Found false
            // or no product means NotFound.
            if (body is null) return CentralCatalogLookupResult.Unavailable(barcode);
            if (!body.Found || body.Product is null) return CentralCatalogLookupResult.NotFound(barcode);

            var p = body.Product;
            var product = new CentralCatalogProduct(p.Id!, p.Barcode, p.Name, p.Brand, p.Category, NormalizeUnit(p.Unit), p.VatRate, p.ImageUrl);
            return CentralCatalogLookupResult.Found(product, barcode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SocketException or JsonException)
        {
            // JsonException is caught here because this method has no inner parse handler. Other
            // exception types propagate.
            _logger.LogWarning(ex, "CentralCatalog barkod araması sunucuya ulaşamadı veya yanıt geçersizdi.");
            return CentralCatalogLookupResult.Unavailable(barcode);
        }
    }

    /// <summary>
    /// Ortak cihaz bağlamı başlıkları: <see cref="InstallationHeader"/> ve <see cref="TenantHeader"/>.
    /// Değerler yalnızca [A-Za-z0-9_-] karakterlerinden oluşuyorsa eklenir.
    /// Kurulum kimliği best-effort: çözülemezse başlık eklenmez, istek yine gönderilir.
    /// </summary>
    private async Task AddDeviceContextHeadersAsync(HttpRequestMessage request, string tenantId, CancellationToken ct)
    {
        // An unsafe tenant id just leaves the header out; the request is still sent.
        if (IsSafeHeaderToken(tenantId))
            request.Headers.TryAddWithoutValidation(TenantHeader, tenantId);

        if (_installationIdentity is null) return;
        var id = _cachedInstallationId;
        if (id is null)
        {
            try
            {
                id = (await _installationIdentity.EnsureInstallationAsync(ct).ConfigureAwait(false)).InstallationId;
                // An id that fails the check is not cached, so resolution is retried on the next
                // request.
                if (IsSafeHeaderToken(id)) _cachedInstallationId = id;
                else id = null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "CentralCatalog: kurulum kimliği çözülemedi, başlık gönderilmiyor.");
                // The tenant header has already been added; only the installation header is
                // skipped.
                return;
            }
        }
        if (id is not null) request.Headers.TryAddWithoutValidation(InstallationHeader, id);
    }

    /// <summary>Değer boş değilse, en fazla 64 karakterse ve yalnızca [A-Za-z0-9_-] içeriyorsa true döner.</summary>
    internal static bool IsSafeHeaderToken(string? value)
    {
        // For example, "store_01" passes, while a 65-character value, an empty string or "a b"
        // fails.
        if (string.IsNullOrEmpty(value) || value.Length > 64) return false;
        foreach (var c in value)
        {
            // IsAsciiLetterOrDigit rejects non-ASCII letters, so a value containing 'ç' fails.
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')) return false;
        }
        return true;
    }

    /// <summary>
    /// Birim kodlarını ADET, KG, LT, MT, KOLI kümesine normalize eder.
    /// Bilinmeyen veya boş değerlerde "ADET" döner.
    /// </summary>
    internal static string NormalizeUnit(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "ADET";
        // Invariant upper-casing turns "şişe" into "ŞIŞE", which the replacements make "SISE". A
        // pre-capitalized 'İ' is unchanged by invariant casing, so it is replaced explicitly, e.g.
        // "KİLO" to "KILO".
        var normalized = raw.Trim().ToUpperInvariant()
            .Replace('İ', 'I').Replace('Ş', 'S').Replace('Ğ', 'G').Replace('Ü', 'U').Replace('Ö', 'O').Replace('Ç', 'C');
        // Units outside these lists, such as "GR", fall into the default ADET rather than being
        // rejected.
        return normalized switch
        {
            "ADET" or "KUTU" or "SISE" or "AD" or "PC" or "PCS" or "PKT" or "PAKET" => "ADET",
            "KILO" or "KG" or "KGR" or "KILOGRAM" => "KG",
            "LT" or "LITRE" or "LITER" or "L" => "LT",
            "MT" or "METRE" or "METER" or "M" => "MT",
            "KOLI" or "CASE" or "BOX" or "KOLI." => "KOLI",
            _ => "ADET",
        };
    }

    /// <summary>
    /// Any failure, including cancellation during the query, is swallowed and yields an empty
    /// override, so configuration decides. The connection is opened synchronously.
    /// </summary>
    private async Task<TenantCatalogOverride> LoadTenantOverrideAsync(string tenantId, CancellationToken ct)
    {
        try
        {
            using var conn = _dbFactory.Create();
            conn.Open();
            // Dapper's QuerySingleOrDefault throws when more than one row matches; that lands in
            // the catch below and also falls back to configuration.
            var row = await conn.QuerySingleOrDefaultAsync<TenantCatalogOverride>(new CommandDefinition(
                "SELECT enabled_override AS EnabledOverride, device_token_override AS DeviceTokenOverride FROM central_catalog_settings WHERE tenant_id=@TenantId",
                new { TenantId = tenantId }, cancellationToken: ct));
            // No row for the tenant gives an all-null override.
            return row ?? new TenantCatalogOverride();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "central_catalog_settings okunamadı, appsettings.json varsayılanları kullanılıyor.");
            return new TenantCatalogOverride();
        }
    }

    /// <summary>
    /// Runs on every request and logs on every failure, so a bad setting produces one warning or
    /// error per call.
    /// </summary>
    private bool TryGetBaseUri(out Uri? baseUri)
    {
        baseUri = null;
        if (string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            _logger.LogWarning("CentralCatalog:BaseUrl yapılandırılmamış.");
            return false;
        }
        if (!Uri.TryCreate(_options.BaseUrl, UriKind.Absolute, out baseUri))
        {
            _logger.LogWarning("CentralCatalog:BaseUrl geçersiz bir URI ({BaseUrl}).", _options.BaseUrl);
            return false;
        }
        // Plain HTTP is accepted only when the host environment is Development.
        if (!string.Equals(baseUri.Scheme, "https", StringComparison.OrdinalIgnoreCase) && !_environment.IsDevelopment())
        {
            // Development dışında düz HTTP reddedilir: cihaz token'ı ve kurulum kimliği başlıkları şifresiz gönderilmez.
            _logger.LogError("HttpCentralCatalogClient: Production'da yalnızca HTTPS kabul edilir, reddedildi ({BaseUrl}).", _options.BaseUrl);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each path here starts with '/', so standard URI resolution replaces any path in BaseUrl. A
    /// base with a sub-path still resolves to the host root, and the path's query string is kept.
    /// </summary>
    private static string CombineUrl(Uri baseUri, string path) => new Uri(baseUri, path).ToString();
}
