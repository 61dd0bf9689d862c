/*
 * Maps two groups of HTTP endpoints for the Patron app, a separate app whose users manage this
 * local installation. One group, under the `tenant.manage` policy, enables, disables and
 * provisions the installation and its tunnel. The other group serves the gateway and agent,
 * guarded by a service filter, and covers login, sessions, the dashboard, catalog reads, product
 * creation, price changes and stock entries. Most data handlers first build a
 * tenant/branch/warehouse scope from the X-Patron-User-Id header and installation defaults. Writes
 * wrap domain calls in idempotency begin/complete/release steps, followed by audit entries.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CentralCatalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Sites;
using Drabeno.LocalCore.Bridge;
using Drabeno.Patron.Shared;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Restaurant;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Primitives;

namespace Drabeno.LocalCore.Patron;

/// <summary>
/// Static extension host: every handler is a private or internal static method bound by delegate,
/// and the framework injects its parameters per request. No instance state is kept; shared values
/// are the read-only constants below.
/// </summary>
public static class PatronInternalEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Only used to compute the access-token expiry reported in the login outcome: now plus 30
    /// minutes. It is not passed to the session service.
    /// </summary>
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Passed to both session creation at login and refresh-token rotation, so each rotation grants
    /// a fresh 30-day window.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    /// <summary>
    /// The only VAT rates the Patron flows accept, in basis points: create-product validation, the
    /// new-product default and central-catalog suggestions all check membership in this array.
    /// </summary>
    private static readonly int[] PatronVatRatesBp = [0, 100, 1000, 2000];

    /// <summary>
    /// All fields except the success flag and code are null, so a failed login carries no user or
    /// token data. The status is 401 even for the PATRON_DISABLED case.
    /// </summary>
    internal static IResult PatronLoginFailure(string code, string message) =>
        Results.Json(new PatronLoginOutcome(false, code, null, null, null, null, null, false, null), statusCode: 401);

    /// <summary>
    /// Upper bound for the product list page size; ListProductsAsync clamps requested sizes into
    /// 1..100.
    /// </summary>
    private const int MaxProductPageSize = 100;

    /// <summary>
    /// Inclusive upper bound on sale and purchase prices in minor units, checked only when creating
    /// a product.
    /// </summary>
    private const long MaxMoneyMinor = 100_000_000_000_000L;

    /// <summary>
    /// Version tag that every product cursor must start with. DecodeProductCursor treats a cursor
    /// without it as absent and returns the first page.
    /// </summary>
    private const string ProductCursorPrefix = "n1.";

    internal const string CategoryFilterSql = "(@CategoryId IS NULL OR p.category_id=@CategoryId OR (@IncludeChildCategories=1 AND p.category_id IN (SELECT cc.id FROM categories cc WHERE cc.tenant_id=@TenantId AND cc.parent_id=@CategoryId AND cc.deleted_at IS NULL)))";

    private const string LowStockSql = """
        (p.critical_stock > 0
           AND EXISTS (SELECT 1 FROM stock_snapshots lss
                        WHERE lss.tenant_id=p.tenant_id AND lss.branch_id=@BranchId AND lss.product_id=p.id)
           AND COALESCE((SELECT SUM(lss.quantity) FROM stock_snapshots lss
                          WHERE lss.tenant_id=p.tenant_id AND lss.branch_id=@BranchId AND lss.product_id=p.id), 0)
               <= p.critical_stock)
        """;

    /// <summary>
    /// Must be called for the technical and data routes; the agent-only routes live in
    /// MapPatronAgentEndpoints, which a host calls separately.
    /// </summary>
    public static IEndpointRouteBuilder MapPatronInternalEndpoints(this IEndpointRouteBuilder app)
    {
        // The installation management routes need the tenant.manage authorization policy, unlike
        // the /internal/patron group below.
        var group = app.MapGroup("/technical/patron").RequireAuthorization("tenant.manage");

        group.MapGet("/installation", GetInstallationAsync);
        group.MapPost("/installation/enable", EnableAsync);
        group.MapPost("/installation/disable", DisableAsync);
        group.MapPost("/installation/rotate-secret", RotateSecretAsync);
        group.MapPost("/installation/reset-patron-password", ResetPatronPasswordAsync);
        group.MapPost("/installation/change-patron-email", ChangePatronEmailAsync);
        group.MapPost("/installation/provision", ProvisionAsync);
        group.MapPost("/installation/reopen-tunnel", ReopenTunnelAsync);
        group.MapPost("/installation/provisioning-complete", ProvisioningCompleteAsync);
        group.MapPost("/installation/test-connection", TestConnectionAsync);

        // AllowAnonymous removes the framework authorization requirement, so access to this group
        // rests on the PatronServiceAuthFilter endpoint filter that runs before each handler.
        var svc = app.MapGroup("/internal/patron").AllowAnonymous().AddEndpointFilter<PatronServiceAuthFilter>();

        svc.MapPost("/auth/login", LoginAsync);
        svc.MapPost("/auth/refresh", RefreshAsync);
        svc.MapPost("/auth/logout", LogoutAsync);
        svc.MapPost("/auth/logout-all", LogoutAllAsync);
        svc.MapPost("/auth/change-password", ChangePasswordAsync);

        svc.MapGet("/session/{sessionId}/validate", ValidateSessionAsync);
        svc.MapGet("/users/{patronUserId}/devices", ListDevicesAsync);

        svc.MapGet("/dashboard", GetDashboardAsync);
        svc.MapGet("/capabilities", GetCapabilitiesAsync);

        svc.MapGet("/categories", ListCategoriesAsync);
        svc.MapGet("/suppliers", ListSuppliersAsync);
        svc.MapGet("/products", ListProductsAsync);
        svc.MapGet("/products/{id}", GetProductAsync);
        svc.MapGet("/products/{id}/variants", ListProductVariantsAsync);
        svc.MapGet("/products/by-barcode/{barcode}", ResolveBarcodeAsync);
        svc.MapGet("/products/new-defaults", GetNewProductDefaultsAsync);
        svc.MapGet("/products/central-lookup/{barcode}", CentralLookupAsync);
        // Product creation is additionally gated by a license filter for the ModifyProducts
        // permission; the other catalog writes are not.
        svc.MapPost("/products", CreateProductAsync)
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));
        // Price changes carry QrMenuPublishTriggerFilter, as does bulk apply; preview and stock
        // entries do not.
        svc.MapPatch("/products/{id}/price", SetPriceAsync)
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        svc.MapPost("/products/bulk-price-preview", BulkPricePreviewAsync);
        svc.MapPost("/products/bulk-price-apply", BulkPriceApplyAsync)
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        svc.MapPost("/stock-entries", CreateStockEntryAsync);

        return app;
    }

    public static IEndpointRouteBuilder MapPatronAgentEndpoints(this IEndpointRouteBuilder app)
    {
        // Builds a second group with the same prefix and filter as in MapPatronInternalEndpoints.
        // The route sets do not overlap, so both mappers can be applied to the same app.
        var svc = app.MapGroup("/internal/patron").AllowAnonymous().AddEndpointFilter<PatronServiceAuthFilter>();

        svc.MapPost("/installation/hostname", SetHostnameAsync);
        svc.MapPost("/installation/heartbeat", HeartbeatAsync);

        // Ajanın site durumunu bu yerel uç noktadan okuması için.
        svc.MapGet("/site-state", GetSiteState);

        return app;
    }

    /// <summary>
    /// Reports a snapshot of connectivity and configuration flags. Every flag falls back to false
    /// rather than failing the request, so the response always returns 200.
    /// </summary>
    internal static IResult GetSiteState(SiteAddressStore sites, ICloudSyncRuntime runtime,
        IConfiguration config, IServiceProvider services)
    {
        // Cloud counts as reachable only when the runtime reports operational and a non-blank
        // device secret is present; any exception from the runtime leaves it false.
        var cloudReachable = false;
        try
        {
            var effective = runtime.Current();
            cloudReachable = effective.IsOperational && !string.IsNullOrWhiteSpace(effective.DeviceSecret);
        }
        catch (Exception)
        {
            cloudReachable = false;
        }

        // BridgeState is resolved optionally; when it is not registered, BridgeConnected is
        // reported as false.
        var bridgeState = services.GetService<BridgeState>();
        // A missing or unparsable Patron:LegacyRedirect value yields false; only a value
        // bool.TryParse accepts as true enables it.
        var legacyEnabled = bool.TryParse(config["Patron:LegacyRedirect"], out var lp) && lp;

        // True only when remote waiter access is enabled and its path equals "cloud" exactly
        // (ordinal, case-sensitive string equality).
        var configRemote = WaiterSurface.IsRemoteEnabled(config) && WaiterSurface.RemotePath(config) == "cloud";

        return Results.Ok(new
        {
            BaseUrl = sites.Current?.BaseUrl,
            CloudReachable = cloudReachable,
            BridgeConnected = bridgeState?.IsConnected ?? false,
            LegacyRedirect = legacyEnabled,
            WaiterRemoteCloud = configRemote,
        });
    }

    // Hostname'in ilk etiketi atılarak tünelin taban alan adı elde edilir.
    internal static string? TunnelBaseDomain(string hostname)
        => string.Join('.', hostname.Split('.').Skip(1));

    /// <summary>
    /// Returns 404 when the installation service has no info record, otherwise the info as-is.
    /// </summary>
    private static async Task<IResult> GetInstallationAsync(IPatronInstallationService installations, CancellationToken ct)
    {
        var info = await installations.GetInfoAsync(ct);
        return info is null ? Results.NotFound() : Results.Ok(info);
    }

    /// <summary>
    /// Enables the installation and, unless the current Patron password is kept, creates the Patron
    /// user with a temporary password. The raw service secret from EnableAsync is returned to the
    /// caller in the result.
    /// </summary>
    private static async Task<IResult> EnableAsync(
        PatronEnableRequest request,
        IPatronInstallationService installations,
        IPatronUserService users,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        // The email check only requires a non-blank value containing '@'; no further format
        // validation happens here.
        if (string.IsNullOrWhiteSpace(request.PatronEmail) || !request.PatronEmail.Contains('@'))
            return Results.BadRequest(new { error = "Geçerli bir e-posta adresi gerekli.", code = "INVALID_EMAIL" });

        // Geçici şifre verilmemişse ve kurulumdaki e-posta aynıysa mevcut Patron şifresi korunur.
        var current = await installations.GetInfoAsync(ct);
        // Example: the installation already has boss@shop and the request sends " Boss@Shop " with
        // no temporary password; the trimmed, case-insensitive match keeps the password and skips
        // user creation. Any other email requires a temporary password of at least 8 characters.
        var keepPassword = string.IsNullOrWhiteSpace(request.TemporaryPassword)
            && string.Equals(current?.PatronEmail, request.PatronEmail.Trim(), StringComparison.OrdinalIgnoreCase);
        if (!keepPassword && (string.IsNullOrWhiteSpace(request.TemporaryPassword) || request.TemporaryPassword.Length < 8))
            return Results.BadRequest(new { error = "Geçici şifre en az 8 karakter olmalıdır.", code = "INVALID_PASSWORD" });

        // Enable runs before the tenant lookup, so a tenant id that is still null afterwards
        // throws InvalidOperationException instead of returning an error result.
        var (info, rawSecret) = await installations.EnableAsync(request.StoreName, request.PatronEmail, ct);
        var tenantId = await installations.GetCurrentTenantIdAsync(ct)
            ?? throw new InvalidOperationException("Kurulum etkinleştirilmemiş.");

        // The null-forgiving operator is valid here because keepPassword false implies the length
        // check above passed on a non-blank password.
        if (!keepPassword)
            await users.CreateAsync(tenantId, info.InstallationId, request.PatronEmail, request.TemporaryPassword!, ct);

        // Info is re-read after enabling so the response and audit reflect stored values; if the
        // re-read returns null, the info from EnableAsync is used.
        info = await installations.GetInfoAsync(ct) ?? info;
        // LogAsync takes positional arguments; from their use in this file, the leading ones are
        // tenant, installation, user id, email, action, entity type, entity id, before value and
        // after value, followed by IP and user agent, with the success flag and error code just
        // before the token.
        await audit.LogAsync(tenantId, info.InstallationId, null, request.PatronEmail, "patron.installation.enable", "Installation", info.InstallationId, null,
            new { Hostname = info.Hostname, request.StoreName }, null, null, null, null, null, true, null, ct);

        return Results.Ok(new PatronEnableResult(info.InstallationId, rawSecret, info));
    }

    /// <summary>
    /// Suspends the installation or, with RemoveCompletely, revokes it, and audits the action only
    /// when a tenant id existed.
    /// </summary>
    private static async Task<IResult> DisableAsync(
        PatronDisableRequest request,
        IPatronInstallationService installations,
        IPatronAuditService audit,
        CloudSyncSettingsStore cloudSettings,
        CancellationToken ct)
    {
        // The tenant id is read before disabling and is only used to decide whether, and under
        // which tenant, the audit entry is written.
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        // Tamamen kaldırmada, bulut senkronu etkinse tünel iptali bulut adresine iletilir.
        var cloud = request.RemoveCompletely ? await cloudSettings.GetAsync(ct) : null;
        // The tunnel revocation target is the cloud base URL only when removal is complete, cloud
        // sync is enabled, and a non-blank device secret is stored; in every other case null is
        // passed.
        var tunnelRevocation = cloud is not null && cloud.Enabled && !string.IsNullOrWhiteSpace(cloud.DeviceSecret) ? cloud.BaseUrl : null;
        await installations.DisableAsync(request.RemoveCompletely, ct, tunnelRevocation);
        if (tenantId is not null)
            await audit.LogAsync(tenantId, null, null, null,
                request.RemoveCompletely ? "patron.installation.revoke" : "patron.installation.suspend",
                "Installation", null, null, null, null, null, null, null, null, true, null, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Rotates the service secret and returns the new value in the response body.
    /// </summary>
    private static async Task<IResult> RotateSecretAsync(IPatronInstallationService installations, CancellationToken ct)
    {
        var secret = await installations.RotateServiceSecretAsync(ct);
        return Results.Ok(new { serviceSecret = secret });
    }

    /// <summary>
    /// Resets the tenant's first Patron user's password and then revokes all of that user's
    /// sessions, so devices must sign in again with the new temporary password.
    /// </summary>
    private static async Task<IResult> ResetPatronPasswordAsync(
        PatronResetPasswordRequest request,
        IPatronInstallationService installations,
        IPatronUserService users,
        IPatronSessionService sessions,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        // A missing tenant means the installation is not enabled and yields 503 PATRON_DISABLED,
        // the same shape other handlers here use.
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is null) return Results.Json(new { error = "Kurulum etkin değil.", code = "PATRON_DISABLED" }, statusCode: 503);

        var user = await users.FindFirstForTenantAsync(tenantId, ct);
        if (user is null) return Results.NotFound(new { error = "Patron hesabı bulunamadı.", code = "PATRON_USER_NOT_FOUND" });

        await users.ResetPasswordAsync(user.Id, request.NewTemporaryPassword, ct);
        await sessions.RevokeAllSessionsAsync(tenantId, user.Id, ct);
        await audit.LogAsync(tenantId, user.InstallationId, user.Id, user.EmailNormalized,
            "patron.installation.reset_password", "PatronUser", user.Id, null, null, null, null, null, null, null,
            true, null, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Changes the email of the tenant's first Patron user. The audit entry stores the old
    /// normalized email as the before value and the trimmed, lower-cased new email as the after
    /// value.
    /// </summary>
    private static async Task<IResult> ChangePatronEmailAsync(
        PatronChangeEmailRequest request,
        IPatronInstallationService installations,
        IPatronUserService users,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        // Same minimal '@' check as in EnableAsync, done before any service call.
        if (string.IsNullOrWhiteSpace(request.NewEmail) || !request.NewEmail.Contains('@'))
            return Results.BadRequest(new { error = "Geçerli bir e-posta adresi gerekli.", code = "INVALID_EMAIL" });

        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is null) return Results.Json(new { error = "Kurulum etkin değil.", code = "PATRON_DISABLED" }, statusCode: 503);

        var user = await users.FindFirstForTenantAsync(tenantId, ct);
        if (user is null) return Results.NotFound(new { error = "Patron hesabı bulunamadı.", code = "PATRON_USER_NOT_FOUND" });

        // Captured before SetEmailAsync so the audit entry can record the previous address.
        var oldEmail = user.EmailNormalized;
        await users.SetEmailAsync(user.Id, request.NewEmail, ct);
        await audit.LogAsync(tenantId, user.InstallationId, user.Id, oldEmail,
            "patron.installation.change_email", "PatronUser", user.Id,
            new { Email = oldEmail }, new { Email = request.NewEmail.Trim().ToLowerInvariant() }, null, null, null, null, null,
            true, null, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Merkezî provisioning API'si üzerinden bu kurulum için tünel adresini ve anahtarını alır.
    /// </summary>
    private static async Task<IResult> ProvisionAsync(
        PatronProvisionRequest request,
        IPatronInstallationService installations,
        IPatronProvisioningClient provisioningClient,
        PatronProvisioningOptions provisioningOptions,
        SqlDialect dialect,
        IPatronTunnelTokenStore tunnelTokenStore,
        IPatronInstallationMetadataStore metadataStore,
        IPatronSharedSecretProtector protector,
        IPatronAuditService audit,
        CancellationToken ct) =>
            await ProvisionCoreAsync(request, installations, provisioningClient, provisioningOptions,
                dialect, tunnelTokenStore, metadataStore, protector, audit, ct);

    /// <summary>
    /// Etkin ama tünel adresi olmayan bir kurulum için servis sırrını yeniler ve tüneli
    /// zorunlu yeniden düzenlemeyle (<c>ForceTunnelReissue=true</c>) yeniden sağlar.
    /// </summary>
    private static async Task<IResult> ReopenTunnelAsync(
        PatronReopenTunnelRequest request,
        IPatronInstallationService installations,
        IPatronProvisioningClient provisioningClient,
        PatronProvisioningOptions provisioningOptions,
        SqlDialect dialect,
        IPatronTunnelTokenStore tunnelTokenStore,
        IPatronInstallationMetadataStore metadataStore,
        IPatronSharedSecretProtector protector,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        // Refuses with 503 when there is no installation record, the Patron app is disabled, or
        // the installation is suspended.
        var info = await installations.GetInfoAsync(ct);
        if (info is null || !info.PatronAppEnabled || info.Suspended)
            return Results.Json(new { error = "Patron uygulaması etkin değil; önce Patron'u etkinleştirin.", code = "PATRON_DISABLED" }, statusCode: 503);

        // Tünel zaten açıksa yeniden açılmaz.
        if (!string.IsNullOrWhiteSpace(info.Hostname))
            return Results.Conflict(new
            {
                error = "Tünel zaten açık.",
                code = "TUNNEL_NOT_CLOSED",
                hostname = info.Hostname,
            });

        // The service secret is rotated before provisioning, and this runs even if the
        // provisioning call that follows fails.
        await installations.RotateServiceSecretAsync(ct);

        // The slug falls back from the trimmed request slug to the stored slug, then to "magaza";
        // the name falls back to the slug. Example: a null request with no stored slug provisions
        // with slug and name both "magaza".
        var storeSlug = !string.IsNullOrWhiteSpace(request?.StoreSlug) ? request!.StoreSlug!.Trim() : (info.StoreSlug ?? "magaza");
        var storeName = string.IsNullOrWhiteSpace(request?.StoreName) ? storeSlug : request!.StoreName!.Trim();

        return await ProvisionCoreAsync(new PatronProvisionRequest(storeName, storeSlug, ForceTunnelReissue: true),
            installations, provisioningClient, provisioningOptions, dialect, tunnelTokenStore, metadataStore, protector, audit, ct);
    }

    /// <summary>
    /// Shared by ProvisionAsync and ReopenTunnelAsync. It calls the central provisioning client,
    /// persists the hostname, tunnel token and metadata when a fresh usable token arrives, and then
    /// reports success only if both token and metadata can be read back locally.
    /// </summary>
    internal static async Task<IResult> ProvisionCoreAsync(
        PatronProvisionRequest request,
        IPatronInstallationService installations,
        IPatronProvisioningClient provisioningClient,
        PatronProvisioningOptions provisioningOptions,
        SqlDialect dialect,
        IPatronTunnelTokenStore tunnelTokenStore,
        IPatronInstallationMetadataStore metadataStore,
        IPatronSharedSecretProtector protector,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        // Both tenant id and info must exist; otherwise 503 PATRON_DISABLED is returned before
        // contacting the provisioning API.
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        var info = await installations.GetInfoAsync(ct);
        if (tenantId is null || info is null) return Results.Json(new { error = "Kurulum etkin değil.", code = "PATRON_DISABLED" }, statusCode: 503);

        // A new tunnel token is requested when reissue is forced or the stored token is missing,
        // blank or the "(redacted)" placeholder.
        var needsTunnelToken = request.ForceTunnelReissue || !IsUsableTunnelToken(await tunnelTokenStore.TryReadAsync(ct));
        // The tenant id is sent in both the TenantId and LicenseKey fields; the database provider
        // string is "postgres" only for the Postgres dialect and "sqlite" for any other.
        var outcome = await provisioningClient.ProvisionAsync(new PatronProvisioningClientRequest(
            TenantId: tenantId,
            LicenseKey: tenantId,
            InstallationId: info.InstallationId,
            StoreName: request.StoreName,
            DatabaseProvider: dialect == SqlDialect.Postgres ? "postgres" : "sqlite",
            NeedsTunnelToken: needsTunnelToken), ct);

        // Only the three failure statuses return early. Any other status continues to the
        // persistence and read-back steps below.
        switch (outcome.Status)
        {
            case PatronProvisioningStatus.NotConfigured:
                return Results.Json(new { error = "Merkezi Provisioning API yapılandırılmamış — uzaktan erişim bu kurulumda kurulamaz.", code = "PROVISIONING_NOT_CONFIGURED" }, statusCode: 503);
            case PatronProvisioningStatus.InsecureDestination:
                return Results.Json(new { error = "Provisioning API adresi güvenli değil (HTTPS gerekli).", code = "PROVISIONING_INSECURE" }, statusCode: 503);
            case PatronProvisioningStatus.Failed:
                // The client's own error detail and code are preferred, with generic fallbacks;
                // the status is 502 because the failure came from the upstream API.
                return Results.Json(new { error = outcome.ErrorDetail ?? "Uzaktan erişim bağlantısı kurulamadı.", code = outcome.ErrorCode ?? "PROVISIONING_FAILED" }, statusCode: 502);
        }

        // Nothing is written when the API reports the installation as already provisioned or
        // returns an unusable token, so existing local records stay untouched.
        if (!outcome.AlreadyProvisioned && IsUsableTunnelToken(outcome.TunnelToken))
        {
            // Order matters: hostname, then tunnel token, then metadata, then audit. The base
            // domain is derived by dropping the hostname's first label, and a null tunnel id is
            // stored as an empty string.
            await installations.UpdateHostnameAsync(outcome.Hostname, request.StoreSlug,
                TunnelBaseDomain(outcome.Hostname), outcome.TunnelId ?? string.Empty, ct);
            await tunnelTokenStore.WriteAsync(outcome.TunnelToken, ct);
            // The installation API key is protected before it is stored; a null key is protected
            // as an empty string.
            await metadataStore.WriteAsync(new PatronInstallationMetadata(
                info.InstallationId, tenantId, outcome.Hostname, provisioningOptions.ApiBaseUrl,
                protector.Protect(outcome.InstallationApiKey ?? string.Empty)), ct);
            await audit.LogAsync(tenantId, info.InstallationId, null, null, "patron.installation.provision",
                "Installation", info.InstallationId, null, new { Hostname = outcome.Hostname, outcome.TunnelId }, null, null, null, null, null,
                true, null, ct);
        }

        // Başarı yalnız tünel anahtarı ve kurulum metadata'sı bu makinede gerçekten okunabiliyorsa döner.
        var persistedTunnelToken = await tunnelTokenStore.TryReadAsync(ct);
        // Reads back what is on disk regardless of which branch ran above, so an
        // already-provisioned installation with no local token still fails here.
        var metadata = await metadataStore.TryReadAsync(ct);
        // Either a blank token or missing metadata produces a failed audit entry flagging which
        // part is missing, and a 409 that carries the hostname and the already-provisioned flag.
        if (string.IsNullOrWhiteSpace(persistedTunnelToken) || metadata is null)
        {
            await audit.LogAsync(tenantId, info.InstallationId, null, null, "patron.installation.provision",
                "Installation", info.InstallationId, null,
                new { Hostname = outcome.Hostname, outcome.AlreadyProvisioned, TokenMissing = string.IsNullOrWhiteSpace(persistedTunnelToken), MetadataMissing = metadata is null }, null, null, null, null, null,
                false, "PROVISIONING_TOKEN_MISSING", ct);
            return Results.Json(new { error = "Uzaktan erişim adresi alındı, ancak tünel anahtarı bu makineye yazılamadı — bağlantı kurulamaz. Merkezî kayıt bu kurulumu 'zaten kurulmuş' sayıyor olabilir; Patron erişimini onarın.", code = "PROVISIONING_TOKEN_MISSING", outcome.Hostname, outcome.AlreadyProvisioned }, statusCode: 409);
        }

        return Results.Ok(new { outcome.Hostname, outcome.AlreadyProvisioned });
    }

    /// <summary>
    /// Ajanın ürettiği tünel anahtarını, hostname'i ve kurulum metadata'sını kaydeder.
    /// Boş veya redakte edilmiş anahtar yazılmaz; mevcut kayıt korunur.
    /// </summary>
    private static async Task<IResult> ProvisioningCompleteAsync(
        PatronProvisioningCompleteRequest request,
        IPatronInstallationService installations,
        IPatronTunnelTokenStore tunnelTokenStore,
        IPatronInstallationMetadataStore metadataStore,
        IPatronSharedSecretProtector protector,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        // Same enabled-installation precondition as ProvisionCoreAsync, returning 503 when not
        // met.
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        var info = await installations.GetInfoAsync(ct);
        if (tenantId is null || info is null) return Results.Json(new { error = "Kurulum etkin değil.", code = "PATRON_DISABLED" }, statusCode: 503);

        // Unlike ProvisionCoreAsync, which silently skips an unusable token, this handler audits
        // the rejection and returns 409, leaving the stored token, hostname and metadata
        // unchanged.
        if (!IsUsableTunnelToken(request.TunnelToken))
        {
            await audit.LogAsync(tenantId, info.InstallationId, null, null,
                "patron.installation.provisioning_complete", "Installation", info.InstallationId, null,
                new { request.Hostname, request.TunnelId }, null, null, null, null, null, false,
                "PROVISIONING_TOKEN_MISSING", ct);
            return Results.Json(new { error = "Tünel anahtarı boş veya redakte edilmiş — yazılmadı (mevcut kayıt korundu).", code = "PROVISIONING_TOKEN_MISSING" }, statusCode: 409);
        }

        // Writes in the same order as ProvisionCoreAsync, but every value, including base domain
        // and provisioning API base URL, comes from the agent's request rather than being derived.
        await installations.UpdateHostnameAsync(request.Hostname, request.StoreSlug, request.BaseDomain, request.TunnelId, ct);
        await tunnelTokenStore.WriteAsync(request.TunnelToken, ct);
        await metadataStore.WriteAsync(new PatronInstallationMetadata(
            info.InstallationId, tenantId, request.Hostname, request.ProvisioningApiBaseUrl,
            protector.Protect(request.InstallationApiKey)), ct);
        await audit.LogAsync(tenantId, info.InstallationId, null, null, "patron.installation.provisioning_complete",
            "Installation", info.InstallationId, null, new { request.Hostname, request.TunnelId }, null, null, null, null, null,
            true, null, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Tünel üzerinden sağlık ucunu ve patron uygulamasının ana sayfasını HTTPS ile yoklar.
    /// </summary>
    private static async Task<IResult> TestConnectionAsync(
        IPatronInstallationService installations,
        IHttpClientFactory httpFactory,
        CancellationToken ct)
    {
        // A missing installation or blank hostname returns 409 PATRON_NO_HOSTNAME before any
        // network call.
        var info = await installations.GetInfoAsync(ct);
        if (info is null || string.IsNullOrWhiteSpace(info.Hostname))
            return Results.Json(new { error = "Patron adresi henüz atanmamış.", code = "PATRON_NO_HOSTNAME" }, statusCode: 409);

        // Timeout is set on the client instance from the factory for this test only; each probe is
        // bounded by 15 seconds.
        var http = httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(15);

        var baseUrl = $"https://{info.Hostname}";
        // Both probes always run, in sequence: the health endpoint first, then the site root that
        // serves the Patron app.
        var (healthOk, healthDetail) = await ProbeAsync(http, $"{baseUrl}/health/live", ct);
        var (loginReachable, loginDetail) = await ProbeAsync(http, baseUrl, ct);

        // The message names the first failing probe. A health failure takes precedence, so a login
        // result is only described when health succeeded.
        var message = !healthOk ? $"Tünel/Gateway'e ulaşılamıyor ({healthDetail}). cloudflared servisi ve DrabenoPatronGateway çalışıyor mu?"
            : !loginReachable ? $"Tünel çalışıyor ama patron uygulaması sunulmuyor ({loginDetail}) — Gateway wwwroot eksik olabilir."
            : "Bağlantı sağlıklı — patron uygulaması sunuluyor.";

        return Results.Ok(new
        {
            ok = healthOk && loginReachable,
            healthReachable = healthOk,
            loginReachable,
            info.Hostname,
            message
        });
    }

    /// <summary>
    /// Returns success plus a short detail and never throws for HTTP or timeout failures. Any
    /// completed response, including 4xx or 5xx, gives "HTTP &lt;code&gt;" with IsSuccessStatusCode
    /// as the flag.
    /// </summary>
    internal static async Task<(bool Ok, string Detail)> ProbeAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead lets the call complete once headers arrive, and disposing the
            // response releases the connection without reading the body.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            return (response.IsSuccessStatusCode, $"HTTP {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return (false, ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, "zaman aşımı");
        }
    }

    /// <summary>
    /// The placeholder comparison is ordinal, so only the exact lower-case "(redacted)" string is
    /// rejected.
    /// </summary>
    private static bool IsUsableTunnelToken(string? token)
        => !string.IsNullOrWhiteSpace(token) && !string.Equals(token, "(redacted)", StringComparison.Ordinal);

    /// <summary>
    /// Agent route that forwards hostname, slug, base domain and tunnel id to the installation
    /// service without checking them here.
    /// </summary>
    private static async Task<IResult> SetHostnameAsync(PatronSetHostnameRequest request, IPatronInstallationService installations, CancellationToken ct)
    {
        await installations.UpdateHostnameAsync(request.Hostname, request.StoreSlug, request.BaseDomain, request.TunnelId, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Agent route that records component statuses, versions and the last error reported by the
    /// agent in one call.
    /// </summary>
    private static async Task<IResult> HeartbeatAsync(PatronHeartbeatRequest request, IPatronInstallationService installations, CancellationToken ct)
    {
        await installations.RecordHeartbeatAsync(
            request.GatewayStatus, request.AgentStatus, request.TunnelStatus,
            request.GatewayVersion, request.AgentVersion, request.CloudflaredVersion,
            request.LastError, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Checks run in a fixed order: installation enabled, user exists and is active, lock not in
    /// force, password verifies. Each failure writes a login-attempt audit entry except the
    /// disabled case, which returns before any audit.
    /// </summary>
    private static async Task<IResult> LoginAsync(
        PatronLoginRequest request,
        HttpContext http,
        IPatronInstallationService installations,
        IPatronUserService users,
        IPatronSessionService sessions,
        IPatronAuditService audit,
        TimeProvider clock,
        CancellationToken ct)
    {
        // IP and user agent are captured once and reused for the attempt audits, the session
        // record and the login audit.
        var ip = http.Connection.RemoteIpAddress?.ToString();
        var ua = http.Request.Headers.UserAgent.ToString();

        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        var installation = await installations.GetInfoAsync(ct);
        if (tenantId is null || installation is null || !installation.PatronAppEnabled)
            return PatronLoginFailure("PATRON_DISABLED", "Patron erişimi bu kurulumda etkin değil.");

        var user = await users.FindByEmailAsync(tenantId, request.Email, ct);
        // An unknown or inactive user gets INVALID_CREDENTIALS, the same code and message as a
        // wrong password.
        if (user is null || !user.IsActive)
        {
            await LogLoginAttemptAsync(audit, tenantId, request.Email, ip, ua, false, "INVALID_CREDENTIALS", ct);
            return PatronLoginFailure("INVALID_CREDENTIALS", "E-posta veya şifre hatalı.");
        }

        // The lock check comes before password verification, so attempts during a lock neither
        // verify the password nor call RegisterFailedLoginAsync. A lock time equal to now no
        // longer blocks.
        if (user.LockedUntil is { } lockedUntil && lockedUntil > clock.GetUtcNow())
        {
            await LogLoginAttemptAsync(audit, tenantId, request.Email, ip, ua, false, "ACCOUNT_LOCKED", ct);
            return PatronLoginFailure("ACCOUNT_LOCKED", "Hesap geçici olarak kilitlendi. Daha sonra tekrar deneyin.");
        }

        if (!Argon2Verifier.Verify(user.PasswordHash, request.Password))
        {
            // The user service reports whether this failure locked the account; the code switches
            // to ACCOUNT_LOCKED, but the message stays the generic credentials one.
            var locked = await users.RegisterFailedLoginAsync(tenantId, user.Id, ct);
            await LogLoginAttemptAsync(audit, tenantId, request.Email, ip, ua, false, locked ? "ACCOUNT_LOCKED" : "INVALID_CREDENTIALS", ct);
            return PatronLoginFailure(locked ? "ACCOUNT_LOCKED" : "INVALID_CREDENTIALS", "E-posta veya şifre hatalı.");
        }

        // On success the login is recorded before the session is created; the session gets the
        // 30-day lifetime and is tied to the device id and label from the request.
        await users.RecordLoginSuccessAsync(user.Id, ct);
        var (sessionId, refreshToken) = await sessions.CreateSessionAsync(
            tenantId, user.Id, request.DeviceId, request.DeviceLabel, ip, ua, SessionLifetime, ct);
        await LogLoginAttemptAsync(audit, tenantId, request.Email, ip, ua, true, null, ct);
        await audit.LogAsync(tenantId, installation.InstallationId, user.Id, user.EmailNormalized,
            "patron.auth.login", "PatronSession", sessionId, null, new { request.DeviceId }, ip, ua, request.DeviceId, null, null,
            true, null, ct);

        // The session id is placed in two positions of the outcome. The expiry is computed from
        // the clock as now plus AccessTokenLifetime, and MustChangePassword is passed through so
        // the client can force a change.
        return Results.Ok(new PatronLoginOutcome(
            true, "OK", user.Id, sessionId, refreshToken, sessionId,
            clock.GetUtcNow().Add(AccessTokenLifetime), user.MustChangePassword, user.DisplayName));
    }

    /// <summary>
    /// Attempt entries carry the email trimmed and lower-cased, with no installation or user id, so
    /// failed attempts for unknown addresses are logged the same way as known ones.
    /// </summary>
    private static async Task LogLoginAttemptAsync(
        IPatronAuditService audit, string tenantId, string email, string? ip, string? ua, bool success, string? errorCode, CancellationToken ct)
        => await audit.LogAsync(tenantId, null, null, email.Trim().ToLowerInvariant(),
            "patron.auth.login.attempt", null, null, null, null, ip, ua, null, null, null, success, errorCode, ct);

    /// <summary>
    /// Returns 401 when no tenant exists or the session service returns no rotation; otherwise it
    /// returns the session id and the new raw refresh token.
    /// </summary>
    private static async Task<IResult> RefreshAsync(PatronRefreshRequest request, IPatronInstallationService installations, IPatronSessionService sessions, CancellationToken ct)
    {
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is null) return Results.Unauthorized();

        var rotated = await sessions.RotateRefreshTokenAsync(tenantId, request.RefreshToken, SessionLifetime, ct);
        return rotated is null ? Results.Unauthorized() : Results.Ok(new { sessionId = rotated.Value.SessionId, refreshToken = rotated.Value.NewRawRefreshToken });
    }

    /// <summary>
    /// Always returns 200; revocation is skipped when there is no tenant.
    /// </summary>
    private static async Task<IResult> LogoutAsync(PatronLogoutRequest request, IPatronInstallationService installations, IPatronSessionService sessions, CancellationToken ct)
    {
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is not null) await sessions.RevokeSessionAsync(tenantId, request.SessionId, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Same always-200 shape as LogoutAsync, revoking every session of the given Patron user.
    /// </summary>
    private static async Task<IResult> LogoutAllAsync(PatronLogoutAllRequest request, IPatronInstallationService installations, IPatronSessionService sessions, CancellationToken ct)
    {
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is not null) await sessions.RevokeAllSessionsAsync(tenantId, request.PatronUserId, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// When MustChangePassword is set, the current password is not required. Otherwise it must be
    /// present and verify, and this check runs before the new-password length check.
    /// </summary>
    private static async Task<IResult> ChangePasswordAsync(
        PatronChangePasswordRequest request,
        IPatronInstallationService installations,
        IPatronUserService users,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is null) return Results.Unauthorized();

        var user = await users.FindByIdAsync(tenantId, request.PatronUserId, ct);
        if (user is null) return Results.NotFound();

        if (!user.MustChangePassword)
        {
            if (request.CurrentPassword is null || !Argon2Verifier.Verify(user.PasswordHash, request.CurrentPassword))
                return Results.BadRequest(new { error = "Mevcut şifre hatalı.", code = "INVALID_CURRENT_PASSWORD" });
        }

        // Minimum length of 8 matches the temporary-password rule in EnableAsync.
        if (request.NewPassword.Length < 8)
            return Results.BadRequest(new { error = "Yeni şifre en az 8 karakter olmalıdır.", code = "INVALID_PASSWORD" });

        await users.ChangePasswordAsync(user.Id, request.NewPassword, ct);
        await audit.LogAsync(tenantId, user.InstallationId, user.Id, user.EmailNormalized, "patron.auth.password_change", "PatronUser", user.Id, null, null, null, null, null, null, null,
            true, null, ct);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// With no tenant it still returns 200 with a not-valid validation record, so callers always
    /// get the same body type.
    /// </summary>
    private static async Task<IResult> ValidateSessionAsync(string sessionId, IPatronInstallationService installations, IPatronSessionService sessions, CancellationToken ct)
    {
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is null) return Results.Ok(new PatronSessionValidation(false, null, null, null));
        var result = await sessions.ValidateSessionAsync(tenantId, sessionId, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// With no tenant it returns an empty device array rather than an error.
    /// </summary>
    private static async Task<IResult> ListDevicesAsync(string patronUserId, IPatronInstallationService installations, IPatronSessionService sessions, CancellationToken ct)
    {
        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is null) return Results.Ok(Array.Empty<PatronDeviceInfo>());
        var devices = await sessions.ListDevicesAsync(tenantId, patronUserId, ct);
        return Results.Ok(devices);
    }

    /// <summary>
    /// Serves the dashboard summary for a named range or a validated custom date range, using the
    /// scope from ResolvePatronScopeAsync.
    /// </summary>
    private static async Task<IResult> GetDashboardAsync(
        HttpContext http,
        IPatronInstallationService installations,
        IPatronDashboardService dashboard,
        string? range,
        string? from,
        string? to,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        // A missing range defaults to "today"; values are trimmed and lower-cased before matching
        // the five accepted keys.
        var rangeKey = (range ?? "today").Trim().ToLowerInvariant();
        if (rangeKey is not ("today" or "yesterday" or "week" or "month" or "custom"))
            return Results.Json(new { error = "Geçersiz tarih aralığı.", code = "INVALID_RANGE" }, statusCode: 400);

        DateOnly? customFrom = null, customTo = null;
        if (rangeKey == "custom")
        {
            // Custom ranges need both bounds in exact yyyy-MM-dd form; any other format or a
            // missing bound returns 400.
            if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", out var f) || !DateOnly.TryParseExact(to, "yyyy-MM-dd", out var t))
                return Results.Json(new { error = "Özel aralık için geçerli from/to (yyyy-MM-dd) gerekli.", code = "INVALID_RANGE" }, statusCode: 400);
            if (t < f) return Results.Json(new { error = "Bitiş tarihi başlangıçtan önce olamaz.", code = "INVALID_RANGE" }, statusCode: 400);
            // The limit compares day numbers, so a difference of 366 is allowed, which spans 367
            // calendar days when both ends are counted.
            if (t.DayNumber - f.DayNumber > 366) return Results.Json(new { error = "Tarih aralığı en fazla 366 gün olabilir.", code = "INVALID_RANGE" }, statusCode: 400);
            customFrom = f;
            customTo = t;
        }

        var summary = await dashboard.GetSummaryAsync(resolution.Scope!, new PatronRangeRequest(rangeKey, customFrom, customTo), ct);
        return Results.Ok(summary);
    }

    /// <summary>
    /// Returns every non-deleted category of the tenant as a flat list; ParentId is included so the
    /// client can build the hierarchy itself.
    /// </summary>
    private static async Task<IResult> ListCategoriesAsync(
        HttpContext http,
        Data.IDbConnectionFactory factory,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        using var conn = factory.Create();
        conn.Open();

        const string sql = """
            SELECT c.id AS Id, c.name AS Name, c.parent_id AS ParentId, c.sort_order AS SortOrder
              FROM categories c
             WHERE c.tenant_id=@TenantId AND c.deleted_at IS NULL
             ORDER BY c.sort_order, c.name
            """;
        var rows = await conn.QueryAsync<PatronCategoryListItem>(new CommandDefinition(sql, new { scope.TenantId }, cancellationToken: ct));
        return Results.Ok(new { items = rows.AsList() });
    }

    /// <summary>
    /// Searches the tenant's active supplier accounts, capped at 50 rows and with no paging.
    /// </summary>
    private static async Task<IResult> ListSuppliersAsync(
        HttpContext http,
        string? search,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        using var conn = factory.Create();
        conn.Open();

        // The search term is folded and wrapped in % on both sides for a contains match; a blank
        // search becomes null, which disables the filter in SQL.
        var term = string.IsNullOrWhiteSpace(search) ? null : "%" + SqlDialect.FoldSearchTerm(search.Trim()) + "%";
        // Name and code are compared through the dialect's fold function against the folded term;
        // the tax number column is matched unfolded.
        var sql = $"""
            SELECT c.id AS Id, c.kod AS Kod, c.unvan AS Unvan, c.vergi_no AS VergiNo
              FROM cari_hesap c
             WHERE c.tenant_id=@TenantId AND c.is_active AND c.tip IN ('tedarikci','her_ikisi')
               AND (@Term IS NULL OR {dialect.SearchFold("c.unvan")} LIKE @Term OR {dialect.SearchFold("c.kod")} LIKE @Term OR c.vergi_no LIKE @Term)
             ORDER BY c.unvan
             LIMIT 50
            """;
        var rows = await conn.QueryAsync<PatronSupplierListItem>(new CommandDefinition(sql, new { scope.TenantId, Term = term }, cancellationToken: ct));
        return Results.Ok(new { items = rows.AsList() });
    }

    /// <summary>
    /// Returns one keyset-paged page of active products with branch price, warehouse stock and
    /// label status, optionally filtered by search, category and low stock.
    /// </summary>
    private static async Task<IResult> ListProductsAsync(
        HttpContext http,
        string? search,
        string? categoryId,
        string? cursor,
        int? pageSize,
        bool? lowStock,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        // The cursor is decoded before scope resolution; a bad or foreign cursor simply restarts
        // at the first page.
        var after = DecodeProductCursor(cursor);

        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        // Example: a missing, zero or negative pageSize gives 25, 500 is clamped to 100, and 40
        // stays 40.
        var size = Math.Clamp(pageSize is > 0 ? pageSize.Value : 25, 1, MaxProductPageSize);
        using var conn = factory.Create();
        conn.Open();

        var categoryFilter = string.IsNullOrWhiteSpace(categoryId) ? null : categoryId;
        // Branch settings are loaded only when a category filter is present; tree mode then adds
        // direct child categories to the filter.
        var categoryTreeMode = categoryFilter is not null && await IsCategoryTreeModeAsync(conn, dialect, scope, ct);
        var term = string.IsNullOrWhiteSpace(search) ? null : "%" + SqlDialect.FoldSearchTerm(search.Trim()) + "%";
        // The branch price overrides the product price when a branch row exists. Stock sums
        // snapshots for the scope's branch and warehouse, and RowVersion is the branch price row
        // version or 0 when there is none.
        var sql = $"""
            SELECT p.id AS ProductId, p.name AS Name,
                   (SELECT pb.barcode FROM product_barcodes pb
                     WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
                     ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS PrimaryBarcode,
                   c.name AS CategoryName,
                   COALESCE(bp.sale_price, p.sale_price) AS SalePriceMinor,
                   p.purchase_price AS PurchasePriceMinor,
                   -- Ürün-toplam stoğu = varyant bakiyelerinin SUM'ı. PatronProductListItem pozisyonel
                   -- record olduğundan PG'de SUM(bigint)→numeric materialization çökmesini önlemek için
                   -- AsLong ile BIGINT'e sabitlenir (ADR-008); SQLite'ta identity.
                   COALESCE({dialect.AsLong("(SELECT SUM(ss.quantity) FROM stock_snapshots ss WHERE ss.product_id=p.id AND ss.tenant_id=p.tenant_id AND ss.branch_id=@BranchId AND ss.warehouse_id=@WarehouseId)")}, 0) AS StockQuantityScaled,
                   p.unit AS Unit,
                   {dialect.TimestampAsText("sls.price_changed_at")} AS LastPriceChangeAt,
                   COALESCE(bp.row_version, 0) AS RowVersion
              FROM products p
              LEFT JOIN categories c ON c.id=p.category_id AND c.tenant_id=p.tenant_id
              LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.tenant_id=p.tenant_id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
              LEFT JOIN shelf_label_status sls ON sls.product_id=p.id AND sls.tenant_id=p.tenant_id AND sls.branch_id=@BranchId
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
               AND (@Term IS NULL OR {dialect.SearchFold("p.name")} LIKE @Term OR p.scale_plu LIKE @Term
                    OR EXISTS (SELECT 1 FROM product_barcodes pb2 WHERE pb2.product_id=p.id AND pb2.barcode LIKE @Term))
               AND {CategoryFilterSql}
               AND (@LowStock = 0 OR {LowStockSql})
               AND (@CursorId IS NULL OR p.name > @CursorName OR (p.name = @CursorName AND p.id > @CursorId))
             ORDER BY p.name, p.id
             LIMIT @Size
            """;
        // Paging rule: rows are ordered by (name, id), and the cursor keeps rows strictly after
        // the last seen pair. Example: after ("Cola","P7"), a row ("Cola","P9") or ("Dates","P1")
        // is returned, but ("Cola","P3") is not.
        var rows = await SafeListQuery.QueryListSafeAsync<PatronProductListItem>(conn, new CommandDefinition(sql,
            new
            {
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                WarehouseId = scope.WarehouseId,
                Term = term,
                CategoryId = categoryFilter,
                IncludeChildCategories = categoryTreeMode ? 1 : 0,
                LowStock = lowStock == true ? 1 : 0,
                CursorName = after?.Name,
                CursorId = after?.ProductId,
                Size = size,
            }, cancellationToken: ct));

        // Tam sayfa geldiyse sonraki sayfa için cursor döndürülür; aksi halde son sayfadır (cursor null).
        var items = rows.AsList();
        // A page exactly equal to size always yields a cursor, so when the final page happens to
        // be full the client makes one more request that returns no items and a null cursor.
        return Results.Ok(new
        {
            items,
            nextCursor = items.Count == size ? EncodeProductCursor(items[^1].Name, items[^1].ProductId) : null,
        });
    }

    /// <summary>n1.base64url(JSON([name,id])).</summary>
    internal static string EncodeProductCursor(string name, string id)
        => ProductCursorPrefix + Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlEncode(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new[] { name, id }));

    /// <summary>
    /// Returns null, meaning first page, for an empty cursor, a wrong prefix, invalid base64url or
    /// JSON, or anything other than a two-element array of non-null strings.
    /// </summary>
    internal static (string Name, string ProductId)? DecodeProductCursor(string? cursor)
    {
        if (string.IsNullOrEmpty(cursor) || !cursor.StartsWith(ProductCursorPrefix, StringComparison.Ordinal))
            return null;
        try
        {
            // Example: "n1." followed by the base64url form of ["Cola","P7"] decodes to
            // ("Cola","P7"); JSON null or a three-element array decodes to null.
            var parts = System.Text.Json.JsonSerializer.Deserialize<string[]>(
                Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlDecode(cursor[ProductCursorPrefix.Length..]));
            return parts is { Length: 2 } && parts[0] is not null && parts[1] is not null
                ? (parts[0], parts[1])
                : null;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            return null; // bozuk cursor ilk sayfa gibi ele alınır
        }
    }

    /// <summary>
    /// Reports the tenant's industry capability flag for variants and the branch category mode,
    /// both read on one connection.
    /// </summary>
    private static async Task<IResult> GetCapabilitiesAsync(
        HttpContext http,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        using var conn = factory.Create();
        conn.Open();

        // industry_type tanınmazsa Mixed yeteneklerine düşülür.
        var industryType = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT industry_type FROM tenants WHERE id=@TenantId", new { scope.TenantId }, cancellationToken: ct));
        // An unknown or null industry type falls back to the Mixed capability set.
        var caps = Industry.IndustryCapabilitiesProvider.GetOrMixed(industryType);

        var settings = await ParkedSaleEndpointRouteBuilderExtensions.LoadBranchSettingsAsync(
            conn, dialect, scope.TenantId, scope.BranchId, ct);

        return Results.Ok(new { variantsPrimary = caps.VariantsPrimary, categoryMode = settings.CategoryMode });
    }

    /// <summary>
    /// Looks up a barcode in the tenant's catalog and returns the product with the branch price
    /// and, when the barcode belongs to a variant, that variant's color and size.
    /// </summary>
    private static async Task<IResult> ResolveBarcodeAsync(
        string barcode,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        using var conn = factory.Create();
        conn.Open();

        // Not an interpolated string, so {COALESCE} stays as literal text and is swapped for the
        // dialect's function name before execution.
        const string sql = """
            SELECT p.id AS ProductId, p.name AS Name, p.unit AS Unit,
                   {COALESCE}(bp.sale_price, p.sale_price) AS SalePriceMinor,
                   p.purchase_price AS PurchasePriceMinor,
                   {COALESCE}(b.variant_id, '') AS VariantId,
                   {COALESCE}(v.color, '') AS VariantColor,
                   {COALESCE}(v.size, '') AS VariantSize
              FROM product_barcodes b
              JOIN products p ON p.id = b.product_id AND p.tenant_id=@TenantId AND p.is_active AND p.deleted_at IS NULL
              LEFT JOIN product_variants v ON v.id = b.variant_id AND v.tenant_id = b.tenant_id AND v.deleted_at IS NULL
              LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.tenant_id = p.tenant_id
                                        AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
             WHERE b.tenant_id = @TenantId AND b.barcode = @Barcode AND b.deleted_at IS NULL
            """;
        var sqlWithDialect = sql.Replace("{COALESCE}", dialect.Coalesce);
        // Dapper's QuerySingleOrDefault throws when more than one row comes back, so this relies
        // on a barcode matching at most one live row per tenant. Variant fields come back as empty
        // strings when the barcode is not tied to a variant.
        var row = await conn.QuerySingleOrDefaultAsync<PatronBarcodeRow>(
            new CommandDefinition(sqlWithDialect, new { scope.TenantId, scope.BranchId, Barcode = barcode }, cancellationToken: ct));

        return row is null
            ? Results.NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" })
            : Results.Ok(row);
    }

    /// <summary>
    /// Lists active, non-deleted variants of one product for the tenant. Stock sums every warehouse
    /// in the branch, unlike the product list, which also filters by warehouse.
    /// </summary>
    private static async Task<IResult> ListProductVariantsAsync(
        string id,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        using var conn = factory.Create();
        conn.Open();

        const string sql = """
            SELECT v.id AS Id, v.color AS Color, v.size AS Size,
                   COALESCE((SELECT SUM(ss.quantity) FROM stock_snapshots ss
                              WHERE ss.tenant_id=v.tenant_id AND ss.branch_id=@BranchId
                                AND ss.product_id=v.product_id AND ss.variant_id=v.id), 0) AS Stock
              FROM product_variants v
             WHERE v.product_id=@ProductId AND v.tenant_id=@TenantId AND v.is_active=1 AND v.deleted_at IS NULL
             ORDER BY v.color, v.size
            """;
        // An unknown product id yields an empty items list with 200, not 404.
        var rows = await conn.QueryAsync<PatronVariantRow>(
            new CommandDefinition(sql, new { ProductId = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return Results.Ok(new { items = rows });
    }

    /// <summary>
    /// Delegates to the catalog helper with the resolved scope and maps a null result to 404
    /// PRODUCT_NOT_FOUND.
    /// </summary>
    private static async Task<IResult> GetProductAsync(
        string id,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var product = await CatalogEndpointRouteBuilderExtensions.PatronGetProductPriceInfoAsync(factory, resolution.Scope!, id, ct);
        return product is null
            ? Results.NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" })
            : Results.Ok(product);
    }

    /// <summary>
    /// Suggests defaults for a new product form: unit ADET, the full unit list in ordinal order,
    /// and a VAT rate taken from existing products.
    /// </summary>
    private static async Task<IResult> GetNewProductDefaultsAsync(
        HttpContext http,
        Data.IDbConnectionFactory factory,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        using var conn = factory.Create();
        conn.Open();

        // Picks the VAT rate used by the most active products, breaking ties toward the higher
        // rate. Example: 12 products at 1000 and 12 at 2000 give 2000.
        const string kdvSql = """
            SELECT vat_rate_bp FROM products
             WHERE tenant_id=@TenantId AND deleted_at IS NULL AND is_active
             GROUP BY vat_rate_bp
             ORDER BY COUNT(*) DESC, vat_rate_bp DESC
             LIMIT 1
            """;
        var kdvRows = await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition(kdvSql, new { scope.TenantId }, cancellationToken: ct));
        // No products, or a most common rate outside the supported list, falls back to 2000 basis
        // points.
        var vatRateBp = kdvRows.HasValue && PatronVatRatesBp.Contains(kdvRows.Value) ? kdvRows.Value : 2000;

        return Results.Ok(new PatronNewProductDefaults(
            DefaultUnit: "ADET",
            Units: CatalogEndpointRouteBuilderExtensions.Units.OrderBy(u => u, StringComparer.Ordinal).ToArray(),
            DefaultVatRateBp: vatRateBp,
            VatRates: PatronVatRatesBp,
            TaxMode: "inclusive"));
    }

    /// <summary>
    /// Barkodu merkezî ürün kataloğunda arar. Geçersiz barkod, hata veya bulunamama
    /// durumunda Found=false döner.
    /// </summary>
    private static async Task<IResult> CentralLookupAsync(
        string barcode,
        HttpContext http,
        IPatronInstallationService installations,
        ICentralCatalogClient centralCatalog,
        CancellationToken ct)
    {
        // Scope is still resolved for its tenant id and error handling, even though no local query
        // runs.
        var resolution = await ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null) return resolution.Error;

        var scope = resolution.Scope!;
        var trimmed = barcode?.Trim() ?? string.Empty;
        // Empty or over-128-character barcodes return Found=false without calling the central
        // catalog, matching the length limit used in product creation.
        if (trimmed.Length > 128 || trimmed.Length == 0)
            return Results.Ok(new PatronBarcodeSuggestion(Found: false, null, null, null, null));

        // Any exception from the central client, including cancellation, is swallowed and reported
        // as Found=false.
        CentralCatalogLookupResult result;
        try
        {
            result = await centralCatalog.LookupByBarcodeAsync(trimmed, scope.TenantId, ct);
        }
        catch
        {
            return Results.Ok(new PatronBarcodeSuggestion(Found: false, null, null, null, null));
        }

        if (result.Status != CentralCatalogLookupStatus.Found || result.Product is null)
            return Results.Ok(new PatronBarcodeSuggestion(Found: false, null, null, null, null));

        var product = result.Product;
        // The unit is upper-cased and kept only if it is one of the local units; otherwise the
        // suggestion carries no unit.
        var unit = product.Unit?.Trim().ToUpperInvariant();
        if (unit is null || !CatalogEndpointRouteBuilderExtensions.Units.Contains(unit)) unit = null;

        // KDV oranı baz puana çevrilir; yalnız desteklenen oranlardan biriyse önerilir.
        var vatRateBp = (int)Math.Round(product.VatRate * 100m, MidpointRounding.AwayFromZero);
        return Results.Ok(new PatronBarcodeSuggestion(
            Found: true,
            Name: product.Name,
            Unit: unit,
            VatRateBp: PatronVatRatesBp.Contains(vatRateBp) ? vatRateBp : null,
            CentralProductId: product.CentralProductId));
    }

    /// <summary>
    /// Validates the request, reserves the idempotency key, returns an existing product when the
    /// barcode is already in use, and otherwise creates a new product through the catalog core. The
    /// key is completed on success and released on failure.
    /// </summary>
    private static async Task<IResult> CreateProductAsync(
        PatronCreateProductRequest request,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        ICentralCatalogClient centralCatalog,
        IPatronInstallationService installations,
        IPatronIdempotencyService idempotency,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        var scopeResult = await ResolvePatronScopeAsync(http, installations, ct);
        if (scopeResult.Error is not null) return scopeResult.Error;

        var scope = scopeResult.Scope!;
        var tenantId = scope.TenantId;

        // Inputs are trimmed; a blank barcode, category or central id becomes null, and the unit
        // is upper-cased before being checked against the allowed units.
        var name = request.Name?.Trim() ?? string.Empty;
        var unit = request.Unit?.Trim().ToUpperInvariant() ?? string.Empty;
        var barcode = string.IsNullOrWhiteSpace(request.Barcode) ? null : request.Barcode.Trim();
        var categoryId = string.IsNullOrWhiteSpace(request.CategoryId) ? null : request.CategoryId.Trim();
        var centralProductId = string.IsNullOrWhiteSpace(request.CentralProductId) ? null : request.CentralProductId.Trim();
        // Validation order is name length (1 to 240), unit, VAT rate, price range and barcode
        // length, and it all happens before the idempotency key is reserved, so invalid requests
        // never consume a key.
        if (name.Length == 0 || name.Length > 240)
            return Results.BadRequest(new { error = "Ürün adı zorunludur ve 240 karakteri geçemez.", code = "INVALID_PRODUCT_NAME" });
        if (!CatalogEndpointRouteBuilderExtensions.Units.Contains(unit))
            return Results.BadRequest(new { error = "Ürün birimi geçersiz.", code = "INVALID_UNIT" });
        if (!PatronVatRatesBp.Contains(request.VatRateBp))
            return Results.BadRequest(new { error = "KDV oranı geçersiz.", code = "INVALID_VAT_RATE" });
        // Fiyatlar negatif olamaz ve desteklenen üst sınırı aşamaz.
        if (request.SalePriceMinor < 0 || request.SalePriceMinor > MaxMoneyMinor
            || request.PurchasePriceMinor < 0 || request.PurchasePriceMinor > MaxMoneyMinor)
            return Results.BadRequest(new { error = "Ürün fiyatları negatif olamaz veya desteklenen aralığı aşamaz.", code = "INVALID_PRICE" });
        if (barcode is not null && barcode.Length > 128)
            return Results.BadRequest(new { error = "Barkod 128 karakteri geçemez.", code = "INVALID_BARCODE" });

        // The fingerprint covers name, barcode, unit, both prices and VAT rate. Category and
        // central product id are not part of it.
        var begin = await idempotency.TryBeginAsync(tenantId, "product.create", request.IdempotencyKey,
            new { name, barcode, unit, request.SalePriceMinor, request.PurchasePriceMinor, request.VatRateBp }, ct);
        if (begin.Conflict)
            return Results.Conflict(new { error = "Idempotency-Key farklı bir istekle daha önce kullanılmış.", code = "IDEMPOTENCY_KEY_CONFLICT" });
        // A repeated key with a recorded status replays the stored JSON body and status, using
        // "{}" when no body was stored.
        if (!begin.IsNew)
        {
            // A key with no recorded status gets a retryable 409 instead of an empty replay.
            if (begin.PreviousStatusCode is null or 0)
                return Results.Conflict(new { error = "Bu istek hâlâ işleniyor; birazdan yeniden deneyin.", code = "PRODUCT_CREATE_IN_PROGRESS" });
            return Results.Content(begin.PreviousResponseJson ?? "{}", "application/json", statusCode: begin.PreviousStatusCode);
        }

        // The duplicate check opens its own connection, which is disposed at the end of this
        // block, before the create call opens another.
        if (barcode is not null)
        {
            using var conn = factory.Create();
            conn.Open();
            // If the query throws, the key is released with CancellationToken.None so the release
            // still runs after the request token is cancelled.
            var existing = await ReleaseKeyOnFailureAsync(() => conn.QuerySingleOrDefaultAsync<PatronExistingProductRow>(new CommandDefinition(
                """
                SELECT p.id AS ProductId, p.name AS Name, p.unit AS Unit, p.sale_price AS SalePriceMinor
                  FROM product_barcodes b
                  JOIN products p ON p.id = b.product_id AND p.tenant_id = b.tenant_id AND p.deleted_at IS NULL
                 WHERE b.tenant_id=@TenantId AND b.barcode=@Barcode AND b.deleted_at IS NULL
                """, new { TenantId = tenantId, Barcode = barcode }, cancellationToken: ct)),
                async () => await idempotency.ReleaseAsync(tenantId, "product.create", request.IdempotencyKey, CancellationToken.None));
            // An existing barcode completes the key with a 200 result flagged as reused, so a
            // retry with the same key replays this existing product instead of creating one.
            if (existing is not null)
            {
                var duplicate = new PatronCreateProductResult(existing.ProductId, existing.Name, existing.Unit, existing.SalePriceMinor, true);
                await idempotency.CompleteAsync(tenantId, "product.create", request.IdempotencyKey, 200, duplicate, ct);
                await audit.LogAsync(tenantId, null, scopeResult.PatronUserId, null, "patron.product.create", "Product", existing.ProductId, null, new { Barcode = barcode, Reused = true }, null, null, null, null,
                    request.IdempotencyKey, true, null, ct);
                return Results.Ok(duplicate);
            }
        }

        // Patron-created products are never weighted, start with zero opening and critical stock,
        // use inclusive tax, and are marked as coming from the central catalog only when a central
        // id was supplied.
        var created = await ReleaseKeyOnFailureAsync(() => CatalogEndpointRouteBuilderExtensions.CreateProductCoreAsync(
            new CreateCatalogProductRequest(
                Name: name,
                CategoryId: categoryId,
                Unit: unit,
                IsWeighted: false,
                ScalePlu: null,
                PurchasePrice: request.PurchasePriceMinor,
                SalePrice: request.SalePriceMinor,
                VatRateBp: request.VatRateBp,
                TaxMode: "inclusive",
                Barcode: barcode,
                CriticalStock: 0,
                OpeningStock: 0,
                ExpiryDate: null,
                Source: "QUICK_ADD_FROM_PATRON",
                CentralProductId: centralProductId,
                ProductSource: centralProductId is not null ? "CENTRAL_CATALOG" : "MANUAL"),
            scope, factory, dialect, clock, centralCatalog, ct),
            async () => await idempotency.ReleaseAsync(tenantId, "product.create", request.IdempotencyKey, CancellationToken.None));

        // A returned error result, as opposed to a thrown one, also releases the key and writes a
        // failed audit entry before that error is returned as-is.
        if (created.Error is not null)
        {
            await idempotency.ReleaseAsync(tenantId, "product.create", request.IdempotencyKey, CancellationToken.None);
            await audit.LogAsync(tenantId, null, scopeResult.PatronUserId, null, "patron.product.create", "Product", null, null, new { Name = name, Barcode = barcode, Unit = unit }, null, null, null, null,
                request.IdempotencyKey, false, "CREATE_FAILED", ct);
            return created.Error;
        }

        // The result echoes the validated name, unit and price rather than re-reading them, and
        // passes through whether the core reported an already existing product.
        var result = new PatronCreateProductResult(created.ProductId, name, unit, request.SalePriceMinor, created.AlreadyExisted);
        await idempotency.CompleteAsync(tenantId, "product.create", request.IdempotencyKey, 200, result, ct);
        await audit.LogAsync(tenantId, null, scopeResult.PatronUserId, null, "patron.product.create", "Product", created.ProductId, null,
            new { Name = name, Barcode = barcode, Unit = unit, request.SalePriceMinor, request.PurchasePriceMinor, request.VatRateBp, CategoryId = categoryId }, null, null, null, null,
            request.IdempotencyKey, true, null, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// Sets one product's branch sale price under an idempotency key, with optimistic concurrency
    /// through ExpectedVersion, and maps the outcome codes to HTTP results.
    /// </summary>
    private static async Task<IResult> SetPriceAsync(
        string id,
        PatronSetPriceRequest request,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        IPatronInstallationService installations,
        IPatronIdempotencyService idempotency,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        var scopeResult = await ResolvePatronScopeAsync(http, installations, ct);
        if (scopeResult.Error is not null) return scopeResult.Error;

        var scope = scopeResult.Scope!;
        var tenantId = scope.TenantId;

        // The fingerprint is product id, new price and expected version; a different body under
        // the same key gives IDEMPOTENCY_KEY_CONFLICT.
        var begin = await idempotency.TryBeginAsync(tenantId, "product.price.set", request.IdempotencyKey,
            new { id, request.NewPriceMinor, request.ExpectedVersion }, ct);
        if (begin.Conflict)
            return Results.Conflict(new { error = "Idempotency-Key farklı bir istekle daha önce kullanılmış.", code = "IDEMPOTENCY_KEY_CONFLICT" });
        // Unlike CreateProductAsync, a repeated key with no stored status replays with 200 and the
        // stored body or "{}".
        if (!begin.IsNew)
            return Results.Content(begin.PreviousResponseJson ?? "{}", "application/json", statusCode: begin.PreviousStatusCode ?? 200);

        // Only thrown exceptions release the key. A normal failure outcome falls through to be
        // completed below.
        var outcome = await ReleaseKeyOnFailureAsync(() => CatalogEndpointRouteBuilderExtensions.PatronSetSalePriceAsync(
            factory, dialect, clock, scope, id, request.NewPriceMinor, request.ExpectedVersion, ct),
            async () => await idempotency.ReleaseAsync(tenantId, "product.price.set", request.IdempotencyKey, CancellationToken.None));

        IResult result;
        int status;
        if (outcome.Success)
        {
            result = Results.Ok(outcome.Product);
            status = 200;
        }
        else
        {
            (result, status) = outcome.Code switch
            {
                "PRODUCT_NOT_FOUND" => (Results.NotFound(new { error = "Ürün bulunamadı.", code = outcome.Code }), 404),
                "ROW_VERSION_CONFLICT" => (Results.Conflict(new { error = "Ürün fiyatı başka bir işlem tarafından değiştirildi.", code = outcome.Code }), 409),
                _ => (Results.BadRequest(new { error = "Fiyat değişikliği geçersiz.", code = outcome.Code }), 400),
            };
        }

        // Failures are stored too, so retrying the same key after a 409 version conflict replays
        // the 409; a new attempt needs a new key.
        await idempotency.CompleteAsync(tenantId, "product.price.set", request.IdempotencyKey, status,
            outcome.Success ? outcome.Product : new { error = outcome.Code }, ct);
        await audit.LogAsync(tenantId, null, scopeResult.PatronUserId, null, "patron.product.price.set", "Product", id, null,
            new { request.NewPriceMinor, request.Reason }, null, null, null, null, request.IdempotencyKey,
            outcome.Success, outcome.Success ? null : outcome.Code, ct);

        return result;
    }

    /// <summary>
    /// Read-only preview: resolves the selector with category tree expansion and returns the
    /// computed new prices without taking an idempotency key.
    /// </summary>
    private static async Task<IResult> BulkPricePreviewAsync(
        PatronBulkPricePreviewRequest request,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var scopeResult = await ResolvePatronScopeAsync(http, installations, ct);
        if (scopeResult.Error is not null) return scopeResult.Error;

        var ids = await ResolveSelectorAsync(factory, dialect, scopeResult.Scope!, request.Selector, ct, expandByBranchCategoryMode: true);
        // An empty selection returns an empty list and total 0 without calling the preview helper.
        if (ids.Count == 0) return Results.Ok(new { items = Array.Empty<object>(), total = 0 });

        var preview = await CatalogEndpointRouteBuilderExtensions.PatronPreviewBulkPriceAsync(
            factory, scopeResult.Scope!, ids, request.Method, request.Value, request.Rounding, ct);
        return Results.Ok(new { items = preview, total = preview.Count });
    }

    /// <summary>
    /// Applies a bulk price change to the selected products under an idempotency key and
    /// distinguishes a partial failure from other failures.
    /// </summary>
    private static async Task<IResult> BulkPriceApplyAsync(
        PatronBulkPriceApplyRequest request,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        IPatronInstallationService installations,
        IPatronIdempotencyService idempotency,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        var scopeResult = await ResolvePatronScopeAsync(http, installations, ct);
        if (scopeResult.Error is not null) return scopeResult.Error;
        var scope = scopeResult.Scope!;

        // The whole request, selector included, is the fingerprint, so any change to method, value
        // or rounding under the same key is a conflict.
        var begin = await idempotency.TryBeginAsync(scope.TenantId, "product.price.bulk", request.IdempotencyKey, request, ct);
        if (begin.Conflict)
            return Results.Conflict(new { error = "Idempotency-Key farklı bir istekle daha önce kullanılmış.", code = "IDEMPOTENCY_KEY_CONFLICT" });
        if (!begin.IsNew)
        {
            // Önceki istek hâlâ işleniyor ya da kaydedilmiş bir sonucu yok.
            if (begin.InProgress || begin.PreviousStatusCode is null or 0)
                return Results.Conflict(new { error = "Bu fiyat parçası hâlâ işleniyor; birazdan yeniden deneyin.", code = "BULK_PRICE_IN_PROGRESS" });
            return Results.Content(begin.PreviousResponseJson ?? "{}", "application/json", statusCode: begin.PreviousStatusCode);
        }

        // The product ids are resolved after the key is reserved and outside the try block below.
        var ids = await ResolveSelectorAsync(factory, dialect, scope, request.Selector, ct, expandByBranchCategoryMode: true);
        int updated;
        try
        {
            updated = await CatalogEndpointRouteBuilderExtensions.PatronApplyBulkPriceAsync(factory, dialect, clock, scope, ids, request.Method, request.Value, request.Rounding, ct);
        }
        catch (Services.Catalog.BulkPricePartialException partial)
        {
            var failed = new { error = partial.Message, code = "BULK_PRICE_PARTIAL", updated = partial.Updated };
            await idempotency.CompleteAsync(scope.TenantId, "product.price.bulk", request.IdempotencyKey, 500, failed, CancellationToken.None);
            await audit.LogAsync(scope.TenantId, null, scopeResult.PatronUserId, null, "patron.product.price.bulk", "Product", null, null,
                new { request.Method, request.Value, request.Rounding, Updated = partial.Updated }, null, null, null, null,
                request.IdempotencyKey, false, "BULK_PRICE_PARTIAL", CancellationToken.None);
            return Results.Json(failed, statusCode: 500);
        }
        catch
        {
            await idempotency.ReleaseAsync(scope.TenantId, "product.price.bulk", request.IdempotencyKey, CancellationToken.None);
            throw;
        }

        var response = new { updated };
        await idempotency.CompleteAsync(scope.TenantId, "product.price.bulk", request.IdempotencyKey, 200, response, ct);
        await audit.LogAsync(scope.TenantId, null, scopeResult.PatronUserId, null, "patron.product.price.bulk", "Product", null, null,
            new { request.Method, request.Value, request.Rounding, Updated = updated }, null, null, null, null,
            request.IdempotencyKey, true, null, ct);
        return Results.Ok(response);
    }

    /// <summary>
    /// Records a purchase stock-entry document for the scope, optionally updating purchase prices
    /// in the same transaction, with idempotency and an audit entry for every outcome that returns.
    /// </summary>
    private static async Task<IResult> CreateStockEntryAsync(
        PatronStockEntryRequest request,
        HttpContext http,
        Data.IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        PrintQueueService printQueue,
        ILogger<PatronInternalEndpointMarker> log,
        IPatronInstallationService installations,
        IPatronIdempotencyService idempotency,
        IPatronAuditService audit,
        CancellationToken ct)
    {
        var scopeResult = await ResolvePatronScopeAsync(http, installations, ct);
        if (scopeResult.Error is not null) return scopeResult.Error;
        var scope = scopeResult.Scope!;

        // Every line needs a positive scaled quantity; a unit cost may be null but not negative.
        // An empty line list is rejected.
        if (request.Lines.Count == 0 || request.Lines.Any(l => l.QuantityScaled <= 0 || l.UnitCostMinor is < 0))
            return Results.BadRequest(new { error = "Stok girişi en az bir geçerli satır içermelidir.", code = "INVALID_STOCK_LINES" });

        // Payment method is normalized first; a null result means an unsupported value, and CREDIT
        // additionally requires a non-blank supplier id.
        var paymentMethod = PatronPurchasePayment.Normalize(request.PaymentMethod);
        if (paymentMethod is null) return Results.BadRequest(new { error = "Ödeme yöntemi NONE, CASH, CARD veya CREDIT olmalıdır.", code = "INVALID_PAYMENT_METHOD" });
        var supplierId = string.IsNullOrWhiteSpace(request.SupplierId) ? null : request.SupplierId.Trim();
        if (paymentMethod == "CREDIT" && supplierId is null)
            return Results.BadRequest(new { error = "Veresiye alış için tedarikçi seçilmelidir.", code = "SUPPLIER_REQUIRED" });

        var begin = await idempotency.TryBeginAsync(scope.TenantId, "stock.entry", request.IdempotencyKey, request, ct);
        if (begin.Conflict)
            return Results.Conflict(new { error = "Idempotency-Key farklı bir istekle daha önce kullanılmış.", code = "IDEMPOTENCY_KEY_CONFLICT" });
        if (!begin.IsNew)
            return Results.Content(begin.PreviousResponseJson ?? "{}", "application/json", statusCode: begin.PreviousStatusCode ?? 200);

        // The document id is a ULID from the injected clock and is generated before the call, so
        // it is available for the audit entry even when the document call fails.
        var documentId = Domain.Ulid.NewUlid(clock.GetUtcNow());
        // Lines pass the product, scaled quantity and variant; the two null positions are not
        // filled from the Patron request.
        var lines = request.Lines.Select(l => new CreatePosInventoryDocumentLineRequest(l.ProductId, l.QuantityScaled, null, null, l.VariantId)).ToList();

        // Girilen birim maliyetler belgeyle aynı transaction içinde purchase_price'a yazılır.
        var costLines = request.Lines
            .Where(l => l.UnitCostMinor is > 0)
            .Select(l => (l.ProductId, UnitCostMinor: l.UnitCostMinor!.Value))
            .ToList();

        IResult result;
        try
        {
            // The callback runs with the document's connection and transaction, so the price
            // updates commit or roll back together with the document.
            result = await Pos.PosInventoryDocumentEndpointRouteBuilderExtensions.ExecuteDocumentCoreAsync(
                scope, "PURCHASE", paymentMethod, supplierId, null, null, null, documentId, request.Description, lines,
                factory, dialect, clock, printQueue, log, ct,
                beforeDocument: costLines.Count == 0 ? null : (conn, tx, token) =>
                    CatalogEndpointRouteBuilderExtensions.UpdatePurchasePricesInTransactionAsync(conn, tx, dialect, scope, costLines, clock.GetUtcNow(), token));
        }
        catch
        {
            // Hata durumunda anahtar serbest bırakılır ki istek yeniden denenebilsin.
            await idempotency.ReleaseAsync(scope.TenantId, "stock.entry", request.IdempotencyKey, CancellationToken.None);
            throw;
        }

        // Başarılı yanıt idempotency kaydına yazılır; aynı anahtarla tekrar aynı yanıt döner.
        var status = (result as IStatusCodeHttpResult)?.StatusCode ?? 200;
        var succeeded = status is >= 200 and < 300;
        if (succeeded)
        {
            await idempotency.CompleteAsync(scope.TenantId, "stock.entry", request.IdempotencyKey, status,
                (result as IValueHttpResult)?.Value ?? new { documentId }, ct);
        }
        else
        {
            await idempotency.ReleaseAsync(scope.TenantId, "stock.entry", request.IdempotencyKey, ct);
        }
        // The audit entry is written for both outcomes; failures carry HTTP_ followed by the
        // status code, for example HTTP_409.
        await audit.LogAsync(scope.TenantId, null, scopeResult.PatronUserId, null, "patron.stock.entry", "InventoryDocument", documentId, null,
            new { request.DocumentNo, LineCount = request.Lines.Count, PaymentMethod = paymentMethod, SupplierId = supplierId }, null, null, null, null,
            request.IdempotencyKey, succeeded, succeeded ? null : $"HTTP_{status}", ct);
        return result;
    }

    /// <summary>
    /// Exactly one of Scope and Error is set by ResolvePatronScopeAsync. PatronUserId accompanies a
    /// scope and is used as the acting user in audit entries.
    /// </summary>
    internal sealed record ScopeResolution(AuthenticatedScope? Scope, string? PatronUserId, IResult? Error);

    /// <summary>
    /// Used by every data handler. The X-Patron-User-Id header is required, but the scope itself
    /// comes from the installation's default branch and warehouse and a system cashier user, not
    /// from the Patron user.
    /// </summary>
    internal static async Task<ScopeResolution> ResolvePatronScopeAsync(HttpContext http, IPatronInstallationService installations, CancellationToken ct)
    {
        var patronUserId = http.Request.Headers["X-Patron-User-Id"].ToString();
        // The header check runs before any service call, so a missing header yields 400 even when
        // the installation is disabled.
        if (string.IsNullOrEmpty(patronUserId))
            return new ScopeResolution(null, null, Results.BadRequest(new { error = "X-Patron-User-Id başlığı zorunludur.", code = "MISSING_PATRON_USER" }));

        var tenantId = await installations.GetCurrentTenantIdAsync(ct);
        if (tenantId is null) return new ScopeResolution(null, null, Results.Json(new { error = "Kurulum etkin değil.", code = "PATRON_DISABLED" }, statusCode: 503));

        var defaultScope = await installations.ResolveDefaultScopeAsync(tenantId, ct);
        if (defaultScope is null) return new ScopeResolution(null, null, Results.Json(new { error = "Şube/depo bulunamadı.", code = "BRANCH_NOT_FOUND" }, statusCode: 503));

        // The system cashier id is fetched or created on every resolution and becomes the user id
        // inside the scope.
        var systemCashierUserId = await installations.GetOrCreateSystemUserIdAsync(tenantId, ct);
        return new ScopeResolution(PatronScopeFactory.Create(tenantId, defaultScope.Value.BranchId, defaultScope.Value.WarehouseId, systemCashierUserId), patronUserId, null);
    }

    /// <summary>
    /// Seçicide ürün kimlikleri varsa onları döndürür; yoksa kategori (ağaç modunda alt
    /// kategoriler dahil) ve arama filtresine uyan aktif ürünlerin kimliklerini listeler.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ResolveSelectorAsync(
        Data.IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        PatronBulkPriceSelector selector, CancellationToken ct, bool expandByBranchCategoryMode = false)
    {
        // Explicit ids are returned exactly as sent, without checking tenant, deletion or active
        // state; the category and search fields are then ignored.
        if (selector.ProductIds is { Count: > 0 } ids) return ids;

        using var conn = factory.Create();
        conn.Open();

        var categoryId = string.IsNullOrWhiteSpace(selector.CategoryId) ? null : selector.CategoryId;
        // Tree expansion happens only when the caller opts in and a category is given; the bulk
        // price handlers pass true.
        var categoryTreeMode = expandByBranchCategoryMode && categoryId is not null
            && await IsCategoryTreeModeAsync(conn, dialect, scope, ct);

        // Unlike the product list, the selector search matches only the folded product name, not
        // barcodes or scale PLU, and the result has no row limit.
        var term = string.IsNullOrWhiteSpace(selector.SearchTerm) ? null : "%" + SqlDialect.FoldSearchTerm(selector.SearchTerm.Trim()) + "%";
        var sql = $"""
            SELECT p.id FROM products p
             WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
               AND {CategoryFilterSql}
               AND (@Term IS NULL OR {dialect.SearchFold("p.name")} LIKE @Term)
             ORDER BY p.id
            """;
        var rows = await conn.QueryAsync<string>(new CommandDefinition(sql,
            new { scope.TenantId, CategoryId = categoryId, IncludeChildCategories = categoryTreeMode ? 1 : 0, Term = term }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Şube satış ayarlarında kategori modu 'tree' ise true döner.
    /// </summary>
    internal static async Task<bool> IsCategoryTreeModeAsync(IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, CancellationToken ct)
    {
        // Loads the branch sales settings on the caller's open connection; any mode other than
        // exactly "tree" counts as flat.
        var settings = await ParkedSaleEndpointRouteBuilderExtensions.LoadBranchSettingsAsync(conn, dialect, scope.TenantId, scope.BranchId, ct);
        return settings.CategoryMode == "tree";
    }

    /// <summary>
    /// Runs the action and, if it throws, awaits the release callback before rethrowing with the
    /// original stack. If the release itself throws, that exception replaces the original. Returned
    /// error results do not trigger a release.
    /// </summary>
    private static async Task<T> ReleaseKeyOnFailureAsync<T>(Func<Task<T>> action, Func<Task> release)
    {
        try
        {
            return await action();
        }
        catch
        {
            await release();
            throw;
        }
    }

    /// <summary>
    /// Dapper fills this by column alias: Id, Color, Size, and Stock from the COALESCE sum.
    /// </summary>
    private sealed class PatronVariantRow
    {
        public long Stock { get; set; }
        public string Id { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
    }

    /// <summary>
    /// Target of the duplicate-barcode query in CreateProductAsync; SalePriceMinor is the product's
    /// base price, not a branch price.
    /// </summary>
    private sealed class PatronExistingProductRow
    {
        public long SalePriceMinor { get; set; }
        public string ProductId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
    }

    /// <summary>
    /// Target of ResolveBarcodeAsync; the variant fields default to empty strings, matching the
    /// query's COALESCE fallbacks.
    /// </summary>
    private sealed class PatronBarcodeRow
    {
        public long SalePriceMinor { get; set; }
        public long PurchasePriceMinor { get; set; }
        public string ProductId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "";
        public string VariantId { get; set; } = "";
        public string VariantColor { get; set; } = "";
        public string VariantSize { get; set; } = "";
    }
}
