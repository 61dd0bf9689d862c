/*
 * Acts as this device's HTTP client for a central license server. It covers installation
 * registration, license refresh, heartbeats, update-outcome reports and provisioning-grant
 * requests. Each public call first validates the configured base URL through TryGetBaseUri, then
 * uses a device token from the credential store. Refresh and heartbeat obtain that token on demand
 * through EnsureRegisteredAsync, which calls RegisterInstallationAsync. Every call sends a JSON
 * POST with a "Device" authorization header and maps the HTTP status and body into a result
 * object. Three kinds of network exception become failure or unavailable results instead of
 * propagating. The credential store is the shared state: registration writes the token, and 401 or
 * revoked 403 answers to refresh and heartbeat clear it, so the next call registers again.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Drabeno.LocalCore.Diagnostics.LogUpload;
using Drabeno.LocalCore.Sites;
using Drabeno.LocalCore.Fiscal.Compliance;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Merkezi lisans sunucusu istemcisi — device auth akışı (kayıt, lisans yenileme, heartbeat,
/// güncelleme sonucu bildirimi ve provisioning izni). Sunucuya ulaşılamayan ortamlarda çökmesin diye
/// ağ hataları sonuç tipine çevrilir, istisna dış döngülere sızdırılmaz.
///
/// Güven kararları: bu sınıf hiçbir zarfı doğrulamaz (imza/fingerprint/tarih); sadece Base64Url
/// çözer ve <see cref="LicenseProviderResult"/>'a taşır.
/// </summary>
public sealed class HttpLicenseProvider : ILicenseProvider, IUpdateOutcomeReporter, IProvisioningGrantSource
{
    /// <summary>
    /// Name under which every request in this class asks the factory for its HttpClient, so
    /// whatever is registered for this name applies to all calls.
    /// </summary>
    public const string HttpClientName = "DrabenoCentralLicenseServer";

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Parsed once in the constructor; its BaseUrl is rechecked by TryGetBaseUri on every public
    /// call rather than validated up front.
    /// </summary>
    private readonly HttpLicenseProviderOptions _options;
    private readonly IInstallationIdentityService _identity;
    private readonly IDeviceCredentialStore _credentialStore;
    private readonly ILicenseActivationService _activationService;
    private readonly IConfiguration _configuration;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<HttpLicenseProvider> _logger;
    /// <summary>
    /// These four holders are optional; when they are null the heartbeat success callback skips
    /// them through the null-conditional calls.
    /// </summary>
    private readonly LogUploadDirectiveHolder? _logUploadDirective;
    private readonly SiteAddressStore? _siteAddress;
    private readonly Components.ComponentDirectiveHolder? _components;
    private readonly FiscalCompliancePolicyHintHolder? _compliancePolicyHint;
    /// <summary>
    /// The last four parameters default to null so the provider can be built in hosts that do not
    /// register those holders.
    /// </summary>
    public HttpLicenseProvider(
        IHttpClientFactory httpClientFactory,
        IHostEnvironment environment,
        IConfiguration configuration,
        IInstallationIdentityService identity,
        IDeviceCredentialStore credentialStore,
        ILicenseActivationService activationService,
        ILogger<HttpLicenseProvider> logger,
        LogUploadDirectiveHolder? logUploadDirective = null,
        SiteAddressStore? siteAddress = null,
        Drabeno.LocalCore.Components.ComponentDirectiveHolder? components = null,
        FiscalCompliancePolicyHintHolder? compliancePolicyHint = null)
    {
        _components = components;
        _compliancePolicyHint = compliancePolicyHint;
        _logUploadDirective = logUploadDirective;
        _siteAddress = siteAddress;
        _httpClientFactory = httpClientFactory;
        _environment = environment;
        _configuration = configuration;
        _identity = identity;
        _credentialStore = credentialStore;
        _activationService = activationService;
        _logger = logger;
        // Raw configuration is kept as well because registration reads Terminal:TenantId and
        // Terminal:Id directly from it.
        _options = HttpLicenseProviderOptions.FromConfiguration(configuration);
    }

    /// <summary>
    /// Posts the registration and treats 200, 201 and 409 as accepted. On those statuses it stores
    /// the returned device token and then turns the optional license document into the result. Any
    /// other status becomes a failure carrying the server's error code when one could be read.
    /// </summary>
    public async Task<LicenseProviderResult> RegisterInstallationAsync(
        InstallationRegistration registration, CancellationToken ct)
    {
        // Missing, malformed or non-HTTPS (outside Development) base URLs end the call here
        // without any network traffic.
        if (!TryGetBaseUri(out var baseUri, out var guardResult))
        {
            return guardResult;
        }

        // Only the first eight characters of the installation id reach the log; see Mask.
        _logger.LogInformation(
            "Installation registration başlatıldı (installation_id={InstallationId}, base_url={BaseUrl}).",
            Mask(registration.InstallationId),
            baseUri);

        HttpResponseMessage response;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // The business block is sent only when a business with a non-empty name is present. A
            // registration with no business, or with an empty name, serializes business as null.
            var body = new RegisterRequestBody(
                registration.InstallationId,
                registration.DeviceFingerprintHash,
                registration.ApplicationVersion,
                registration.DatabaseProvider,
                registration.OsVersion,
                registration.MachineName,
                registration.TenantId,
                registration.TerminalId,
                registration.TerminalName,
                registration.Business is { Name.Length: > 0 } b
                    ? new BusinessRequestBody(
                        b.Name,
                        b.Phone,
                        b.TaxNumber,
                        b.ContactName,
                        b.Email,
                        b.City)
                    : null);
            // The body is serialized with the shared web JsonOptions; the explicit
            // JsonPropertyName attributes fix the wire names regardless of naming policy.
            response = await client.PostAsJsonAsync(
                    CombineUrl(baseUri, "/api/v1/device/installations/register"),
                    body,
                    JsonOptions,
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            // TaskCanceledException covers both HttpClient timeouts and cancellation through ct. A
            // cancelled registration therefore also comes back as LICENSE_SERVER_UNAVAILABLE
            // instead of throwing.
            _logger.LogWarning(ex, "Installation registration isteği sunucuya ulaşamadı.");
            return LicenseProviderResult.Failure(
                "LICENSE_SERVER_UNAVAILABLE",
                "Merkezi lisans sunucusuna ulaşılamadı.");
        }

        // The response is disposed on every return path below, whether accepted or rejected.
        using (response)
        {
            // 409 is handled like success because the server still returns a device token for an
            // installation it already knows.
            if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.Conflict)
            {
                // ReadJsonAsync yields null for malformed JSON, which lands in the missing-token
                // branch below rather than throwing.
                var body = await ReadJsonAsync<RegisterResponseBody>(response, ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(body?.DeviceToken))
                {
                    _logger.LogError(
                        "Registration yanıtında deviceToken alanı yoktu (status={Status}).", response.StatusCode);
                    return LicenseProviderResult.Failure(
                        "INSTALLATION_REGISTRATION_FAILED",
                        "Sunucu yanıtı geçersiz (deviceToken eksik).");
                }

                // The token is saved before the license envelope is decoded. The device therefore
                // stays registered even if ToProviderResult later reports
                // LICENSE_DOCUMENT_INVALID.
                await _credentialStore
                    .SaveAsync(
                        new DeviceCredential(
                            registration.InstallationId,
                            body.DeviceToken,
                            body.ServerInstallationId,
                            DateTimeOffset.UtcNow),
                        ct)
                    .ConfigureAwait(false);

                _logger.LogInformation(
                    "Installation registration tamamlandı (installation_id={InstallationId}, status={ServerStatus}).",
                    Mask(registration.InstallationId),
                    body.Status ?? "unknown");

                // On 409 the result is tagged INSTALLATION_ALREADY_ASSIGNED. If the server sent no
                // document at all, ToProviderResult returns a Configured result carrying just that
                // reason code.
                return ToProviderResult(
                    body.LicenseDocument,
                    response.StatusCode == HttpStatusCode.Conflict
                        ? "INSTALLATION_ALREADY_ASSIGNED"
                        : null);
            }

            // The server's own error code wins; INSTALLATION_REGISTRATION_FAILED is only the
            // fallback when the body has no readable code.
            var reasonCode = await TryReadErrorCodeAsync(response, ct).ConfigureAwait(false);
            _logger.LogError(
                "Installation registration reddedildi (http_status={Status}, reason_code={ReasonCode}).",
                (int)response.StatusCode,
                reasonCode ?? "(yok)");
            return LicenseProviderResult.Failure(
                reasonCode ?? "INSTALLATION_REGISTRATION_FAILED",
                $"Registration reddedildi (HTTP {(int)response.StatusCode}).");
        }
    }

    /// <summary>
    /// Ensures a device credential exists, registering first if needed, then posts a refresh. All
    /// status handling is delegated to HandleTokenedResponseAsync, with LICENSE_REFRESH_FAILED as
    /// the fallback reason.
    /// </summary>
    public async Task<LicenseProviderResult> RefreshLicenseAsync(string installationId, CancellationToken ct)
    {
        if (!TryGetBaseUri(out var baseUri, out var guardResult))
        {
            return guardResult;
        }

        // May itself perform a full registration round trip. A null result covers a fallback
        // identity, a failed registration, or a store that returns nothing after registering.
        var credential = await EnsureRegisteredAsync(installationId, ct).ConfigureAwait(false);
        if (credential is null)
        {
            return LicenseProviderResult.Failure(
                "INSTALLATION_REGISTRATION_FAILED",
                "Cihaz henüz merkezi sunucuya kayıtlı değil.");
        }

        HttpResponseMessage response;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // The request is disposed when the try block ends, but the response outlives it and is
            // handed on for handling and disposal.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                CombineUrl(baseUri, "/api/v1/device/license/refresh"))
            {
                Headers = { Authorization = DeviceAuthHeader(credential.DeviceToken) },
                Content = JsonContent.Create(new RefreshRequestBody(installationId), options: JsonOptions),
            };
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            _logger.LogWarning(ex, "License refresh isteği sunucuya ulaşamadı.");
            return LicenseProviderResult.Failure(
                "LICENSE_SERVER_UNAVAILABLE",
                "Merkezi lisans sunucusuna ulaşılamadı.");
        }

        // HandleTokenedResponseAsync takes ownership of the response and disposes it.
        return await HandleTokenedResponseAsync(
                response,
                installationId,
                operationName: "License refresh",
                genericFailureReason: "LICENSE_REFRESH_FAILED",
                ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc cref="IUpdateOutcomeReporter"/>
    public async Task ReportUpdateOutcomeAsync(
        Guid commandId, string status, string? reasonCode, string? detail, CancellationToken ct)
    {
        // Reporting is best effort: with no usable base URL or no stored credential it returns
        // silently. Unlike refresh and heartbeat, it never triggers registration.
        if (!TryGetBaseUri(out var baseUri, out _))
        {
            return;
        }

        var credential = await _credentialStore.LoadAsync(ct).ConfigureAwait(false);
        if (credential is null)
        {
            return;
        }

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                CombineUrl(baseUri, "/api/v1/device/update/report"))
            {
                Headers = { Authorization = DeviceAuthHeader(credential.DeviceToken) },
                Content = JsonContent.Create(
                    new UpdateOutcomeReportBody(commandId, status, reasonCode, detail),
                    options: JsonOptions),
            };
            // The response is disposed immediately. A non-success status is only logged at Debug
            // level, so the caller never learns whether the report arrived.
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug(
                    "Güncelleme sonucu bildirilemedi (http_status={Status}).", (int)response.StatusCode);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            // Network failures are swallowed at Debug level too; this method has no result to
            // carry them.
            _logger.LogDebug(ex, "Güncelleme sonucu bildirilemedi (sunucuya ulaşılamadı).");
        }
    }


    /// <inheritdoc cref="IProvisioningGrantSource"/>
    public async Task<ProvisioningGrantResult> RequestAsync(
        string posTenantId, string patronInstallationId, CancellationToken ct)
    {
        // Configuration problems map to Unavailable, not Denied, so callers can tell "cannot ask"
        // from "asked and refused".
        if (!TryGetBaseUri(out var baseUri, out _))
        {
            return ProvisioningGrantResult.Unavailable("LICENSE_SERVER_NOT_CONFIGURED");
        }

        // Only an already stored credential is used; this path never registers the device or
        // clears the token.
        var credential = await _credentialStore.LoadAsync(ct).ConfigureAwait(false);
        if (credential is null)
        {
            return ProvisioningGrantResult.Unavailable("DEVICE_NOT_REGISTERED");
        }

        HttpResponseMessage response;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                CombineUrl(baseUri, "/api/v1/device/provisioning-grant"))
            {
                Headers = { Authorization = DeviceAuthHeader(credential.DeviceToken) },
                Content = JsonContent.Create(
                    new ProvisioningGrantRequestBody(posTenantId, patronInstallationId),
                    options: JsonOptions),
            };
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            _logger.LogWarning(ex, "Provisioning izni istenemedi (lisans sunucusuna ulaşılamadı).");
            return ProvisioningGrantResult.Unavailable("LICENSE_SERVER_UNREACHABLE");
        }

        using (response)
        {
            // A success status with a non-empty grant string yields Granted. An empty grant, or a
            // body that is not valid JSON, yields Unavailable with
            // PROVISIONING_GRANT_INVALID_RESPONSE.
            if (response.IsSuccessStatusCode)
            {
                var body = await ReadJsonAsync<ProvisioningGrantResponseBody>(response, ct)
                    .ConfigureAwait(false);
                var token = body?.Grant;
                return token is { Length: > 0 }
                    ? ProvisioningGrantResult.Granted(token)
                    : ProvisioningGrantResult.Unavailable("PROVISIONING_GRANT_INVALID_RESPONSE");
            }

            var code = await TryReadErrorCodeAsync(response, ct).ConfigureAwait(false);
            _logger.LogWarning(
                "Provisioning izni alınamadı (http_status={Status}, code={Code}).", (int)response.StatusCode, code ?? "-");
            // 401 and 403 become Denied, defaulting to DEVICE_TOKEN_INVALID and
            // INSTALLATION_NOT_ELIGIBLE. Everything else is Unavailable with the server code or a
            // status-derived code; for example, a 503 without a code gives
            // PROVISIONING_GRANT_HTTP_503.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized =>
                    ProvisioningGrantResult.Denied(code ?? "DEVICE_TOKEN_INVALID"),
                HttpStatusCode.Forbidden =>
                    ProvisioningGrantResult.Denied(code ?? "INSTALLATION_NOT_ELIGIBLE"),
                _ => ProvisioningGrantResult.Unavailable(code ?? $"PROVISIONING_GRANT_HTTP_{(int)response.StatusCode}"),
            };
        }
    }

    /// <inheritdoc cref="ILicenseProvider.SendHeartbeatAsync"/>
    public async Task<LicenseProviderResult> SendHeartbeatAsync(
        string installationId, HeartbeatPayload payload, CancellationToken ct)
    {
        // Same guard and registration steps as refresh. On success, the response also updates the
        // optional directive holders.
        if (!TryGetBaseUri(out var baseUri, out var guardResult))
        {
            return guardResult;
        }

        var credential = await EnsureRegisteredAsync(installationId, ct).ConfigureAwait(false);
        if (credential is null)
        {
            return LicenseProviderResult.Failure(
                "INSTALLATION_REGISTRATION_FAILED",
                "Cihaz henüz merkezi sunucuya kayıtlı değil.");
        }

        HttpResponseMessage response;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // Network outage figures are copied into their own wire record. Components are sent
            // only when at least one is reported; an empty or null list is sent as null.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                CombineUrl(baseUri, "/api/v1/device/heartbeat"))
            {
                Headers = { Authorization = DeviceAuthHeader(credential.DeviceToken) },
                Content = JsonContent.Create(
                    new HeartbeatRequestBody(
                        installationId,
                        payload.ApplicationVersion,
                        payload.OsVersion,
                        payload.LicenseDocumentVersion,
                        payload.LocalState,
                        payload.LastSuccessfulSyncUtc,
                        TerminalHealth: payload.TerminalHealth,
                        IndustryType: payload.IndustryType,
                        DbProvisioning: payload.DbProvisioning,
                        NetworkOutages: payload.NetworkOutages is { } n
                            ? new NetworkOutagesBody(
                                n.Count7d, n.Seconds7d, n.Count30d, n.Seconds30d,
                                n.LastStartedAtUtc, n.LastCause, n.Ongoing)
                            : null,
                        Capabilities: payload.Capabilities,
                        RemoteSupportNodeId: payload.RemoteSupportNodeId,
                        CloudSync: payload.CloudSync,
                        Tunnel: payload.Tunnel,
                        Components: payload.Components is { Count: > 0 }
                            ? payload.Components
                                .Select(c => new ComponentReportBody(c.Name, c.Version, c.State))
                                .ToArray()
                            : null),
                    options: JsonOptions),
            };
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            _logger.LogWarning(ex, "Heartbeat isteği sunucuya ulaşamadı.");
            return LicenseProviderResult.Failure(
                "LICENSE_SERVER_UNAVAILABLE",
                "Merkezi lisans sunucusuna ulaşılamadı.");
        }

        // For heartbeat, a non-200 answer without a server code falls back to
        // LICENSE_SERVER_UNAVAILABLE, not a heartbeat-specific reason.
        return await HandleTokenedResponseAsync(
                response,
                installationId,
                operationName: "Heartbeat",
                genericFailureReason: "LICENSE_SERVER_UNAVAILABLE",
                ct,
                onSuccessBody: body =>
                {
                    // The callback runs only on a 200 answer. Each present holder is set on every
                    // successful heartbeat, with a null directive, null site values, an empty
                    // component list or a null hint when the response lacks that part.
                    _logUploadDirective?.Set(ToLogUploadDirective(body?.LogUpload), DateTimeOffset.UtcNow);
                    _siteAddress?.Set(body?.Site?.Slug, body?.Site?.BaseUrl, DateTimeOffset.UtcNow);
                    _components?.Set(ToComponentDirectives(body?.ComponentUpdates), DateTimeOffset.UtcNow);
                    _compliancePolicyHint?.Set(ToCompliancePolicyHint(body?.FiscalCompliancePolicy), DateTimeOffset.UtcNow);
                })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the stored credential only if it belongs to the same installation id, compared
    /// ordinally. Otherwise it builds a registration from the installation identity and activation
    /// status, registers, and reloads the credential the registration just saved.
    /// </summary>
    private async Task<DeviceCredential?> EnsureRegisteredAsync(string installationId, CancellationToken ct)
    {
        var existing = await _credentialStore.LoadAsync(ct).ConfigureAwait(false);
        if (existing is not null
            && string.Equals(existing.InstallationId, installationId, StringComparison.Ordinal))
        {
            return existing;
        }

        var installation = await _identity.EnsureInstallationAsync(ct).ConfigureAwait(false);
        // A fallback identity means the real installation id is not known yet. Registering with it
        // would bind the wrong id, so this round is skipped and null is returned.
        if (installation.IsFallback)
        {
            _logger.LogWarning(
                "Installation registration atlandı: cihaz kimliği geçici (veritabanı henüz okunamadı); sonraki turda tekrar denenecek.");
            return null;
        }

        // Activation status supplies the terminal name and business details. Blank values are
        // trimmed away to null by NullIfBlank.
        var status = await _activationService.GetStatusAsync(ct).ConfigureAwait(false);
        // A missing application version is sent as "0.0.0". Business is attached only when the
        // company name is non-empty, matching the check RegisterInstallationAsync applies again.
        var registration = new InstallationRegistration(
            InstallationId: installation.InstallationId,
            DeviceFingerprintHash: installation.DeviceFingerprintHash,
            ApplicationVersion: installation.ApplicationVersion ?? "0.0.0",
            DatabaseProvider: installation.DatabaseProvider,
            OsVersion: installation.OsVersion,
            MachineName: installation.MachineName,
            TenantId: _configuration["Terminal:TenantId"],
            TerminalId: _configuration["Terminal:Id"],
            TerminalName: NullIfBlank(status.TerminalName),
            Business: status.CompanyName is { Length: > 0 } company
                ? new BusinessInfo(
                    company,
                    NullIfBlank(status.Phone),
                    NullIfBlank(status.TaxNumber),
                    NullIfBlank(status.ContactName),
                    NullIfBlank(status.Email),
                    NullIfBlank(status.City))
                : null);
        // On success RegisterInstallationAsync has already written the credential to the store, so
        // it is read back below rather than rebuilt here.
        var registerResult = await RegisterInstallationAsync(registration, ct).ConfigureAwait(false);
        if (!registerResult.Success)
        {
            return null;
        }

        return await _credentialStore.LoadAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared status mapping for refresh and heartbeat, checked in this order. 401 clears the
    /// stored token. 403 clears it only when revocation is indicated. Any other non-200 status is a
    /// plain failure. A 200 answer is parsed into a result carrying server time and directives.
    /// Note that 201 or 204 count as failures here.
    /// </summary>
    private async Task<LicenseProviderResult> HandleTokenedResponseAsync(
        HttpResponseMessage response,
        string installationId,
        string operationName,
        string genericFailureReason,
        CancellationToken ct,
        Action<LicenseResponseBody?>? onSuccessBody = null)
    {
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Clearing the token makes the next refresh or heartbeat go through
                // EnsureRegisteredAsync and register again.
                await _credentialStore.ClearAsync(ct).ConfigureAwait(false);
                _logger.LogWarning(
                    "{Operation}: device token geçersiz (401), temizlendi.", operationName);
                return LicenseProviderResult.Failure(
                    "DEVICE_TOKEN_INVALID",
                    "Cihaz kimlik doğrulaması geçersiz.");
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                var reasonCode = await TryReadErrorCodeAsync(response, ct).ConfigureAwait(false);
                // A 403 with no readable code, or with DEVICE_TOKEN_REVOKED, clears the token; a
                // 403 with any other code keeps it and only reports that code.
                if ((reasonCode ?? "DEVICE_TOKEN_REVOKED") == "DEVICE_TOKEN_REVOKED")
                {
                    await _credentialStore.ClearAsync(ct).ConfigureAwait(false);
                }

                _logger.LogWarning(
                    "{Operation}: sunucu tarafından reddedildi (403, reason_code={ReasonCode}).",
                    operationName,
                    reasonCode ?? "DEVICE_TOKEN_REVOKED");
                return LicenseProviderResult.Failure(
                    reasonCode ?? "DEVICE_TOKEN_REVOKED",
                    "Cihaz erişimi sunucu tarafından reddedildi.");
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                var reasonCode = await TryReadErrorCodeAsync(response, ct).ConfigureAwait(false);
                _logger.LogWarning(
                    "{Operation} başarısız (http_status={Status}, reason_code={ReasonCode}).",
                    operationName,
                    (int)response.StatusCode,
                    reasonCode ?? "(yok)");
                return LicenseProviderResult.Failure(
                    reasonCode ?? genericFailureReason,
                    $"{operationName} başarısız (HTTP {(int)response.StatusCode}).");
            }

            // A body that fails to parse is still treated as success; the result is then
            // Configured with no server time or directives.
            var body = await ReadJsonAsync<LicenseResponseBody>(response, ct).ConfigureAwait(false);
            _logger.LogInformation(
                "{Operation} başarılı (installation_id={InstallationId}).",
                operationName,
                Mask(installationId));
            // The success callback runs before directives are built, and it receives the possibly
            // null body.
            onSuccessBody?.Invoke(body);
            var updateDirective = ToDirective(body?.UpdateDirective);
            var cloudSync = ToCloudSyncDirective(body?.CloudSync);
            // An answer without a license document still succeeds as Configured and carries the
            // server time and directives.
            if (body?.LicenseDocument is null)
            {
                return LicenseProviderResult.Configured() with {
                    ServerTimeUtc = body?.ServerTimeUtc, UpdateDirective = updateDirective, CloudSyncDirective = cloudSync };
            }

            // ToProviderResult can return a LICENSE_DOCUMENT_INVALID failure. The with-expression
            // still adds server time and directives to that failure.
            return ToProviderResult(body.LicenseDocument, null) with
            {
                ServerTimeUtc = body.ServerTimeUtc,
                UpdateDirective = updateDirective,
                CloudSyncDirective = cloudSync,
            };
        }
    }

    /// <summary>
    /// Keeps only entries with non-blank name, version, url, sha256, keyId and signature and a size
    /// above zero; the hash is lowercased. For example, an entry with sizeBytes 0 or a missing
    /// signature is dropped. A null array gives an empty list.
    /// </summary>
    private static IReadOnlyList<Components.ComponentDirective> ToComponentDirectives(ComponentUpdateDto[]? dtos)
    {
        return dtos is null
            ? []
            : dtos.Where(d => d is not null
                              && !string.IsNullOrWhiteSpace(d.Name)
                              && !string.IsNullOrWhiteSpace(d.Version)
                              && !string.IsNullOrWhiteSpace(d.Url)
                              && !string.IsNullOrWhiteSpace(d.Sha256)
                              && d.SizeBytes is > 0
                              && !string.IsNullOrWhiteSpace(d.KeyId)
                              && !string.IsNullOrWhiteSpace(d.Signature))
                  .Select(d => new Components.ComponentDirective(d.Name!, d.Version!, d.Url!, d.Sha256!.ToLowerInvariant(), d.SizeBytes!.Value, d.KeyId!, d.Signature!))
                  .ToList();
    }


    /// <summary>
    /// A directive is kept only if it has a non-empty command id, a non-blank target version, both
    /// window bounds, and a start strictly before its end. Mode defaults to "AUTO". For example, a
    /// window of 10:00 to 10:00 is rejected.
    /// </summary>
    private static UpdateDirective? ToDirective(UpdateDirectiveDto? dto)
    {
        if (dto is null || dto.CommandId == Guid.Empty || string.IsNullOrWhiteSpace(dto.TargetVersion))
        {
            return null;
        }

        if (dto.WindowStartUtc is null || dto.WindowEndUtc is null)
        {
            return null;
        }

        return dto.WindowStartUtc.Value >= dto.WindowEndUtc.Value
            ? null
            : new UpdateDirective(dto.CommandId, dto.TargetVersion, dto.Mode ?? "AUTO", dto.WindowStartUtc.Value, dto.WindowEndUtc.Value);
    }

    /// <summary>
    /// DTO → core <see cref="CloudSyncDirective"/>. Geçersiz activation kodu/URL ise <c>null</c>: bozuk
    /// bir talimat, mevcut bind/secret'a dokunmamalı (defansif). Burada yalnız şekil/URL ön-filtresi yapılır.
    /// </summary>
    internal static CloudSyncDirective? ToCloudSyncDirective(CloudSyncDirectiveDto? dto)
    {
        if (dto is null) return null;
        var baseUrl = dto.BaseUrl?.Trim();
        var code = dto.ActivationCode?.Trim();
        // Both values are trimmed first, so whitespace-only input counts as missing.
        if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(code)) return null;
        // Only absolute http or https addresses pass; relative paths or other schemes drop the
        // whole directive.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return null;
        }

        // Trailing slashes are stripped; for example, a URL ending in "//" loses both. The trimmed
        // code and the expiry are passed on unchanged.
        return new CloudSyncDirective(baseUrl.TrimEnd('/'), code, dto.ExpiresAtUtc);
    }

    /// <summary>
    /// Fiscal hub policy hint DTO'sunu core <see cref="FiscalCompliancePolicyHint"/>'e çevirir; eksik/geçersiz ise <c>null</c>
    /// (yalnız policyVersion ≥ 1, countryCode ve contentHash dolu olanlar geçer).
    /// </summary>
    internal static FiscalCompliancePolicyHint? ToCompliancePolicyHint(CompliancePolicyHintDto? dto)
    {
        if (dto is null || dto.PolicyVersion is null or < 1) return null;
        var country = dto.CountryCode?.Trim();
        var contentHash = dto.ContentHash?.Trim();
        // The content hash is also capped at 128 characters after trimming; a longer value rejects
        // the hint.
        if (string.IsNullOrEmpty(country) || string.IsNullOrEmpty(contentHash) || contentHash.Length > 128)
        {
            return null;
        }

        // A missing noticeEnabled is treated as false.
        return new FiscalCompliancePolicyHint(country, dto.PolicyVersion.Value, contentHash, dto.NoticeEnabled ?? false);
    }

    /// <summary>
    /// Builds the log-upload directive with fallback values of 900 s upload interval, 120 s error
    /// flush, 4,194,304 raw bytes per segment and 7 backfill days. Source names are trimmed, blank
    /// ones are dropped, and null request entries are skipped.
    /// </summary>
    private static LogUploadDirective? ToLogUploadDirective(LogUploadDto? dto)
    {
        if (dto is null)
        {
            return null;
        }

        // A null sources array becomes empty rather than null, and the same applies to each
        // request's sources below.
        var sources = (dto.Sources ?? [])
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(static x => x.Trim())
            .ToArray();
        return new LogUploadDirective(
            dto.Enabled,
            UploadIntervalSeconds: dto.UploadIntervalSeconds ?? 900,
            ErrorFlushSeconds: dto.ErrorFlushSeconds ?? 120,
            MaxSegmentRawBytes: dto.MaxSegmentRawBytes ?? 4_194_304,
            BackfillDays: dto.BackfillDays ?? 7,
            Sources: sources,
            Requests: (dto.Requests ?? [])
                .Where(static r => r is not null)
                .Select(static r => new LogUploadRequest(
                    r!.RequestId,
                    r.FromDate,
                    r.ToDate,
                    (r.Sources ?? [])
                        .Where(static x => !string.IsNullOrWhiteSpace(x))
                        .Select(static x => x.Trim())
                        .ToArray()))
                .ToArray());
    }

    /// <summary>
    /// İmzalı zarfı Base64Url'den çözüp <see cref="LicenseProviderResult"/>'a taşır; bozuk Base64Url
    /// <c>LICENSE_DOCUMENT_INVALID</c> reason-code'lu başarısız sonuca çevrilir.
    /// </summary>
    private static LicenseProviderResult ToProviderResult(SignedEnvelopeDto envelope, string? reasonCode)
    {
        // Reached for example by a 409 registration without a document: the result is Configured
        // and only carries the reason code.
        if (envelope is null)
        {
            return LicenseProviderResult.Configured() with { ReasonCode = reasonCode };
        }

        string signedPayloadJson;
        string signatureBase64;
        try
        {
            // The payload is turned into UTF-8 JSON text. The signature is re-encoded as standard
            // padded Base64, so consumers never see the URL-safe form. A FormatException from
            // either step is caught below.
            signedPayloadJson = Encoding.UTF8.GetString(Base64UrlDecode(envelope.Payload));
            signatureBase64 = Convert.ToBase64String(Base64UrlDecode(envelope.Signature));
        }
        catch (FormatException)
        {
            return LicenseProviderResult.Failure(
                "LICENSE_DOCUMENT_INVALID",
                "Lisans belgesi zarfı çözülemedi (Base64Url biçimi geçersiz).");
        }

        // A successful result that carries a document. DocumentVersion is always null here, and
        // KeyId is passed on as sent, possibly null.
        return new LicenseProviderResult(
            Success: true,
            NotConfigured: false,
            SignedDocumentJson: signedPayloadJson,
            SignedDocumentSignature: signatureBase64,
            KeyId: envelope.KeyId,
            DocumentVersion: null,
            ReasonCode: reasonCode,
            ErrorMessage: null,
            ServerTimeUtc: null);
    }

    /// <remarks>
    /// Padding'li ve padding'siz URL-safe Base64 girdisini kabul eder: önce tire/altçizgi standart
    /// karakterlere dönüşür, ardından <see cref="Convert.FromBase64String"/>'i geçecek padding geri konulur.
    /// </remarks>
    private static byte[] Base64UrlDecode(string value)
    {
        // For example, an 18-character input has remainder 2 and gets "==" to reach 20. Remainder
        // 0 needs nothing. Remainder 1 gets no padding, so FromBase64String throws
        // FormatException.
        var normalized = value.Replace('-', '+').Replace('_', '/');
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }
        return Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Runs three checks in order. An empty BaseUrl gives a NotConfigured result rather than a
    /// failure. An unparsable URI gives a failure. A non-HTTPS scheme gives a failure unless the
    /// host environment is Development. The scheme comparison ignores case.
    /// </summary>
    private bool TryGetBaseUri(out Uri baseUri, out LicenseProviderResult guardResult)
    {
        // Out values are placeholders; callers read baseUri only when true is returned and
        // guardResult only when false is returned.
        baseUri = null!;
        if (string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            guardResult = LicenseProviderResult.NotConfiguredResult(
                "LICENSE_PROVIDER_UNAVAILABLE",
                "Merkezi lisans sunucusu henüz yapılandırılmadı (Licensing:HttpProvider:BaseUrl boş).");
            return false;
        }

        if (!Uri.TryCreate(_options.BaseUrl, UriKind.Absolute, out baseUri!))
        {
            guardResult = LicenseProviderResult.Failure(
                "LICENSE_PROVIDER_UNAVAILABLE",
                "Licensing:HttpProvider:BaseUrl geçersiz bir URI.");
            return false;
        }

        if (!string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !_environment.IsDevelopment())
        {
            _logger.LogError(
                "HttpLicenseProvider: Production'da yalnızca HTTPS kabul edilir, reddedildi ({BaseUrl}).",
                _options.BaseUrl);
            guardResult = LicenseProviderResult.Failure(
                "LICENSE_PROVIDER_UNAVAILABLE",
                "Production ortamında düz HTTP lisans sunucusu reddedilir.");
            return false;
        }

        // Success leaves guardResult as a null placeholder; every caller returns early on false,
        // so it is never read here.
        guardResult = null!;
        return true;
    }

    /// <summary>
    /// Reads the "code" field of an error body. Malformed or empty JSON gives null, so callers can
    /// substitute their own default code.
    /// </summary>
    private static async Task<string?> TryReadErrorCodeAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorResponseBody>(JsonOptions, ct)
                .ConfigureAwait(false);
            return body?.Code;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns default for a body that is not valid JSON, so callers handle a null body instead of
    /// catching exceptions.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// The header has the form "Device &lt;token&gt;".
    /// </summary>
    private static AuthenticationHeaderValue DeviceAuthHeader(string token) =>
        new("Device", token);

    /// <summary>
    /// Every path passed in starts with "/", so standard Uri resolution keeps only the scheme, host
    /// and port of the base and drops any path segment it had.
    /// </summary>
    private static string CombineUrl(Uri baseUri, string path) =>
        new Uri(baseUri, path).ToString();

    /// <summary>
    /// For example, a 10-character id keeps its first eight characters plus an ellipsis; ids of
    /// eight or fewer characters are logged whole.
    /// </summary>
    private static string Mask(string installationId) =>
        installationId.Length > 8 ? installationId[..8] + "…" : installationId;

    /// <summary>
    /// Whitespace-only input becomes null; any other value is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading. They
    /// are used for every request body and every response read in this class.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // ---------- DTO'lar ----------

    private sealed record RegisterRequestBody(
        [property: JsonPropertyName("installationId")] string InstallationId,
        [property: JsonPropertyName("deviceFingerprintHash")] string DeviceFingerprintHash,
        [property: JsonPropertyName("applicationVersion")] string ApplicationVersion,
        [property: JsonPropertyName("databaseProvider")] string DatabaseProvider,
        [property: JsonPropertyName("osVersion")] string? OsVersion,
        [property: JsonPropertyName("machineName")] string? MachineName,
        [property: JsonPropertyName("tenantId")] string? TenantId,
        [property: JsonPropertyName("terminalId")] string? TerminalId,
        [property: JsonPropertyName("terminalName")] string? TerminalName,
        [property: JsonPropertyName("business")] BusinessRequestBody? Business);

    /// <summary>
    /// All fields are nullable; the name is non-empty whenever this record is built, because of the
    /// check in RegisterInstallationAsync.
    /// </summary>
    private sealed record BusinessRequestBody(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("phone")] string? Phone,
        [property: JsonPropertyName("taxNumber")] string? TaxNumber,
        [property: JsonPropertyName("contactName")] string? ContactName,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("city")] string? City);

    /// <summary>
    /// Only deviceToken is required by the code; status is used just for logging, and a missing
    /// licenseDocument yields a Configured result.
    /// </summary>
    private sealed record RegisterResponseBody(
        [property: JsonPropertyName("deviceToken")] string? DeviceToken,
        [property: JsonPropertyName("serverInstallationId")] string? ServerInstallationId,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("licenseDocument")] SignedEnvelopeDto? LicenseDocument);

    /// <summary>
    /// Both ids are sent as given, without trimming or validation.
    /// </summary>
    private sealed record ProvisioningGrantRequestBody(
        [property: JsonPropertyName("posTenantId")] string PosTenantId,
        [property: JsonPropertyName("patronInstallationId")] string PatronInstallationId);

    /// <summary>
    /// Only grant is read by RequestAsync.
    /// </summary>
    private sealed record ProvisioningGrantResponseBody(
        [property: JsonPropertyName("grant")] string? Grant,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset? ExpiresAtUtc,
        [property: JsonPropertyName("keyId")] string? KeyId);

    /// <summary>
    /// The body carries only the installation id; the device is identified by the Authorization
    /// header.
    /// </summary>
    private sealed record RefreshRequestBody(
        [property: JsonPropertyName("installationId")] string InstallationId);

    /// <summary>
    /// The trailing parameters default to null, so they are serialized as null whenever the caller
    /// leaves them unset.
    /// </summary>
    private sealed record HeartbeatRequestBody(
        [property: JsonPropertyName("installationId")] string InstallationId,
        [property: JsonPropertyName("applicationVersion")] string ApplicationVersion,
        [property: JsonPropertyName("osVersion")] string OsVersion,
        [property: JsonPropertyName("licenseDocumentVersion")] long LicenseDocumentVersion,
        [property: JsonPropertyName("localState")] string LocalState,
        [property: JsonPropertyName("lastSuccessfulSyncUtc")] DateTimeOffset? LastSuccessfulSyncUtc,
        [property: JsonPropertyName("terminalHealth")] string? TerminalHealth,
        [property: JsonPropertyName("industryType")] string? IndustryType,
        [property: JsonPropertyName("dbProvisioning")] string? DbProvisioning,
        [property: JsonPropertyName("networkOutages")] NetworkOutagesBody? NetworkOutages,
        [property: JsonPropertyName("capabilities")] DeviceCapabilitiesHeartbeat? Capabilities = null,
        [property: JsonPropertyName("remoteSupportNodeId")] string? RemoteSupportNodeId = null,
        [property: JsonPropertyName("cloudSync")] CloudSyncHeartbeat? CloudSync = null,
        [property: JsonPropertyName("tunnel")] TunnelHeartbeat? Tunnel = null,
        [property: JsonPropertyName("components")] ComponentReportBody[]? Components = null);

    /// <summary>
    /// One entry per reported component, built in SendHeartbeatAsync from the payload's name,
    /// version and state.
    /// </summary>
    private sealed record ComponentReportBody(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("state")] string State);

    /// <summary>
    /// Every field is nullable because ToComponentDirectives checks them all and drops incomplete
    /// entries.
    /// </summary>
    private sealed record ComponentUpdateDto(
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("sha256")] string? Sha256,
        [property: JsonPropertyName("sizeBytes")] long? SizeBytes,
        [property: JsonPropertyName("keyId")] string? KeyId,
        [property: JsonPropertyName("signature")] string? Signature);

    /// <summary>
    /// Counts and seconds over the 7-day and 30-day windows, plus the latest outage start, its
    /// cause, and whether an outage is still going on.
    /// </summary>
    private sealed record NetworkOutagesBody(
        [property: JsonPropertyName("count7d")] int Count7d,
        [property: JsonPropertyName("seconds7d")] int Seconds7d,
        [property: JsonPropertyName("count30d")] int Count30d,
        [property: JsonPropertyName("seconds30d")] int Seconds30d,
        [property: JsonPropertyName("lastStartedAtUtc")] DateTimeOffset? LastStartedAtUtc,
        [property: JsonPropertyName("lastCause")] string? LastCause,
        [property: JsonPropertyName("ongoing")] bool Ongoing);

    /// <summary>
    /// The shared success body for refresh and heartbeat; only the heartbeat callback consumes
    /// logUpload, site, componentUpdates and fiscalCompliancePolicy.
    /// </summary>
    private sealed record LicenseResponseBody(
        [property: JsonPropertyName("licenseDocument")] SignedEnvelopeDto? LicenseDocument,
        [property: JsonPropertyName("serverTimeUtc")] DateTimeOffset? ServerTimeUtc,
        [property: JsonPropertyName("updateDirective")] UpdateDirectiveDto? UpdateDirective = null,
        // additive, null = log upload politikası gönderilmedi.
        [property: JsonPropertyName("logUpload")] LogUploadDto? LogUpload = null,
        // additive, null = CS bind talimatı yok.
        [property: JsonPropertyName("cloudSync")] CloudSyncDirectiveDto? CloudSync = null,
        [property: JsonPropertyName("site")] SiteDirectiveDto? Site = null,
        [property: JsonPropertyName("componentUpdates")] ComponentUpdateDto[]? ComponentUpdates = null,
        [property: JsonPropertyName("fiscalCompliancePolicy")] CompliancePolicyHintDto? FiscalCompliancePolicy = null);

    /// <summary>merkez log-upload direktifi; eksik sayısal alanlar varsayılanlarla doldurulur,
    /// boş kaynak adları atılır.</summary>
    private sealed record LogUploadDto(
        [property: JsonPropertyName("enabled")] bool Enabled,
        [property: JsonPropertyName("uploadIntervalSeconds")] int? UploadIntervalSeconds,
        [property: JsonPropertyName("errorFlushSeconds")] int? ErrorFlushSeconds,
        [property: JsonPropertyName("maxSegmentRawBytes")] int? MaxSegmentRawBytes,
        [property: JsonPropertyName("backfillDays")] int? BackfillDays,
        [property: JsonPropertyName("sources")] string[]? Sources,
        [property: JsonPropertyName("requests")] LogUploadRequestDto[]? Requests = null);

    /// <summary>
    /// Dates are parsed as DateOnly; the request's sources are cleaned the same way as the
    /// top-level list.
    /// </summary>
    private sealed record LogUploadRequestDto(
        [property: JsonPropertyName("requestId")] Guid RequestId,
        [property: JsonPropertyName("fromDate")] DateOnly FromDate,
        [property: JsonPropertyName("toDate")] DateOnly ToDate,
        [property: JsonPropertyName("sources")] string[]? Sources);

    /// <summary>merkezin bulut senkron bağlama talimatı: <c>BaseUrl</c> CS API'nin mutlak adresi,
    /// <c>ActivationCode</c> tel üstünde <c>activationCode</c> adıyla gelen bağlama kodu.</summary>
    internal sealed record CloudSyncDirectiveDto(
        [property: JsonPropertyName("baseUrl")] string? BaseUrl,
        [property: JsonPropertyName("activationCode")] string? ActivationCode,
        [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset? ExpiresAtUtc);

    /// <summary>merkezin heartbeat yanıtında getirdiği site adresi (slug + baseUrl).</summary>
    private sealed record SiteDirectiveDto(
        [property: JsonPropertyName("slug")] string Slug,
        [property: JsonPropertyName("baseUrl")] string? BaseUrl);

    /// <summary>Fiscal hub policy hint additive field: Core may log/mask before POS fiscal operations.
    /// It never activates the hub by itself and cannot replace device-bound fiscal readiness.</summary>
    internal sealed record CompliancePolicyHintDto(
        [property: JsonPropertyName("countryCode")] string? CountryCode,
        [property: JsonPropertyName("policyVersion")] int? PolicyVersion,
        [property: JsonPropertyName("contentHash")] string? ContentHash,
        [property: JsonPropertyName("noticeEnabled")] bool? NoticeEnabled = null);

    /// <summary>
    /// The payload and signature are URL-safe Base64 strings decoded by ToProviderResult; keyId is
    /// passed through unchanged.
    /// </summary>
    private sealed record SignedEnvelopeDto(
        [property: JsonPropertyName("keyId")] string? KeyId,
        [property: JsonPropertyName("payload")] string? Payload,
        [property: JsonPropertyName("signature")] string? Signature);

    /// <summary>
    /// Only Code is read, by TryReadErrorCodeAsync; message and correlation id are ignored.
    /// </summary>
    private sealed record ErrorResponseBody(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("correlationId")] string? CorrelationId);

    /// <summary>
    /// Merkezin otomatik güncelleme talimatı (camelCase: commandId, targetVersion, mode,
    /// windowStartUtc, windowEndUtc); <see cref="LicenseProviderResult.UpdateDirective"/> olarak taşınır.
    /// Geçersiz/eksik alanlar (Guid.Empty, pencere start≥end) yok sayılır
    /// (<see cref="ToDirective(UpdateDirectiveDto)"/>).
    /// </summary>
    private sealed record UpdateDirectiveDto(
        [property: JsonPropertyName("commandId")] Guid CommandId,
        [property: JsonPropertyName("targetVersion")] string? TargetVersion,
        [property: JsonPropertyName("mode")] string? Mode,
        [property: JsonPropertyName("windowStartUtc")] DateTimeOffset? WindowStartUtc,
        [property: JsonPropertyName("windowEndUtc")] DateTimeOffset? WindowEndUtc);

    /// <summary>
    /// Sent by ReportUpdateOutcomeAsync with the command id taken from the update directive and the
    /// caller's status text.
    /// </summary>
    private sealed record UpdateOutcomeReportBody(
        [property: JsonPropertyName("commandId")] Guid CommandId,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("reasonCode")] string? ReasonCode,
        [property: JsonPropertyName("detail")] string? Detail);
}
