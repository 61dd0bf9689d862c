/*
 * Runs the admin HTTP endpoints that put a restaurant's QR menu online and choose the address that
 * goes into its QR codes. That address is kept per branch in the base_url column of
 * restaurant_qr_settings. SetupAsync enables patron access and provisions a tunnel hostname.
 * CloudSetupAsync then gets a cloud identity from the provisioning service, using the key that
 * tunnel provisioning left in the metadata store. QuickSetupAsync chains the two by calling them
 * as plain methods, while SetModeAsync switches base_url between the cloud and tunnel addresses
 * and TestAsync probes the tunnel over HTTPS. Every handler that reports state builds its JSON
 * through Describe, and no response carries the installation key or the device secret.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Patron;
using Drabeno.LocalCore.Sites;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Drabeno.Patron.Shared;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Restoran "İnternete aç" sihirbazının yönetici uçları: patron erişim durumu
/// → atanan adres + merkezi Provisioning'den güvenli sunucu tüneli kurma →
/// QR menü adresi modu (cloud | tunnel | custom). Paylaşılan API anahtarı /
/// tünel token'ı istemciye asla dönmez; gizli değerler
/// <see cref="IPatronSharedSecretProtector"/> (DPAPI) ile korunur.
/// </summary>
public static class RestaurantQrRemoteAccessEndpoints
{
    /// <summary>
    /// The ending that ShouldMoveBaseUrlToTunnel requires on the first host label before it treats
    /// an existing address as an earlier tunnel host.
    /// </summary>
    private const string TunnelLabelSuffix = "-patron";
    /// <summary>
    /// Web defaults use camelCase names with case-insensitive matching, so a provisioning error
    /// body with "message" and "code" binds to ProvisioningError.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ProvisioningJson =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// The status, test, mode and quick-setup routes need restaurant.menu.manage, while setup and
    /// cloud-setup need tenant.manage. Quick-setup checks tenant.manage itself, because it invokes
    /// those two handlers directly, where no route policy applies.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantQrRemoteAccessEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/qr-remote-access", GetStatusAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/restaurant/qr-remote-access/setup", SetupAsync)
            .RequireAuthorization("tenant.manage");
        app.MapPost("/restaurant/qr-remote-access/test", TestAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/restaurant/qr-remote-access/cloud-setup", CloudSetupAsync)
            .RequireAuthorization("tenant.manage");
        app.MapPost("/restaurant/qr-remote-access/mode", SetModeAsync)
            .RequireAuthorization("restaurant.menu.manage");
        // Tek adımda kurulum (setup + cloud-setup + base_url sabitleme).
        app.MapPost("/restaurant/qr-remote-access/quick-setup", QuickSetupAsync)
            .RequireAuthorization("restaurant.menu.manage");
        return app;
    }

    /// <summary>
    /// The success body of the cloud-identity call. CloudBaseUrl and DeviceSecret must both be
    /// non-blank before anything is saved.
    /// </summary>
    private sealed record CloudIdentityResponse(string CloudBaseUrl, string InstallationId, string TenantId, string DeviceSecret);

    /// <summary>
    /// The error body the provisioning service may send with a non-success status. It is parsed
    /// only when the body is not blank, and any parse failure is ignored.
    /// </summary>
    private sealed record ProvisioningError(string Message, string Code);

    /// <summary>
    /// Tek adımda kurulum: bulut zaten yapılandırılmışsa özet döner; değilse gerekirse önce tünel kurulur,
    /// ardından bulut kimliği alınır. Bulut kurulamazsa yanıt cloudWarning ile döner.
    /// </summary>
    private static async Task<IResult> QuickSetupAsync(
        QrRemoteAccessSetupRequest? request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IPatronInstallationService installations,
        IPatronProvisioningClient provisioningClient,
        PatronProvisioningOptions provisioningOptions,
        SqlDialect dialect,
        IPatronTunnelTokenStore tunnelTokenStore,
        IPatronInstallationMetadataStore metadataStore,
        IPatronSharedSecretProtector protector,
        IPatronAuditService audit,
        CloudSyncSettingsStore cloudSettings,
        IInstallationIdentityService identity,
        IHttpClientFactory httpFactory,
        SiteAddressStore sites,
        TimeProvider clock,
        HttpContext http,
        CancellationToken ct)
    {
        // The 403 body keeps the same message/code shape as the other handlers' errors, so the
        // client can show it the same way.
        if (!Permissions.Has(user, "tenant.manage"))
        {
            return Results.Json(
                new { message = "Bu adım için yönetici yetkisi gerekir (tenant.manage).", code = "TENANT_MANAGE_REQUIRED" },
                statusCode: 403);
        }
        // The scope supplies the branch whose base_url row is read and written, and the tenant
        // used as a fallback actor in audit entries.
        var scope = AuthenticatedScope.From(user);

        // Zaten bulut modunda mıyız? true → kurulum atlanır (mevcut base_url korunur), özet QR adreslerini döner.
        var cloud = await cloudSettings.GetAsync(ct);
        // When cloud sync is already configured, nothing is provisioned. alreadyConfigured is true
        // unless base_url had to be seeded in this call.
        if (IsCloudConfigured(cloud))
        {
            var info = await installations.GetInfoAsync(ct);
            var existingBase = await ReadBaseUrlAsync(factory, scope.BranchId, ct);
            var setBase = false;
            if (string.IsNullOrWhiteSpace(existingBase))
            {
                // Bulut yapılandırılmış ama base_url hiç kurulmamış. Mevcut değeri ezmek güvenli değil;
                // yalnızca BOŞSA hazır bir adresle tohumla.
                var serving = PatronTunnelState.ServingHostname(info);
                // Seeding prefers the hostname the tunnel is actually serving, and otherwise uses
                // the cloud base URL. A trailing slash is trimmed, so Describe's exact comparison
                // still yields "cloud".
                existingBase = serving != null ? $"https://{serving}" : cloud.BaseUrl.TrimEnd('/');
                await SetBaseUrlAsync(factory, scope.BranchId, existingBase, clock, ct);
                setBase = true;
            }
            var descBefore = Describe(info, existingBase, provisioningOptions.IsConfigured, cloud, null, sites.Current?.BaseUrl);
            return QuickResult(descBefore, null, null, alreadyConfigured: !setBase);
        }

        var before = await installations.GetInfoAsync(ct);
        var metadata = await metadataStore.TryReadAsync(ct);
        // These checks match CloudSetupAsync's TUNNEL_REQUIRED precondition, plus an enabled,
        // unsuspended installation with a hostname. When all of them hold, tunnel provisioning is
        // skipped and the flow goes straight to the cloud step.
        var hasCloudIdentity =
            !string.IsNullOrWhiteSpace(before?.Hostname) && before is { PatronAppEnabled: true, Suspended: false }
            && metadata is not null
            && !string.IsNullOrWhiteSpace(metadata.ProvisioningApiBaseUrl)
            && !string.IsNullOrWhiteSpace(metadata.ProtectedInstallationApiKey);

        // 1) İlk kurulum/onarım: tüneli kur. Hazır cihaz için tünel olmadan doğrudan buluta geçilir.
        if (!hasCloudIdentity)
        {
            // ForceTunnelReissue is false here, so quick setup does not force a new tunnel. When
            // the request has no store name, SetupAsync falls back to the branch name.
            var tunnelSetup = await SetupAsync(
                new QrRemoteAccessSetupRequest(request?.StoreName, false), user, factory, installations,
                provisioningClient, provisioningOptions, dialect, tunnelTokenStore, metadataStore, protector,
                audit, cloudSettings, sites, clock, ct);
            // Only a result reporting status 200 continues. Anything else, such as SetupAsync's
            // 503 or a provisioning error, goes back to the client unchanged.
            if (tunnelSetup is not (IStatusCodeHttpResult { StatusCode: StatusCodes.Status200OK }))
                return tunnelSetup; // hata — istemci gerçek nedeni gösterir
        }

        // 2) Buluta geç. Başarısızlıkta HTTP 200 ama cloudWarning'li döner.
        var cloudSetup = await CloudSetupAsync(user, factory, installations, provisioningOptions, metadataStore,
            protector, identity, cloudSettings, httpFactory, audit, sites, clock, http, ct);
        string? warning = null;
        string? warningCode = null;
        if (cloudSetup is not (IStatusCodeHttpResult { StatusCode: StatusCodes.Status200OK }))
        {
            // A failed cloud step does not fail the request. Its message and code are taken from
            // the error result and returned as cloudWarning, with fixed fallbacks when the result
            // carries neither.
            var (msg, code) = ReadError(cloudSetup);
            warning = msg ?? "Bulut menü kurulamadı; QR'lar mağaza tüneline işaret ediyor.";
            warningCode = code ?? "CLOUD_SETUP_FAILED";
        }

        // 3) Bulut kurulamadıysa ve base_url boşsa QR'lar mağaza tüneline yönlendirilir.
        var after = await installations.GetInfoAsync(ct);
        // The tunnel fallback applies only when the cloud step failed and a hostname exists. If
        // SetupAsync already wrote base_url, the null check below leaves it untouched.
        var tunnelUp = warning != null && !string.IsNullOrWhiteSpace(after?.Hostname);
        if (tunnelUp
            && await ReadBaseUrlAsync(factory, scope.BranchId, ct) is null)
        {
            await SetBaseUrlAsync(factory, scope.BranchId, $"https://{after!.Hostname}", clock, ct);
        }

        // Everything is read again after the steps, so the response shows what was saved rather
        // than what was attempted.
        var baseNow = await ReadBaseUrlAsync(factory, scope.BranchId, ct);
        var provisioning = provisioningOptions.IsConfigured;
        var cloudNow = await cloudSettings.GetAsync(ct);
        var descAfter = Describe(after, baseNow, provisioning, cloudNow, null, sites.Current?.BaseUrl);
        return QuickResult(descAfter, warning, warningCode, alreadyConfigured: false);
    }

    /// <summary>Bulut eşitleme etkin mi ve adres ile cihaz anahtarı dolu mu?</summary>
    private static bool IsCloudConfigured(CloudSyncSettings? cloud) =>
        cloud is { Enabled: true } && !string.IsNullOrWhiteSpace(cloud.BaseUrl) && !string.IsNullOrWhiteSpace(cloud.DeviceSecret);

    /// <summary>
    /// Returns null both when the branch has no row and when its base_url is null. Callers treat
    /// both cases as unset.
    /// </summary>
    private static async Task<string?> ReadBaseUrlAsync(IDbConnectionFactory factory, string branchId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_url FROM restaurant_qr_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, cancellationToken: ct));
    }

    /// <summary>Quick-setup yanıtı = temel özet (Describe) + cloudWarning/cloudWarningCode + alreadyConfigured.</summary>
    private static IResult QuickResult(object status, string? cloudWarning, string? cloudWarningCode, bool alreadyConfigured)
    {
        // Describe returns an anonymous object, so it is turned into a JsonObject to append the
        // three quick-setup fields without defining a new type.
        var obj = System.Text.Json.JsonSerializer.SerializeToNode(status)!.AsObject();
        obj["cloudWarning"] = cloudWarning;
        obj["cloudWarningCode"] = cloudWarningCode;
        obj["alreadyConfigured"] = alreadyConfigured;
        return Results.Json(obj);
    }

    /// <summary>
    /// Recovers message and code from an error result created with Results.Json or
    /// Results.BadRequest. A result without a value gives (null, null).
    /// </summary>
    private static (string? Message, string? Code) ReadError(IResult result)
    {
        if (result is not IValueHttpResult { Value: { } value })
            return (null, null);
        try
        {
            // The error objects use lowercase property names, which default serialization keeps,
            // so "message" and "code" are found. A non-string value makes GetValue throw, and the
            // catch turns that into (null, null).
            var obj = System.Text.Json.JsonSerializer.SerializeToNode(value) as System.Text.Json.Nodes.JsonObject;
            return (obj?["message"]?.GetValue<string?>(), obj?["code"]?.GetValue<string?>());
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// A read-only status call. It is the only caller that passes lastPublishedAt to Describe, so
    /// the setup responses leave that field null.
    /// </summary>
    private static async Task<IResult> GetStatusAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IPatronInstallationService installations,
        PatronProvisioningOptions provisioningOptions,
        CloudSyncSettingsStore cloudSettings,
        SiteAddressStore sites,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var info = await installations.GetInfoAsync(ct);

        using var conn = factory.Create();
        conn.Open();
        var baseUrl = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_url FROM restaurant_qr_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, cancellationToken: ct));
        var cloud = await cloudSettings.GetAsync(ct);
        // Reuses the connection already opened for the base_url query.
        var lastPublishedAt =
            await QrMenuCloudPublisher.LoadLastPublishedAtAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
        return Results.Ok(Describe(info, baseUrl, provisioningOptions.IsConfigured, cloud, lastPublishedAt, sites.Current?.BaseUrl));
    }

    private static object Describe(
        PatronInstallationInfo? info,
        string? baseUrl,
        bool provisioningConfigured,
        CloudSyncSettings? cloud,
        DateTimeOffset? lastPublishedAt = null,
        string? siteUrl = null)
    {
        // A blank hostname counts as absent, so neither tunnelUrl nor the "tunnel" mode can come
        // from one.
        var hostname = string.IsNullOrWhiteSpace(info?.Hostname) ? null : info!.Hostname;
        var tunnelStatus = info?.TunnelStatus;
        // The status must match a whole word, case-insensitively. "Connected" or "OK" counts, but
        // "unhealthy" does not, because no word boundary comes before "healthy" inside it.
        var hasTunnel = hostname is not null && tunnelStatus is not null
                        && Regex.IsMatch(tunnelStatus, @"\b(?:healthy|connected|ok|running)\b", RegexOptions.IgnoreCase);
        string? tunnelUrl = hostname is null ? null : $"https://{hostname}";
        // Separate from hasTunnel: this depends only on whether ServingHostname returns a host,
        // not on the status text.
        var hasTunnelService = PatronTunnelState.ServingHostname(info) is not null;

        var cloudConfigured = cloud is { Enabled: true }
            && !string.IsNullOrWhiteSpace(cloud.BaseUrl)
            && !string.IsNullOrWhiteSpace(cloud.DeviceSecret);
        string? cloudUrl = cloudConfigured ? cloud!.BaseUrl.TrimEnd('/') : null;

        var mode = baseUrl is null ? "none"
            : cloudUrl is not null && string.Equals(baseUrl, cloudUrl, StringComparison.OrdinalIgnoreCase) ? "cloud"
            : tunnelUrl is not null && string.Equals(baseUrl, tunnelUrl, StringComparison.OrdinalIgnoreCase) ? "tunnel"
            : "custom";
        // The cloud counts as usable when QR codes point at it, or when they point at a tunnel
        // address that no service is serving. Only then is siteUrl exposed.
        var usableCloud = cloudConfigured && (mode == "cloud" || (mode == "tunnel" && !hasTunnelService));

        return new
        {
            provisioningConfigured,
            installed = info is { PatronAppEnabled: true, Suspended: false },
            hostname,
            tunnelUrl,
            tunnelStatus,
            gatewayStatus = info?.GatewayStatus,
            agentStatus = info?.AgentStatus,
            lastHeartbeatAt = info?.LastHeartbeatAt,
            lastError = info?.LastError,
            hasTunnel,
            baseUrl,
            // QR base_url tünel adresine işaret ediyorsa mobilde hazır sayılır.
            mobileReady = tunnelUrl is not null && string.Equals(baseUrl, tunnelUrl, StringComparison.OrdinalIgnoreCase),
            hasTunnelService,
            cloudConfigured,
            cloudBaseUrl = cloudUrl,
            derivedMode = mode,
            // Site adresi yalnız bulut adresi kullanılabilirken döner.
            siteUrl = usableCloud ? siteUrl : null,
            configuredSiteUrl = siteUrl,
            lastPublishedAt,
        };
    }

    /// <summary>Provisioning'den <c>cloud-identity</c> alır, bulut eşitleme ayarlarını kaydeder ve QR base_url'yi
    /// bulut adresine çevirir; kurulum anahtarı ve cihaz secret'ı istemciye dönmez.</summary>
    private static async Task<IResult> CloudSetupAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IPatronInstallationService installations,
        PatronProvisioningOptions provisioningOptions,
        IPatronInstallationMetadataStore metadataStore,
        IPatronSharedSecretProtector protector,
        IInstallationIdentityService identity,
        CloudSyncSettingsStore cloudSettings,
        IHttpClientFactory httpFactory,
        IPatronAuditService audit,
        SiteAddressStore sites,
        TimeProvider clock,
        HttpContext httpContext,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);

        // Bulut eşitleme zaten yapılandırılmışsa cloud-identity yeniden istenmez; mevcut adres QR base_url olarak yazılır.
        var metadata = await metadataStore.TryReadAsync(ct);
        var existing = await cloudSettings.GetAsync(ct);
        // These are the same three conditions as IsCloudConfigured. On this path no provisioning
        // request is made and no installation key is needed, so it also works when tunnel metadata
        // is missing.
        if (existing is { Enabled: true } && !string.IsNullOrWhiteSpace(existing.BaseUrl) && !string.IsNullOrWhiteSpace(existing.DeviceSecret))
        {
            var existingInstall = await identity.EnsureInstallationAsync(ct);
            var syncUrl = existing.BaseUrl.TrimEnd('/');
            await SetBaseUrlAsync(factory, scope.BranchId, syncUrl, clock, ct);
            // Metadata may be null on this path, so the audited installation ID falls back to the
            // one from the local identity service.
            var installationNow = metadata?.InstallationId ?? existingInstall.InstallationId;
            var actorInstallation = await installations.GetCurrentTenantIdAsync(ct);
            await audit.LogAsync(actorInstallation ?? scope.TenantId, installationNow, null, null, "qr.cloud.enable", "Installation", installationNow,
                null, new { CloudBaseUrl = syncUrl, existingInstall.InstallationId, Source = "cloud-sync" }, null, null, null, null, null, true, null, ct);

            var existingInfo = await installations.GetInfoAsync(ct);
            return Results.Ok(Describe(existingInfo, syncUrl, provisioningOptions.IsConfigured, existing, siteUrl: sites.Current?.BaseUrl));
        }

        // Bulut kimliği, tünel kurulumunun bıraktığı provisioning bilgileriyle istenir.
        if (metadata is null
            || string.IsNullOrWhiteSpace(metadata.ProvisioningApiBaseUrl)
            || string.IsNullOrWhiteSpace(metadata.ProtectedInstallationApiKey))
        {
            // Returns 409 because of the ordering rule: tunnel setup has to store the provisioning
            // URL and protected key before a cloud identity can be requested.
            return Results.Json(new { message = "Önce internet erişimini kurun (tünel); bulut kimliği o kurulum üzerinden verilir.", code = "TUNNEL_REQUIRED" }, statusCode: StatusCodes.Status409Conflict);
        }

        var install = await identity.EnsureInstallationAsync(ct);
        // When the identity service reports IsFallback, the handler returns 503 and sends nothing
        // to the provisioning service.
        if (install.IsFallback)
            return Results.Json(
                new { message = "Cihaz kimliği henüz hazır değil; birazdan tekrar deneyin.", code = "IDENTITY_NOT_READY" },
                statusCode: StatusCodes.Status503ServiceUnavailable);

        // Kurulum API anahtarı yalnız yerelde DPAPI ile çözülür ve istemciye dönmez.
        string installationApiKey;
        try
        {
            // Any failure to unprotect the stored key is reported as 409, asking the user to
            // repair the connection, because no usable bearer token exists.
            installationApiKey = protector.Unprotect(metadata.ProtectedInstallationApiKey);
        }
        catch
        {
            return Results.Json(new { message = "Kurulum anahtarı çözülemedi; 'Bağlantıyı onar' ile yeniden kurun.", code = "API_KEY_UNREADABLE" }, statusCode: StatusCodes.Status409Conflict);
        }

        var http = httpFactory.CreateClient();
        // This 30-second limit applies to this client only. When it expires, the call throws
        // TaskCanceledException, which is handled below.
        http.Timeout = TimeSpan.FromSeconds(30);
        using var req = new HttpRequestMessage(
            HttpMethod.Post,
            $"{metadata.ProvisioningApiBaseUrl!.TrimEnd('/')}/api/v1/patron/installations/{Uri.EscapeDataString(metadata.InstallationId)}/cloud-identity");
        req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", installationApiKey);
        req.Content = JsonContent.Create(new { installFingerprint = install.DeviceFingerprintHash, installationId = install.InstallationId });

        CloudIdentityResponse? body;
        try
        {
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                string? mesajRaw = null;
                // Reading the body and parsing it as an error are each best-effort. An unreadable
                // or non-JSON body leaves err null, and the generic message with the HTTP status
                // is used.
                try { mesajRaw = await resp.Content.ReadAsStringAsync(ct); } catch (Exception) { }
                ProvisioningError? err = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(mesajRaw))
                        err = System.Text.Json.JsonSerializer.Deserialize<ProvisioningError>(mesajRaw, ProvisioningJson);
                }
                catch (Exception) { }
                // The raw body excerpt is logged only when no error code was parsed. For example,
                // a JSON error with a code logs that code and "-" for the body. The trace
                // identifier links the log line to the client request.
                httpContext.RequestServices.GetRequiredService<ILogger<Program>>()
                    .LogWarning("LC_QR_CLOUD_SETUP: provisioning durum={Status} kod={Code} gövde={Body} rid={Rid}",
                        (int)resp.StatusCode, string.IsNullOrWhiteSpace(err?.Code) ? "-" : err!.Code, err?.Code is { Length: > 0 } ? "-" : ShortBody(mesajRaw), httpContext.TraceIdentifier);
                // Any non-success status from provisioning becomes 502, passing provisioning's own
                // message and code through when it sent them.
                return Results.Json(
                    new
                    {
                        message = err?.Message ?? $"Bulut kimliği alınamadı (HTTP {(int)resp.StatusCode}).",
                        code = err?.Code ?? "CLOUD_IDENTITY_FAILED",
                    },
                    statusCode: StatusCodes.Status502BadGateway);
            }
            body = await resp.Content.ReadFromJsonAsync<CloudIdentityResponse>(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return Results.Json(
                new { message = "Merkezî provisioning servisine ulaşılamadı.", code = "PROVISIONING_UNREACHABLE", detail = ex.GetType().Name },
                statusCode: StatusCodes.Status502BadGateway);
        }

        // Cloud settings are saved only when both the URL and the secret are present, so a partial
        // identity is not stored.
        if (body is null || string.IsNullOrWhiteSpace(body.CloudBaseUrl) || string.IsNullOrWhiteSpace(body.DeviceSecret))
            return Results.Json(new { message = "Bulut kimliği eksik döndü.", code = "CLOUD_IDENTITY_EMPTY" }, statusCode: StatusCodes.Status502BadGateway);

        var cloudUrl = body.CloudBaseUrl.TrimEnd('/');
        // Settings are saved before base_url is switched. If the base_url write fails, QR codes
        // keep their previous address.
        await cloudSettings.SaveAsync(true, cloudUrl, body.DeviceSecret, ct);
        await SetBaseUrlAsync(factory, scope.BranchId, cloudUrl, clock, ct);
        var installationId =
            await installations.GetCurrentTenantIdAsync(ct)
            ?? scope.TenantId;
        await audit.LogAsync(installationId, metadata.InstallationId, null, null,
            "qr.cloud.enable", "Installation", metadata.InstallationId, null,
            new { CloudBaseUrl = cloudUrl, install.InstallationId }, null, null, null, null, null,
            true, null, ct);

        var info = await installations.GetInfoAsync(ct);
        // Cloud settings are read again so the response reflects the values just saved.
        return Results.Ok(Describe(info, cloudUrl, provisioningOptions.IsConfigured, await cloudSettings.GetAsync(ct), siteUrl: sites.Current?.BaseUrl));
    }

    /// <summary>
    /// QR menü adresi modunu (<c>cloud | tunnel</c>) seçer. Seçilen yol kurulmamışsa ya da mod geçersizse 400 döner.
    /// </summary>
    private static async Task<IResult> SetModeAsync(
        QrRemoteAccessModeRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IPatronInstallationService installations,
        PatronProvisioningOptions provisioningOptions,
        CloudSyncSettingsStore cloudSettings,
        SiteAddressStore sites,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var info = await installations.GetInfoAsync(ct);
        var cloud = await cloudSettings.GetAsync(ct);

        // The mode is trimmed and lowercased, so " Cloud " is accepted. A null mode becomes empty
        // and fails as invalid.
        var requested = (request.Mode ?? string.Empty).Trim().ToLowerInvariant();
        // On this path, cloud mode needs only Enabled and a BaseUrl. Tunnel mode needs a non-blank
        // hostname, and any other value gives null.
        var desired = requested switch
        {
            "cloud" => cloud is { Enabled: true } && !string.IsNullOrWhiteSpace(cloud.BaseUrl)
                ? cloud.BaseUrl.TrimEnd('/')
                : null,
            "tunnel" => string.IsNullOrWhiteSpace(info?.Hostname) ? null : $"https://{info!.Hostname}",
            _ => null,
        };

        if (desired is null)
        {
            // The message tells a known but not yet set up mode apart from an unknown one, while
            // the code is MODE_UNAVAILABLE in both cases. "custom" cannot be chosen here.
            var unavailableMessage = requested is "cloud" or "tunnel" ? "Bu yol henüz kurulmadı." : "Geçersiz mod.";
            return Results.BadRequest(new { message = unavailableMessage, code = "MODE_UNAVAILABLE" });
        }

        // Tünel modu yalnız patron tüneli gerçekten servis ediliyorsa seçilebilir.
        if (requested == "tunnel" && PatronTunnelState.ServingHostname(info) is null)
            return Results.BadRequest(new { message = "Patron tüneli etkin değil. Önce Patron erişimini yeniden açın.", code = "TUNNEL_NOT_ACTIVE" });

        // The response uses the info and cloud settings read before the write, together with the
        // new base_url.
        await SetBaseUrlAsync(factory, scope.BranchId, desired, clock, ct);
        return Results.Ok(Describe(info, desired, provisioningOptions.IsConfigured, cloud, siteUrl: sites.Current?.BaseUrl));
    }

    private static async Task SetBaseUrlAsync(IDbConnectionFactory factory, string branchId, string baseUrl, TimeProvider clock, CancellationToken ct)
    {
        // The timestamp is stored as text in round-trip format, with its offset.
        var now = clock.GetUtcNow().ToString("O");
        using var conn = factory.Create();
        conn.Open();
        // An update followed by an insert only when no row matched, so a branch gets its row on
        // its first write.
        var affected = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_settings SET base_url=@BaseUrl, updated_at=@Now WHERE branch_id=@BranchId",
            new { BaseUrl = baseUrl, Now = now, BranchId = branchId }, cancellationToken: ct));
        if (affected == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_qr_settings (branch_id, base_url, updated_at) VALUES (@BranchId, @BaseUrl, @Now)",
                new { BranchId = branchId, BaseUrl = baseUrl, Now = now }, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Prepares a response body for logging. A blank body becomes "(boş)", and control characters
    /// such as newlines become spaces, so the entry stays on one line. A body longer than 120
    /// characters is cut to 120 plus an ellipsis, so a 300-character body logs 121 characters.
    /// </summary>
    internal static string ShortBody(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "(boş)";
        var s = new string(raw.Trim().Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        return s.Length > 120 ? s[..120] + "…" : s;
    }

    /// <summary>URL geçerli ve mutlaksa host'u verilen host ile aynı mı?</summary>
    internal static bool HasHost(string? url, string host) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u)
        && string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase);

    private static async Task<IResult> SetupAsync(
        QrRemoteAccessSetupRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        IPatronInstallationService installations,
        IPatronProvisioningClient provisioningClient,
        PatronProvisioningOptions provisioningOptions,
        SqlDialect dialect,
        IPatronTunnelTokenStore tunnelTokenStore,
        IPatronInstallationMetadataStore metadataStore,
        IPatronSharedSecretProtector protector,
        IPatronAuditService audit,
        CloudSyncSettingsStore cloudSettings,
        SiteAddressStore sites,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Checked before any database or remote work. Without a provisioning configuration, the
        // handler returns 503 at once.
        if (!provisioningOptions.IsConfigured)
        {
            return Results.Json(
                new { message = "Merkezi Provisioning API yapılandırılmamış — internet erişimi bu kurulumda kurulamaz.", code = "PROVISIONING_NOT_CONFIGURED" },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        using var conn = factory.Create();
        conn.Open();

        // Adres adı varsayılanı: istemci göndermediyse branch adı, olmadı "magaza".
        var storeName = request?.StoreName?.Trim();
        // Falls back to the branch's name, and to "magaza" if the branch row is missing or its
        // name is null.
        if (string.IsNullOrWhiteSpace(storeName))
        {
            var branchName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT name FROM branches WHERE id=@BranchId", new { scope.BranchId }, cancellationToken: ct));
            storeName = branchName ?? "magaza";
        }
        // The slug comes from the final store name, so a default name yields a matching slug.
        var storeSlug = Slugify(storeName);

        // 1) Patron erişimi etkin değilse önce etkinleştirilir.
        var info = await installations.GetInfoAsync(ct);
        // Enabling runs when there is no installation, when it is disabled, or when it is
        // suspended. The enable is audited with the tenant fallback, and info is replaced by the
        // enabled installation.
        if (info is null || !info.PatronAppEnabled || info.Suspended)
        {
            var (enabled, installationForEnable) = await installations.EnableAsync(storeName, string.Empty, ct);
            info = enabled;
            var installationIdNow = await installations.GetCurrentTenantIdAsync(ct);
            var actorInstallation = installationIdNow ?? scope.TenantId;
            await audit.LogAsync(actorInstallation, info.InstallationId, null, null, "qr.remote_access.enable", "Installation", info.InstallationId,
                null, new { StoreName = storeName }, null, null, null, null, null, true, null, ct);
        }

        // ProvisionCoreAsync does the actual tunnel provisioning. Its result is returned as-is
        // unless it succeeds with a hostname.
        var result = await PatronInternalEndpointRouteBuilderExtensions.ProvisionCoreAsync(
            new PatronProvisionRequest(storeName, storeSlug, request?.ForceTunnelReissue ?? false), 
            installations,
            provisioningClient,
            provisioningOptions,
            dialect,
            tunnelTokenStore,
            metadataStore,
            protector,
            audit, ct);
        var after = await installations.GetInfoAsync(ct);
        // base_url is touched, and the answer built with Describe, only after a 200 with a
        // hostname present. Any other result, including a 200 without a hostname, passes through
        // unchanged.
        if (result is (IStatusCodeHttpResult { StatusCode: StatusCodes.Status200OK })
            && after is not null && !string.IsNullOrWhiteSpace(after.Hostname))
        {
            var cloud = await cloudSettings.GetAsync(ct);
            var baseUrl = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_url FROM restaurant_qr_settings WHERE branch_id=@BranchId",
                new { scope.BranchId }, cancellationToken: ct));

            // base_url yalnız boşsa ya da eski bir tünel adresine işaret ediyorsa yeni tünele taşınır.
            if (ShouldMoveBaseUrlToTunnel(baseUrl, after.Hostname, cloud?.BaseUrl, sites.Current?.BaseUrl))
            {
                baseUrl = $"https://{after.Hostname}";
                await SetBaseUrlAsync(factory, scope.BranchId, baseUrl, clock, ct);
            }
            var provisioning = provisioningOptions.IsConfigured;
            return Results.Ok(Describe(after, baseUrl, provisioning, cloud, siteUrl: sites.Current?.BaseUrl));
        }
        return result;
    }

    /// <summary>
    /// QR base_url'nin tünel adresine taşınıp taşınmayacağına karar verir: boşsa evet. Aksi halde yalnız kök yolda
    /// duran, tünel/bulut/site host'una işaret etmeyen ve aynı tünel alan adında "-patron" etiketli başka bir
    /// host'a işaret eden bir https adresi taşınır.
    /// </summary>
    internal static bool ShouldMoveBaseUrlToTunnel(string? current, string hostname, string? cloudUrl, string? siteUrl)
    {
        // A blank current value always moves to the new tunnel.
        if (string.IsNullOrWhiteSpace(current)) return true;

        // A relative, unparseable or non-https address is treated as deliberate and kept.
        if (!Uri.TryCreate(current.Trim(), UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
        // An address with a path, such as one ending in "/menu", counts as custom and stays.
        if (u.AbsolutePath != "/" && u.AbsolutePath != "") return false;
        // The address stays if it already points at the new tunnel, the cloud host or the site
        // host.
        if (string.Equals(u.Host, hostname, StringComparison.OrdinalIgnoreCase)
            || HasHost(cloudUrl, u.Host)
            || HasHost(siteUrl, u.Host))
            return false;

        // Moves only a previous tunnel under the same base domain. If TunnelBaseDomain yields D
        // for the new hostname, a host "old-patron." + D is moved, while "old." + D or a host
        // under another domain stays.
        var suffix = PatronInternalEndpointRouteBuilderExtensions.TunnelBaseDomain(hostname);
        var dot = u.Host.IndexOf('.');
        // The check dot > 0 ensures a non-empty first label. An empty suffix never matches.
        return suffix.Length > 0 && dot > 0
               && string.Equals(u.Host[(dot + 1)..], suffix, StringComparison.OrdinalIgnoreCase)
               && u.Host[..dot].EndsWith(TunnelLabelSuffix, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<IResult> TestAsync(IPatronInstallationService installations, IHttpClientFactory httpFactory, CancellationToken ct)
    {
        var info = await installations.GetInfoAsync(ct);
        if (info is null || string.IsNullOrWhiteSpace(info.Hostname))
            return Results.Json(new { message = "İnternet adresi henüz atanmamış.", code = "QR_NO_HOSTNAME" }, statusCode: StatusCodes.Status409Conflict);

        var http = httpFactory.CreateClient();
        // The test uses a shorter 15-second limit than the provisioning call.
        http.Timeout = TimeSpan.FromSeconds(15);

        var baseUrl = $"https://{info.Hostname}";
        // The probes run one after the other against the public hostname: the health endpoint
        // first, then the QR menu page.
        var (healthOk, healthDetail) = await PatronInternalEndpointRouteBuilderExtensions.ProbeAsync(http, $"{baseUrl}/health/live", ct);
        var (qrMenuOk, qrMenuDetail) = await PatronInternalEndpointRouteBuilderExtensions.ProbeAsync(http, $"{baseUrl}/qr-menu/", ct);
        // The message names the first failing probe. A failed health probe points at the tunnel or
        // gateway, and a failed menu probe means the tunnel works but the page is not served.
        var message = !healthOk
            ? $"Tünel/Gateway'e ulaşılamıyor ({healthDetail}). cloudflared servisi ve DrabenoPatronGateway çalışıyor mu?"
            : !qrMenuOk
                ? $"Tünel çalışıyor ama QR menü sayfası sunulmuyor ({qrMenuDetail})."
                : "Bağlantı sağlıklı — QR menü internetten sunuluyor.";
        // Probe failures still return 200 with passed set to false. Only a missing hostname gives
        // an error status.
        return Results.Ok(new
        {
            passed = healthOk && qrMenuOk,
            healthOk, qrMenuOk,
            hostname = info.Hostname, baseUrl,
            message,
        });
    }

    internal static string Slugify(string name)
    {
        var map = new Dictionary<char, string>
        {
            ['ç'] = "c", ['ğ'] = "g", ['ı'] = "i", ['ö'] = "o", ['ş'] = "s", ['ü'] = "u",
            ['Ç'] = "c", ['Ğ'] = "g", ['İ'] = "i", ['Ö'] = "o", ['Ş'] = "s", ['Ü'] = "u",
        };
        var sb = new System.Text.StringBuilder();
        // FormD decomposition splits accented letters into a base letter plus combining marks. For
        // example, "Çiçek Evi" yields C, cedilla, i, c, cedilla, e, k, space, E, v, i, which
        // becomes "cicek-evi". The map handles characters with no decomposition, such as dotless
        // ı.
        var normalized = name.Trim().Normalize(System.Text.NormalizationForm.FormD);
        foreach (var ch in normalized)
        {
            if (map.TryGetValue(ch, out var replacement)) { sb.Append(replacement); continue; }
            // Combining marks left by decomposition are dropped, leaving only the base letter.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            var lower = char.ToLowerInvariant(ch);
            // Only ASCII letters and digits are kept. Whitespace, '-' and '_' become '-', and
            // other punctuation is dropped.
            if (lower is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(lower);
            else if (char.IsWhiteSpace(ch) || ch is '-' or '_') sb.Append('-');
        }
        // Runs of dashes collapse and edge dashes are trimmed. For example, "A & B" becomes
        // "a--b", then "a-b". A name with nothing usable, such as "!!!", falls back to "magaza".
        var slug = Regex.Replace(sb.ToString(), "-{2,}", "-").Trim('-');
        return slug.Length == 0 ? "magaza" : slug;
    }
}
