/*
 * Lets an owner-role user link this till to the central online-ordering hub and manage ordering
 * channels by forwarding each request to the hub through LicenseServerProxy. Every handler first
 * calls Guard, which checks the role, requires the request to come from the till itself for
 * writes, and validates the provider code; it then calls SendAsync, which builds the hub path,
 * adds an actor header, sets a 40-second timeout and turns a hub 401 into a 503. Connecting either
 * adopts a key the hub already knows or registers a new one, and stores it locally through
 * OnlineHubConnectionStore with an audit entry. Channel writes record the proxied outcome through
 * AuditResultAsync, and going live first requires the local connection status to show the till is
 * bound to this branch and running with that connection.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Reference;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Kasa-üzerinden online-platform kurulumu: işletme sahibi/teknisyen kendi
/// kasasında şube anahtarını, platform kimlik bilgilerini ve kanal
/// aç/kapa'yı yönetir.
///
/// Uçlar kasanın kendi yönetim yüzeyi altındadır (`/online/setup/*`,
/// SUPER_ADMIN); Hub'daki `/api/v1/device/online-setup/*` uçlarına istek
/// LicenseServerProxy ile taşınır. Yazan işlemler yalnız kasanın
/// kendisinden yapılabilir ve denetim kaydına düşer.
/// </summary>
public static partial class OnlineSetupEndpoints
{
    /// <summary>
    /// Root is the local route prefix; SendAsync prepends LicenseRoot to every hub path, so
    /// "/providers" is sent as "/api/v1/device/online-setup/providers".
    /// </summary>
    private const string
        Root = "/online/setup",
        LicenseRoot = "/api/v1/device/online-setup";

    /// <summary>
    /// Guard compares each "role" claim value to this constant with exact, case-sensitive string
    /// equality.
    /// </summary>
    public const string OwnerRole = "SUPER_ADMIN";   // işletme sahibi+teknisyen

    /// <summary>
    /// Shared by every SendAsync call; both the unavailable case and the bad-response case use the
    /// same error code.
    /// </summary>
    private static readonly LicenseProxyProfile Proxy = new(
        LoggerCategory: "OnlineSetup",
        LogLabel: "Online platform kurulumu",
        UnavailableCode: "ONLINE_SETUP_UNAVAILABLE",
        BadResponseCode: "ONLINE_SETUP_UNAVAILABLE");

    /// <summary>
    /// Guard checks provider codes against this pattern. ChannelPath inserts the code without
    /// escaping, so "shop_2" passes, while "Shop" or "a/b" gets a 400.
    /// </summary>
    [GeneratedRegex("^[a-z0-9_]{1,40}$")]
    private static partial Regex ProviderPattern();

    public static IEndpointRouteBuilder MapOnlineSetupEndpoints(
        this IEndpointRouteBuilder app)
    {
        // The group policy applies on top of the per-handler role check in Guard; a request must
        // pass both.
        RouteGroupBuilder group = app.MapGroup(Root)
            .RequireAuthorization("online.provider.config");

        group.MapGet("/providers", ProvidersAsync);
        group.MapGet("/store", StatusAsync);
        group.MapPost("/connect", ConnectAsync);
        // No route constraint is set on {providerCode}; each channel handler validates it through
        // Guard before any hub call.
        group.MapPut("/channels/{providerCode}", ChannelAsync);
        group.MapPost("/channels/{providerCode}/probe", ProbeAsync);
        group.MapPost("/channels/{providerCode}/go-live", GoLiveAsync);
        group.MapPut("/channels/{providerCode}/enabled", EnabledAsync);
        return app;
    }

    // ------------------------------------------------------------- uçlar

    private static async Task<IResult> ProvidersAsync(
        HttpContext http, ClaimsPrincipal user, CancellationToken ct)
    {
        // Reading is not a write, so the local-origin check is skipped and remote management
        // clients may list providers.
        IResult? guard = Guard(http, user, false);
        if (guard is not null) return guard;
        return await SendAsync(http, user, HttpMethod.Get,
            "/providers", null, ct);
    }

    private static async Task<IResult> StatusAsync(
        HttpContext http, ClaimsPrincipal user, OnlineHubConnectionStore store,
        OnlineHubBootState boot, OnlineGatewayOptions runtime, CancellationToken ct)
    {
        IResult? guard = Guard(http, user, false);
        if (guard is not null) return guard;

        var scope = AuthenticatedScope.From(user);
        // The remote store record and the local connection status are gathered separately; the
        // local part is built even when the hub call fails.
        IResult remote = await SendAsync(http, user, HttpMethod.Get, StorePath(scope), null, ct);
        OnlineHubConnectionStatus connection = OnlineHubConnectionEndpoints.BuildStatus(
            scope, store, boot, runtime, null);
        // A 200 is wrapped with the local status. A 404 carrying SETUP_STORE_NOT_FOUND means no
        // store is set up yet and is still a 200 with a null store. Any other 404 means the hub
        // lacks these endpoints and becomes a 503. Everything else passes through unchanged.
        return remote switch
        {
            JsonProxyResult { StatusCode: 200 } r =>
                Results.Ok(new OnlineSetupStatus(r.Body, connection)),
            JsonProxyResult { StatusCode: 404 } r when CodeOf(r) == "SETUP_STORE_NOT_FOUND" =>
                Results.Ok(new OnlineSetupStatus(null, connection)),
            JsonProxyResult { StatusCode: 404 } or IStatusCodeHttpResult { StatusCode: 404 } =>
                Results.Json(new { code = "ONLINE_SETUP_UNAVAILABLE", message = "Online platform kurulumu henüz bu sunucuda desteklenmiyor." }, statusCode: 503),
            _ => remote,
        };
    }

    /// <summary>
    /// Connect checks branch ownership, tries to adopt a known key, sets the store display name,
    /// registers a new key if none was adopted, and then replies with StatusAsync's view.
    /// </summary>
    private static async Task<IResult> ConnectAsync(
        OnlineSetupConnectRequest request, HttpContext http, ClaimsPrincipal user,
        OnlineHubConnectionStore store, OnlineHubBootState boot, OnlineGatewayOptions runtime,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        IResult? guard = Guard(http, user, mutating: true);
        if (guard is not null) return guard;
        var scope = AuthenticatedScope.From(user);

        OnlineHubConnection? saved;
        store.Load(out saved);
        // The environment key counts only when the gateway is enabled and its configured key
        // passes IsValidStoreKey.
        bool env = runtime.Enabled
                   && OnlineHubConnectionStore.IsValidStoreKey(runtime.StoreKey);
        // Binding to another tenant or branch is refused, either from the saved connection or from
        // environment settings that name a branch. Environment settings with an empty BranchId do
        // not take part in this check.
        if ((saved is not null && (saved.TenantId != scope.TenantId
                                   || saved.BranchId != scope.BranchId))
            || (env && !string.IsNullOrEmpty(runtime.BranchId)
                && (runtime.TenantId != scope.TenantId
                    || runtime.BranchId != scope.BranchId)))
        {
            return Results.Conflict(new
            {
                code = "ONLINE_SETUP_OTHER_BRANCH",
                message = "Bu kasa başka bir şubenin online siparişlerine bağlı. Şube değişikliği için DrabenoPOS destek ekibine başvurun.",
            });
        }

        // Kayıtlı ve ortam anahtarlarını sırayla dene; Hub'da tanınan
        // anahtar benimsenir (adopt).
        var candidates = new[] { saved?.StoreKey, env ? runtime.StoreKey : null }
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.Ordinal).ToList();
        // Candidates are the saved key first, then the environment key, with blanks dropped and
        // exact duplicates merged. If both are "K1", only one adopt call is made; if there are
        // none, the loop is skipped and a new key is registered.
        bool keyOk = false;
        foreach (string candidate in candidates)
        {
            IResult adopt = await SendAsync(http, user, HttpMethod.Post,
                StorePath(scope) + "/adopt", new { pullKey = candidate }, ct);
            // Saving happens only when the adopted key differs from the saved one, for example
            // when the environment key was adopted or nothing was saved before.
            if (adopt is JsonProxyResult { StatusCode: 200 })
            {
                keyOk = true;
                if (candidate != saved?.StoreKey)
                    await SaveKeyAsync(store, factory, dialect, scope, user, saved,
                        candidate, "online.setup.adopt", clock, ct);
                break;
            }
            // Only a 409 with SETUP_PULL_KEY_UNKNOWN moves on to the next candidate; any other
            // non-200 reply ends Connect and is returned to the caller.
            if (adopt is not JsonProxyResult { StatusCode: 409 } p
                || CodeOf(p) != "SETUP_PULL_KEY_UNKNOWN")
                return adopt;   // anahtar tanındı ama kurulum durumu nedeniyle red
        }

        // Mağaza adı: şube adı (branch_name), lokalde girilmez.
        string? name = System.Security.Claims.PrincipalExtensions.FindFirstValue(user, "branch_name");
        // The display name comes from the branch_name claim; a missing or blank claim sends null.
        IResult store_ = await SendAsync(http, user, HttpMethod.Put, StorePath(scope),
            new { displayName = string.IsNullOrWhiteSpace(name) ? null : name }, ct);
        // The store upsert must succeed before a key is registered; a failure here returns the
        // hub's reply and saves nothing locally.
        if (store_ is not JsonProxyResult { StatusCode: 200 }) return store_;

        // Reached when no candidate was adopted. A null request or a Force that is not true sends
        // force=false.
        if (!keyOk)
        {
            // Kayıt: Hub anahtarı ÜRETİR ve şubeye BAĞLAR.
            IResult reg = await SendAsync(http, user, HttpMethod.Post,
                StorePath(scope) + "/pos-key", new { force = request?.Force == true }, ct);
            if (reg is not JsonProxyResult { StatusCode: 200 } ok) return reg;
            // Any pullKey that is missing or not a string becomes null, and the validity check
            // below then rejects it.
            string? pullKey = ok.Body.TryGetProperty("pullKey", out JsonElement pk)
                              && pk.ValueKind == JsonValueKind.String
                ? pk.GetString()
                : null;
            // A key is saved locally only after it passes IsValidStoreKey; a bad key from the hub
            // is reported as 502 and leaves the saved connection untouched.
            if (!OnlineHubConnectionStore.IsValidStoreKey(pullKey))
                return Results.Json(new
                {
                    code = "ONLINE_SETUP_UNAVAILABLE",
                    message = "Online sipariş merkezinden geçersiz kasa anahtarı geldi.",
                }, statusCode: 502);
            await SaveKeyAsync(store, factory, dialect, scope, user, saved,
                pullKey!, "online.setup.connect", clock, ct);
        }

        // Cevap: güncel kurulum durumu.
        return await StatusAsync(http, user, store, boot, runtime, ct);
    }

    /// <summary>
    /// Returns the "code" string only when the body is a JSON object whose code is a string; every
    /// other shape yields null.
    /// </summary>
    private static string? CodeOf(JsonProxyResult r) =>
        r.Body.ValueKind == JsonValueKind.Object
        && r.Body.TryGetProperty("code", out JsonElement c)
        && c.ValueKind == JsonValueKind.String
            ? c.GetString()
            : null;

    /// <summary>
    /// Saves first and audits second. The audit records only hints of the old and new keys, never
    /// the keys themselves, and both use the same timestamp.
    /// </summary>
    private static async Task SaveKeyAsync(
        OnlineHubConnectionStore store, IDbConnectionFactory factory,
        SqlDialect dialect, AuthenticatedScope scope, ClaimsPrincipal user,
        OnlineHubConnection? before, string key, string action,
        TimeProvider clock, CancellationToken ct)
    {
        DateTimeOffset now = clock.GetUtcNow();
        store.Save(new OnlineHubConnection(key, scope.TenantId, scope.BranchId, now,
            scope.UserId));
        // The "before" part of the audit is null when no connection was saved earlier.
        await OnlineHubConnectionEndpoints.AuditAsync(factory, dialect, scope, action,
            before is null
                ? null
                : new { keyHint = OnlineHubConnectionStore.Hint(before.StoreKey) },
            new
            {
                keyHint = OnlineHubConnectionStore.Hint(key),
                actor = Actor(user),
            }, now, ct);
    }

    private static async Task<IResult> ChannelAsync(
        string providerCode, OnlineSetupChannelRequest request,
        HttpContext http, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        IResult? guard = Guard(http, user, mutating: true,
            providerCode: providerCode);
        if (guard is not null) return guard;
        // A missing body is rejected only after Guard, so role and origin errors take precedence.
        if (request is null)
            return Results.BadRequest(new
            {
                code = "ONLINE_SETUP_INVALID",
                message = "Geçersiz istek.",
            });
        var scope = AuthenticatedScope.From(user);

        // İl plaka kodu tenant kaydından gelir.
        string? plate = await TenantPlateAsync(factory, scope.TenantId, ct);

        // The contact plate is added from the tenant record; it is null when the province cannot
        // be matched.
        IResult result = await SendAsync(http, user, HttpMethod.Put,
            ChannelPath(scope, providerCode), new
            {
                settings = request.Settings,
                secrets = request.Secrets,
                providerStoreId = request.ProviderStoreId,
                contactPlate = plate,
            }, ct);
        // The audit entry is written whatever the hub replied, with the status and any error code
        // taken from the result.
        await AuditResultAsync(factory, dialect, scope, user,
            "online.setup.channel", providerCode, result, clock, ct);
        return result;
    }

    /// <summary>
    /// Probing is treated as a write by Guard, so it is allowed only from the till itself, but it
    /// writes no audit entry.
    /// </summary>
    private static async Task<IResult> ProbeAsync(
        string providerCode, HttpContext http, ClaimsPrincipal user,
        CancellationToken ct)
    {
        IResult? guard = Guard(http, user, mutating: true,
            providerCode: providerCode);
        if (guard is not null) return guard;
        // Yalnız sonda; denetim kaydı yazılmaz.
        return await SendAsync(http, user, HttpMethod.Post,
            ChannelPath(AuthenticatedScope.From(user), providerCode) + "/probe",
            null, ct);
    }

    private static async Task<IResult> GoLiveAsync(
        string providerCode, HttpContext http, ClaimsPrincipal user,
        OnlineHubConnectionStore store, OnlineHubBootState boot,
        OnlineGatewayOptions runtime, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        IResult? guard = Guard(http, user, mutating: true,
            providerCode: providerCode);
        if (guard is not null) return guard;
        var scope = AuthenticatedScope.From(user);

        // ÖNKOŞUL: kasa bu şubeye bağlanmış ve yeni bağlantıyla çalışıyor
        // olmalı; aksi hâlde siparişler kasaya düşmez.
        OnlineHubConnectionStatus pre = OnlineHubConnectionEndpoints.BuildStatus(
            scope, store, boot, runtime, null);
        // The till must have a saved connection for this exact branch before going live.
        if (!pre.Configured || !pre.SavedForThisBranch)
            return Results.Conflict(new
            {
                code = "ONLINE_SETUP_POS_NOT_CONNECTED",
                message = "Önce \"Kasayı bağla\" adımını tamamlayın.",
            });
        // A saved but not yet running connection also blocks going live, so orders are not
        // accepted while this till is not pulling them.
        if (pre.RestartRequired || !pre.RuntimeActive)
            return Results.Conflict(new
            {
                code = "ONLINE_SETUP_RESTART_REQUIRED",
                message = "Kasa yeni bağlantıyla henüz çalışmıyor. Önce kasa servisini yeniden başlatın; aksi hâlde siparişler kasaya düşmez.",
            });

        IResult result = await SendAsync(http, user, HttpMethod.Post,
            ChannelPath(scope, providerCode) + "/go-live", null, ct);
        // Refusals from the local checks above are returned without an audit entry; only forwarded
        // calls are audited.
        await AuditResultAsync(factory, dialect, scope, user,
            "online.setup.go_live", providerCode, result, clock, ct);
        return result;
    }

    private static async Task<IResult> EnabledAsync(
        string providerCode, OnlineSetupEnabledRequest request, HttpContext http,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        IResult? guard = Guard(http, user, mutating: true,
            providerCode: providerCode);
        if (guard is not null) return guard;
        if (request is null)
            return Results.BadRequest(new
            {
                code = "ONLINE_SETUP_INVALID",
                message = "Geçersiz istek.",
            });
        var scope = AuthenticatedScope.From(user);

        IResult result = await SendAsync(http, user, HttpMethod.Put,
            ChannelPath(scope, providerCode) + "/enabled",
            new { enabled = request.Enabled }, ct);
        // The audit action follows the requested value, not the hub's answer; a refused enable is
        // still logged as online.setup.enable, with its status.
        await AuditResultAsync(factory, dialect, scope, user,
            request.Enabled ? "online.setup.enable" : "online.setup.disable",
            providerCode, result, clock, ct);
        return result;
    }

    // ---------------------------------------------------------- yardımcılar

    private static string StorePath(AuthenticatedScope scope) =>
        "/stores/" + Uri.EscapeDataString(scope.BranchId);

    /// <summary>
    /// The branch id is URL-escaped but the provider code is not; callers must pass it through
    /// Guard first.
    /// </summary>
    private static string ChannelPath(AuthenticatedScope scope, string providerCode) =>
        StorePath(scope) + "/channels/" + providerCode;

    private static async Task<IResult> SendAsync(
        HttpContext http, ClaimsPrincipal user, HttpMethod method, string path,
        object? body, CancellationToken ct)
    {
        // The actor string goes to the hub in X-Setup-User and also into the local audit entries.
        var headers = new Dictionary<string, string> { ["X-Setup-User"] = Actor(user) };
        // Kurulum adımları uzun sürebilir; süre sınırı 40 sn.
        IResult result = await LicenseServerProxy.SendAsync(http, Proxy, method,
            LicenseRoot + path, body, ct, TimeSpan.FromSeconds(40), headers);
        // A result that carries no status code maps to 0 and is never rewritten below.
        int status = result switch
        {
            JsonProxyResult j => j.StatusCode,
            IStatusCodeHttpResult { StatusCode: { } c } => c,
            _ => 0,
        };
        // A hub 401 means this till failed authentication at the hub, so it is sent as a 503
        // instead of passing through as a 401 from this till.
        return status == 401
            ? Results.Json(new
            {
                code = "ONLINE_SETUP_UNAVAILABLE",
                message = "Kasa merkezi sunucuda doğrulanamadı; lisansı yenileyip tekrar deneyin.",
            }, statusCode: 503)
            : result;
    }

    /// <summary>
    /// A daily super-admin is recorded as "teknisyen"; anyone else is recorded as "sahip:" plus the
    /// NameIdentifier claim, then "sub", then "?".
    /// </summary>
    internal static string Actor(ClaimsPrincipal user) =>
        LicenseOperationalGateMiddleware.IsDailySuperAdmin(user)
            ? "teknisyen"
            : "sahip:" + (System.Security.Claims.PrincipalExtensions.FindFirstValue(user, ClaimTypes.NameIdentifier)
                             ?? System.Security.Claims.PrincipalExtensions.FindFirstValue(user, "sub")
                             ?? "?");

    /// <summary>
    /// Checks run in order: role, then local origin for writes, then provider code. The first
    /// failure is returned, and null means the request may proceed.
    /// </summary>
    internal static IResult? Guard(
        HttpContext http, ClaimsPrincipal user, bool mutating,
        string? providerCode = null)
    {
        // The claim type checked is the literal "role", not ClaimTypes.Role.
        if (!user.FindAll("role").Any(r => r.Value == OwnerRole))
            return Results.Json(new
            {
                code = "ONLINE_SETUP_OWNER_REQUIRED",
                message = "Online platform bağlantısını yalnız işletme sahibi ya da teknik servis yapabilir.",
            }, statusCode: 403);
        if (mutating && !OnlineHubConnectionEndpoints.IsLocalRequest(http))
            return Results.Json(new
            {
                code = "LOCAL_REQUEST_REQUIRED",
                message = "Bu işlem yalnız kasanın kendisinden yapılabilir.",
            }, statusCode: 403);
        if (providerCode is not null && !ProviderPattern().IsMatch(providerCode))
            return Results.BadRequest(new
            {
                code = "ONLINE_SETUP_INVALID",
                message = "Geçersiz platform kodu.",
            });
        return null;
    }

    /// <summary>
    /// Tenant'ın kayıtlı ilinin iki haneli plaka kodu; il bulunamazsa null.
    /// </summary>
    internal static async Task<string?> TenantPlateAsync(
        IDbConnectionFactory factory, string tenantId, CancellationToken ct)
    {
        using IDbConnection db = factory.Create();
        // A missing tenant row or a null il column both give null here and lead to a null plate.
        string? ilText = await db.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT il FROM tenants WHERE id = @tenantId",
            new { tenantId }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(ilText))
            return null;
        // Turkish upper-casing turns "i" into "İ", so "izmir" becomes "İZMİR". The match below is
        // exact and ordinal, so any other spelling difference from TurkeyProvinces names returns
        // null.
        string name = ilText!.Trim().ToUpper(
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        TurkeyProvinces.Province? province = TurkeyProvinces.All.FirstOrDefault(
            p => string.Equals(p.Name, name, StringComparison.Ordinal));
        // Formatted as two digits, so plate code 6 becomes "06".
        return province?.PlateCode.ToString("00",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    private static async Task AuditResultAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ClaimsPrincipal user, string action, string providerCode,
        IResult result, TimeProvider clock, CancellationToken ct)
    {
        // Built-in results are checked for IStatusCodeHttpResult first and proxy results second;
        // any other result is recorded as status 0.
        int status = result switch
        {
            IStatusCodeHttpResult { StatusCode: { } c } => c,
            JsonProxyResult j => j.StatusCode,
            _ => 0,
        };
        // An error code is recorded only from proxy results whose body is a JSON object with a
        // "code" property.
        string? resultCode = result is JsonProxyResult p
            && p.Body.ValueKind == JsonValueKind.Object
            && p.Body.TryGetProperty("code", out JsonElement code)
                ? code.GetString()
                : null;
        // These actions have no "before" state, so only the outcome, the provider and the actor
        // are recorded.
        await OnlineHubConnectionEndpoints.AuditAsync(factory, dialect, scope, action, null,
            new
            {
                providerCode,
                status,
                resultCode,
                // işlemi yapan (sahip ya da teknisyen)
                actor = Actor(user),
            },
            clock.GetUtcNow(), ct);
    }
}
