/*
 * Serves the endpoints that read, replace and clear the one stored primary Online Hub connection,
 * and that list, add and remove extra brand keys for the caller's tenant and branch. Every
 * changing handler runs the same steps in order: Guard, then local input checks, then a key check
 * against the Hub at the configured base URL, then a write to the store, then an audit row. Each
 * handler answers with a status rebuilt from the store. That status compares the stored data with
 * the fingerprints kept in OnlineHubBootState and with the running gateway options. The comparison
 * shows whether the running gateway still matches what is stored or needs a restart.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online Hub hesap bağlantısı ve ek marka anahtarlarının yönetimi. Değiştiren istekler yalnız kasanın
/// kendisinden (loopback) ve günlük yönetici şifresiyle açılmış süper admin oturumundan kabul edilir.
/// Kaydedilen anahtar önce Hub'a sınatılır; Hub anahtarı reddederse kayıt yapılmaz.
/// </summary>
public static class OnlineHubConnectionEndpoints
{
    /// <summary>
    /// One route is shared by the GET, PUT and DELETE handlers for the primary connection.
    /// </summary>
    private const string Url = "/technical/online-hub";

    /// <summary>
    /// All six routes need only the "system.diagnostics.view" policy. The two GET handlers stop
    /// there, while the changing handlers also call Guard themselves.
    /// </summary>
    public static IEndpointRouteBuilder MapOnlineHubConnectionEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(Url, GetAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPut(Url, SaveAsync).RequireAuthorization("system.diagnostics.view");
        app.MapDelete(Url, ClearAsync).RequireAuthorization("system.diagnostics.view");

        // ek markalar.
        app.MapGet("/technical/online-hub/brands", ListBrandsAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPost("/technical/online-hub/brands", AddBrandAsync).RequireAuthorization("system.diagnostics.view");
        app.MapDelete("/technical/online-hub/brands/{id}", RemoveBrandAsync).RequireAuthorization("system.diagnostics.view");

        return app;
    }

    // ---------------- ek markalar ----------------

    private static OnlineHubBrandsStatus BuildBrandsStatus(
        AuthenticatedScope scope, OnlineHubBrandStore brands, OnlineHubBootState boot, OnlineGatewayOptions runtime)
    {
        // Only this tenant's and branch's brands are listed. A brand counts as active when its id
        // is among the extra brands of the running options, matched with an ordinal comparison.
        var mine = brands.Load().Where(b => b.TenantId == scope.TenantId && b.BranchId == scope.BranchId).ToList();
        var active = new HashSet<string>(runtime.ExtraBrands?.Select(b => b.Id) ?? [], StringComparer.Ordinal);
        var items = mine.Select(b => new OnlineHubBrandItem(
            b.Id, b.Name, OnlineHubConnectionStore.Hint(b.StoreKey), b.SavedAtUtc, active.Contains(b.Id))).ToList();
        // A null boot fingerprint is treated as an empty string. Any difference from the
        // fingerprint of the stored list means the running gateway was started with another set of
        // brands.
        bool restartRequired = (boot.BrandsFingerprint ?? "") != OnlineHubBrandStore.Fingerprint(mine);
        return new OnlineHubBrandsStatus(items, restartRequired);
    }

    private static IResult ListBrandsAsync(
        ClaimsPrincipal user, OnlineHubBrandStore brands, OnlineHubBootState boot, OnlineGatewayOptions runtime)
        => Results.Ok(BuildBrandsStatus(AuthenticatedScope.From(user), brands, boot, runtime));

    /// <summary>
    /// Only a key check result of Rejected blocks the save. Any other result lets it through and is
    /// written, upper-cased, into the audit record.
    /// </summary>
    private static async Task<IResult> AddBrandAsync(
        OnlineHubBrandRequest request, HttpContext http, ClaimsPrincipal user,
        OnlineHubConnectionStore store, OnlineHubBrandStore brands, OnlineHubBootState boot,
        OnlineGatewayOptions runtime, IOnlineHubKeyVerifier verifier, Microsoft.Extensions.Configuration.IConfiguration config,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var guard = Guard(http, user);
        if (guard is not null) return guard;

        var name = request.Name?.Trim();
        var key = request.StoreKey?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 60)
            return Results.BadRequest(new { error = "Marka adı 1–60 karakter olmalı.", code = "ONLINE_HUB_BRAND_NAME_INVALID" });
        if (!OnlineHubConnectionStore.IsValidStoreKey(key))
            return Results.BadRequest(new { error = "Anahtar Hub konsolundaki \"Kasa bağla\" adımında verilen mhp_ ile başlayan değer olmalı.", code = "ONLINE_HUB_KEY_INVALID" });

        var scope = AuthenticatedScope.From(user);
        // The primary connection must load as Ok and belong to the caller's tenant and branch. A
        // primary saved for another branch therefore counts as missing.
        if (store.Load(out var primary) != OnlineHubConnectionLoadState.Ok || primary is null
            || primary.TenantId != scope.TenantId || primary.BranchId != scope.BranchId)
            return Results.BadRequest(new { error = "Önce ana markanın Hub bağlantısını kaydedin.", code = "ONLINE_HUB_PRIMARY_REQUIRED" });

        // The full list is kept because Save writes back every brand, including those of other
        // branches. The filtered list is used only for the checks below.
        var all = brands.Load().ToList();
        var mine = all.Where(b => b.TenantId == scope.TenantId && b.BranchId == scope.BranchId).ToList();

        // Aynı anahtar iki markaya atanamaz.
        if (key == primary.StoreKey || mine.Any(b => b.StoreKey == key))
            return Results.Conflict(new { error = "Bu anahtar zaten kayıtlı.", code = "ONLINE_HUB_BRAND_DUPLICATE_KEY" });
        // Names are compared ignoring case, so "Kebap" and "kebap" clash. Keys are compared
        // exactly, and only against the primary key and this branch's brands.
        if (mine.Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Results.Conflict(new { error = "Bu adla bir marka zaten var.", code = "ONLINE_HUB_BRAND_DUPLICATE_NAME" });
        // Only this branch's brands count toward the limit, so the request is refused once the
        // count has already reached MaxBrands.
        if (mine.Count >= OnlineHubBrandStore.MaxBrands)
            return Results.BadRequest(new { error = $"En fazla {OnlineHubBrandStore.MaxBrands} ek marka eklenebilir.", code = "ONLINE_HUB_BRAND_LIMIT" });

        // The network check runs only after all local checks have passed.
        var check = await verifier.VerifyAsync(OnlineHubGatewayResolver.StoredKeyBaseUrl(config), key, ct);
        if (check == OnlineHubKeyCheck.Rejected)
            return Results.BadRequest(new { error = "Hub bu anahtarı tanımadı. Konsolda markanın mağazasındaki kasa bağlantısını ve anahtarı kontrol edin.", code = "ONLINE_HUB_KEY_REJECTED" });

        // One timestamp feeds the ULID, SavedAtUtc and the audit row, so all three agree.
        var now = clock.GetUtcNow();
        var brand = new OnlineHubBrand(
            Ulid.NewUlid(now).ToString(),
            name,
            key,
            scope.TenantId,
            scope.BranchId,
            now,
            scope.UserId);
        all.Add(brand);
        brands.Save(all);

        // The audit row holds only the key hint, never the full key. The "before" value is null
        // because the brand is new.
        await AuditAsync(factory, dialect, scope, "online.hub_brand.add", null,
            new { id = brand.Id, name, storeKeyHint = OnlineHubConnectionStore.Hint(key), hubCheck = check.ToString().ToUpperInvariant() }, now, ct);
        return Results.Ok(BuildBrandsStatus(scope, brands, boot, runtime));
    }

    private static async Task<IResult> RemoveBrandAsync(
        string id, HttpContext http, ClaimsPrincipal user,
        OnlineHubBrandStore brands, OnlineHubBootState boot, OnlineGatewayOptions runtime,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var guard = Guard(http, user);
        if (guard is not null) return guard;

        var scope = AuthenticatedScope.From(user);
        var all = brands.Load().ToList();
        // The id must also match the caller's tenant and branch. An id belonging to another branch
        // therefore gives 404, just like an unknown id.
        var removed = all.FirstOrDefault(b => b.Id == id && b.TenantId == scope.TenantId && b.BranchId == scope.BranchId);
        if (removed is null) return Results.NotFound(new { error = "Marka bulunamadı." });

        all.Remove(removed);
        brands.Save(all);

        await AuditAsync(factory, dialect, scope, "online.hub_brand.remove",
            new { id = removed.Id, name = removed.Name, storeKeyHint = OnlineHubConnectionStore.Hint(removed.StoreKey) }, null,
            clock.GetUtcNow(), ct);
        return Results.Ok(BuildBrandsStatus(scope, brands, boot, runtime));
    }

    /// <summary>
    /// No Guard runs here, so any holder of the policy can read the status from any address.
    /// </summary>
    private static IResult GetAsync(
        ClaimsPrincipal user, OnlineHubConnectionStore store, OnlineHubBootState boot, OnlineGatewayOptions runtime)
        => Results.Ok(BuildStatus(AuthenticatedScope.From(user), store, boot, runtime, null));

    private static async Task<IResult> SaveAsync(
        OnlineHubConnectionRequest request, HttpContext http, ClaimsPrincipal user,
        OnlineHubConnectionStore store, OnlineHubBootState boot, OnlineGatewayOptions runtime,
        IOnlineHubKeyVerifier verifier, Microsoft.Extensions.Configuration.IConfiguration config,
        IDbConnectionFactory factory, SqlDialect dialect,
        TimeProvider clock, CancellationToken ct)
    {
        var guard = Guard(http, user);
        if (guard is not null) return guard;

        // Unlike AddBrandAsync, this replaces the primary connection whatever tenant or branch it
        // was saved for, and it does not compare the key with the extra brands.
        var key = request.StoreKey?.Trim();
        if (!OnlineHubConnectionStore.IsValidStoreKey(key))
            return Results.BadRequest(new
            {
                error = "Anahtar Hub konsolundaki \"Kasa bağla\" adımında verilen mhp_ ile başlayan değer olmalı.",
                code = "ONLINE_HUB_KEY_INVALID",
            });

        var check = await verifier.VerifyAsync(OnlineHubGatewayResolver.StoredKeyBaseUrl(config), key, ct);
        if (check == OnlineHubKeyCheck.Rejected)
            return Results.BadRequest(new
            {
                error = "Hub bu anahtarı tanımadı. Konsoldaki kasa bağlantısını ve anahtarı kontrol edin (anahtar yenilendiyse eskisi geçersizdir).",
                code = "ONLINE_HUB_KEY_REJECTED",
            });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The old record is read before Save so the audit row can show the previous key hint; the
        // load state is not checked.
        store.Load(out var existing);
        // The null-forgiving operator relies on the format check above having accepted the key.
        store.Save(new OnlineHubConnection(key!, scope.TenantId, scope.BranchId, now, scope.UserId));

        var checkLabel = check.ToString().ToUpperInvariant();
        await AuditAsync(factory, dialect, scope, "online.hub_connection.update",
            existing is null ? null : new { storeKeyHint = OnlineHubConnectionStore.Hint(existing.StoreKey) },
            new { storeKeyHint = OnlineHubConnectionStore.Hint(key), hubCheck = checkLabel }, now, ct);
        return Results.Ok(BuildStatus(scope, store, boot, runtime, checkLabel));
    }

    private static async Task<IResult> ClearAsync(
        HttpContext http, ClaimsPrincipal user,
        OnlineHubConnectionStore store, OnlineHubBootState boot, OnlineGatewayOptions runtime,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var guard = Guard(http, user);
        if (guard is not null) return guard;

        var scope = AuthenticatedScope.From(user);
        store.Load(out var existing);
        // An audit row is written only when Clear reports that something was removed. Clearing an
        // empty store still returns the status.
        if (store.Clear())
            await AuditAsync(factory, dialect, scope, "online.hub_connection.clear",
                existing is null ? null : new { storeKeyHint = OnlineHubConnectionStore.Hint(existing.StoreKey) },
                null, clock.GetUtcNow(), ct);

        return Results.Ok(BuildStatus(scope, store, boot, runtime, null));
    }

    internal static OnlineHubConnectionStatus BuildStatus(
        AuthenticatedScope scope, OnlineHubConnectionStore store, OnlineHubBootState boot, OnlineGatewayOptions runtime, string? hubCheck)
    {
        var loadState = store.Load(out var c);
        // A restart is needed in three cases, each traced through the code. A key is stored but
        // the gateway was started from a source other than "TECHNICAL". The source is "TECHNICAL"
        // but the stored key's fingerprint differs from the one at boot. No key is stored but the
        // gateway still runs from a "TECHNICAL" key.
        bool restartRequired = c is not null
            ? boot.Source != "TECHNICAL" || boot.StoreKeyFingerprint != OnlineHubConnectionStore.Fingerprint(c.StoreKey)
            : boot.Source == "TECHNICAL";
        // The runtime counts as active only when it is enabled and has a non-blank base URL and
        // store key. The base URL is exposed only in that case.
        bool activeEnabled = runtime.Enabled && !string.IsNullOrWhiteSpace(runtime.BaseUrl)
                             && !string.IsNullOrWhiteSpace(runtime.StoreKey);
        // SavedForThisBranch is false when the stored connection belongs to another tenant or
        // branch. Configured stays true in that case.
        return new OnlineHubConnectionStatus(
            Configured: c is not null,
            Unreadable: loadState == OnlineHubConnectionLoadState.Unreadable,
            KeyHint: c is null ? null : OnlineHubConnectionStore.Hint(c.StoreKey),
            SavedAtUtc: c?.SavedAtUtc,
            SavedForThisBranch: c is not null && c.TenantId == scope.TenantId && c.BranchId == scope.BranchId,
            RuntimeSource: boot.Source,
            RuntimeActive: activeEnabled,
            RuntimeBaseUrl: activeEnabled ? runtime.BaseUrl : null,
            RestartRequired: restartRequired,
            HubCheck: hubCheck);
    }

    // ---------------- yetkilendirme ----------------

    private static IResult? Guard(HttpContext http, ClaimsPrincipal user)
    {
        // Guard returns null to allow the request, or else a ready 403 JSON result that the
        // handler returns as is. The address is checked before the session.
        if (!IsLocalRequest(http))
            return Results.Json(new
            {
                error = "Hub bağlantısı yalnız kasanın kendisinden değiştirilebilir.",
                code = "LOCAL_REQUEST_REQUIRED",
            }, statusCode: StatusCodes.Status403Forbidden);

        // Both claims are needed: the "amr" claim must be "daily_admin" and at least one "role"
        // claim must be "SUPER_ADMIN".
        bool dailyAdmin = user.FindFirstValue("amr") == "daily_admin"
                          && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");
        if (!dailyAdmin)
            return Results.Json(new
            {
                error = "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
                code = "DAILY_SUPER_ADMIN_REQUIRED",
            }, statusCode: StatusCodes.Status403Forbidden);

        return null;
    }

    /// <summary>
    /// İstek kasanın kendisinden (loopback) mi geliyor? Uzak adresi olmayan istekler yerel sayılır.
    /// </summary>
    internal static bool IsLocalRequest(HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        if (remote is null) return true; // uzak adresi olmayan istekler (ör. Unix soketi) yereldir
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        return IPAddress.IsLoopback(remote);
    }

    // ---------------- denetim ----------------

    internal static async Task AuditAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        string action, object? before, object? after, DateTimeOffset now, CancellationToken ct)
    {
        // Each audit row opens its own connection and transaction, and runs after the store has
        // already been saved. For brand actions too, the entity type is recorded as
        // OnlineHubConnection and the entity id is the branch id.
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        await CariLedger.InsertAuditAsync(
            conn, tx, dialect, scope, action, nameof(OnlineHubConnection),
            scope.BranchId, before, after, now, ct);
        // The transaction is committed only after the insert completes. If the insert throws, the
        // transaction is disposed without a commit.
        tx.Commit();
    }
}
