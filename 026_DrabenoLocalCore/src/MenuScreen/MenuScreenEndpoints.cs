/*
 * Exposes the menu-screen HTTP API as ASP.NET Core minimal-API endpoints for a kiosk-style menu
 * device and for the staff who configure it. A device first gets a bearer token from a
 * loopback-only route. With that token it reads its state, the catalog and product images, and can
 * unlock an admin session (a ticket sent back in a header for shell actions) or a waiter session
 * (a second bearer token). Management routes list terminals and edit per-terminal settings, admin
 * PINs and waiter PINs, limited to the caller's tenant and branch as read by AuthenticatedScope.
 * Guard turns MenuScreenValidationException into JSON error responses.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Kiosk;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Security;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;

namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Menü ekranı ucu: cihaza özel kimlik → satış menüsü.
/// </summary>
public static class MenuScreenEndpoints
{
    /// <summary>
    /// Registers every route with its authorization policy: device routes need
    /// menu_screen.catalog.read, the waiter profile needs restaurant.check.manage, and
    /// configuration routes need menu_screen.config.manage.
    /// </summary>
    public static IEndpointRouteBuilder MapMenuScreenEndpoints(this IEndpointRouteBuilder app)
    {
        // Only the token route is anonymous; it shares the "login" rate limiter with the PIN
        // unlock routes.
        app.MapPost("/menu-screen/auth/token", IssueTokenAsync)
            .AllowAnonymous().RequireRateLimiting("login");
        app.MapGet("/menu-screen/state", GetStateAsync).RequireAuthorization("menu_screen.catalog.read");
        app.MapGet("/menu-screen/catalog", GetCatalogAsync).RequireAuthorization("menu_screen.catalog.read");
        app.MapGet("/menu-screen/catalog/images/{fileName}", GetCatalogImageAsync)
            .RequireAuthorization("menu_screen.catalog.read");

        // Admin and waiter unlock require a device token, so a PIN is only tried from a device
        // that has already authenticated.
        app.MapPost("/menu-screen/admin/unlock", AdminUnlockAsync).RequireAuthorization("menu_screen.catalog.read")
            .RequireRateLimiting("login");
        app.MapPost("/menu-screen/admin/lock", AdminLock).RequireAuthorization("menu_screen.catalog.read");
        app.MapPost("/menu-screen/admin/shell-action", AdminShellActionAsync)
            .RequireAuthorization("menu_screen.catalog.read");

        app.MapPost("/menu-screen/waiter/unlock", WaiterUnlockAsync).RequireAuthorization("menu_screen.catalog.read")
            .RequireRateLimiting("login");
        app.MapGet("/menu-screen/waiter/me", WaiterMe).RequireAuthorization("restaurant.check.manage");

        app.MapGet("/menu-screen/terminals", ListTerminalsAsync).RequireAuthorization("menu_screen.config.manage");
        app.MapPost("/menu-screen/admin/provision", ProvisionAsync).RequireAuthorization("menu_screen.config.manage");
        app.MapPost("/menu-screen/admin/deprovision", DeprovisionAsync).RequireAuthorization("menu_screen.config.manage");
        app.MapGet("/menu-screen/configs/{terminalId}", GetConfigAsync).RequireAuthorization("menu_screen.config.manage");
        app.MapPut("/menu-screen/configs/{terminalId}", SaveConfigAsync).RequireAuthorization("menu_screen.config.manage");
        app.MapPut("/menu-screen/configs/{terminalId}/admin-pin", SetAdminPinAsync).RequireAuthorization("menu_screen.config.manage");
        app.MapGet("/menu-screen/waiter-pins", ListWaiterPinsAsync).RequireAuthorization("menu_screen.config.manage");
        app.MapPut("/menu-screen/waiter-pins/{userId}", SetWaiterPinAsync)
            .RequireAuthorization("menu_screen.config.manage");
        return app;
    }

    /// <summary>
    /// Issues the device's bearer token from a credential checked by MenuScreenIdentityService.
    /// </summary>
    private static async Task<IResult> IssueTokenAsync(
        MenuScreenTokenRequest request, HttpContext http, MenuScreenIdentityService identity, TimeProvider clock, CancellationToken ct)
    {
        // Dış arabirimde bu uç yok: yalnız yerel bağlantılar kabul edilir.
        if (http.Connection.RemoteIpAddress is { } ip && !System.Net.IPAddress.IsLoopback(ip))
        {
            // Replies 404 rather than 403, so a non-local caller sees the route as absent; this
            // applies only when a remote address is present.
            return Results.NotFound();
        }
        var user = await identity.AuthenticateAsync(request, ct);
        if (user is null)
        {
            // An unknown credential gets 401 with a fixed error code.
            return Results.Json(new { error = "MENU_SCREEN_CREDENTIAL_INVALID", message = "Menü ekranı kimliği doğrulanamadı." }, statusCode: 401);
        }
        // The token lasts 30 minutes from issue and cannot be refreshed, so the device must call
        // this route again to keep access.
        var props = new AuthenticationProperties
        {
            IssuedUtc = clock.GetUtcNow(),
            ExpiresUtc = clock.GetUtcNow().AddMinutes(30),
            AllowRefresh = false,
        };
        return Results.SignIn(user.CreatePrincipal(), props, BearerTokenDefaults.AuthenticationScheme);
    }

    /// <summary>
    /// Returns the device's own terminal view, identified by the terminal id in its token, not by a
    /// route parameter.
    /// </summary>
    private static async Task<IResult> GetStateAsync(
        System.Security.Claims.ClaimsPrincipal user, MenuScreenConfigRepository configs,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // A missing config row is not an error: version 0 and default settings are returned
        // instead.
        var row = await configs.GetAsync(conn, scope.TenantId, scope.TerminalId, ct);
        // Display names come from token claims and become empty strings when a claim is absent.
        // The admin-PIN flag is true only when the stored hash is non-empty.
        return Results.Ok(new MenuScreenStateView(
            scope.TerminalId,
            user.FindFirstValue("terminal_name") ?? "",
            user.FindFirstValue("branch_name") ?? "",
            user.FindFirstValue("tenant_name") ?? "",
            row?.RowVersion ?? 0,
            row?.Settings ?? MenuScreenSettings.Default,
            !string.IsNullOrEmpty(row?.AdminPinHash),
            clock.GetUtcNow()));
    }

    /// <summary>
    /// Serves the catalog for guests or, with ?scope=waiter (any casing), for waiter use.
    /// </summary>
    private static async Task<IResult> GetCatalogAsync(
        string? scope, System.Security.Claims.ClaimsPrincipal user, HttpContext http, KioskCatalogService catalog,
        MenuScreenConfigRepository configs, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var auth = AuthenticatedScope.From(user);
        var row = await configs.GetAsync(auth.TenantId, auth.TerminalId, ct);
        var settings = row?.Settings ?? MenuScreenSettings.Default;
        // Any other scope value, or none, is treated as the guest view.
        var forWaiter = string.Equals(scope, "waiter", StringComparison.OrdinalIgnoreCase);
        // Guests always get the "flat" category mode. Waiters get the mode stored in the branch's
        // parked-sale settings, which needs its own connection.
        var categoryMode = "flat";
        if (forWaiter)
        {
            using var conn = factory.Create();
            conn.Open();
            categoryMode = (await ParkedSaleEndpointRouteBuilderExtensions.LoadBranchSettingsAsync(
                conn, dialect, auth.TenantId, auth.BranchId, ct)).CategoryMode;
        }
        // The hidden-category and sold-out settings apply only to guests. For example,
        // SoldOutDisplay "HIDDEN" hides sold-out items for guests, while waiters still see them.
        var view = await catalog.LoadAsync(
            auth,
            hideSoldOut: !forWaiter && settings.SoldOutDisplay == "HIDDEN",
            includeBundles: false,
            ct: ct,
            hiddenCategoryIds: forWaiter ? null : settings.HiddenCategoryIds,
            categoryMode: categoryMode);
        // This is an exact string match between If-None-Match and the computed ETag. A client
        // resending the ETag it got gets a bodyless 304 until the catalog changes. A list of ETags
        // or a weak form does not match.
        if (http.Request.Headers.IfNoneMatch.ToString() == view.ETag)
        {
            return Results.StatusCode(StatusCodes.Status304NotModified);
        }
        // no-cache makes the client revalidate with this ETag each time instead of reusing a stale
        // copy.
        http.Response.Headers.ETag = view.ETag;
        http.Response.Headers.CacheControl = "no-cache";
        return Results.Ok(view);
    }

    /// <summary>
    /// Katalog görseli: <c>/menu-screen/catalog/images/{fileName}</c>; çözümleme <c>CatalogProductImages</c> ile yapılır.
    /// </summary>
    private static Task<IResult> GetCatalogImageAsync(
        string fileName, int? w, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        IAppDataPaths appDataPaths, HttpContext http, CancellationToken ct)
        => CatalogProductImages.ServeAsync(
            fileName, w, AuthenticatedScope.From(user).TenantId, factory, appDataPaths, http, ct);

    /// <summary>
    /// Checks the admin PIN through MenuScreenAdminService. On success it returns a ticket and its
    /// expiry for later admin calls.
    /// </summary>
    private static async Task<IResult> AdminUnlockAsync(
        MenuScreenAdminUnlockRequest request, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenAdminService admin, CancellationToken ct)
    {
        var result = await admin.UnlockAsync(AuthenticatedScope.From(user), request?.Pin, ct);
        if (result.Ok)
        {
            return Results.Ok(new { ticket = result.Ticket, expiresAt = result.ExpiresAt });
        }
        // Maps failure codes to status: MENU_SCREEN_ADMIN_LOCKED gives 429 with retryAfterSeconds,
        // MENU_SCREEN_ADMIN_PIN_NOT_SET gives 409, and any other code gives 401.
        var status = result.Code == "MENU_SCREEN_ADMIN_LOCKED" ? 429
                   : result.Code == "MENU_SCREEN_ADMIN_PIN_NOT_SET" ? 409
                   : 401;
        return Results.Json(
            new { error = result.Code, message = result.Message, retryAfterSeconds = result.RetryAfterSeconds },
            statusCode: status);
    }

    /// <summary>
    /// Ends the admin session for the caller's own terminal; it always answers ok.
    /// </summary>
    private static IResult AdminLock(
        System.Security.Claims.ClaimsPrincipal user, MenuScreenAdminService admin)
    {
        admin.Lock(AuthenticatedScope.From(user).TerminalId);
        return Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Performs one of three fixed shell actions. It needs both a device token and a valid admin
    /// ticket for the same terminal.
    /// </summary>
    private static async Task<IResult> AdminShellActionAsync(
        MenuScreenShellActionRequest request, HttpContext http, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenAdminService admin, MenuScreenIdentityService identity, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The ticket is read from the X-Menu-Screen-Admin-Ticket header. A missing header gives an
        // empty string, which is passed to the ticket check like any other value.
        if (!admin.IsTicketValid(scope.TerminalId, http.Request.Headers["X-Menu-Screen-Admin-Ticket"].ToString()))
        {
            return Results.Json(
                new { error = "MENU_SCREEN_ADMIN_TICKET_REQUIRED", message = "Yönetici oturumu yok ya da süresi doldu." },
                statusCode: 401);
        }
        // Input is trimmed and lower-cased, so " Restart " becomes "restart". A null action stays
        // null and fails the check below with 400.
        var action = request.Action?.Trim().ToLowerInvariant();
        if (action is not ("restart" or "exit" or "return_to_pos"))
        {
            return Results.Json(
                new { error = "MENU_SCREEN_SHELL_ACTION_INVALID", message = "action: restart | exit | return_to_pos" },
                statusCode: 400);
        }
        // Sabit eylem sınırı + kim/ne/ne zaman denetim izi — kabuk komutu çalıştırılmaz, ham metin/yol beklenmez.
        await admin.RecordShellActionAsync(scope, action, ct);
        // The action is recorded before deprovisioning, so the audit entry is written while the
        // device's scope is still bound.
        if (action == "return_to_pos")
        {
            // Operatör POS'a dönünce bu cihaz artık kiosk değil: bağlama + kimlik sıfırlanır.
            await identity.DeprovisionAsync(scope, scope.TerminalId, ct);
        }
        return Results.Ok(new { ok = true, action });
    }

    /// <summary>
    /// Checks a waiter PIN on the device and, if it matches, signs in a bearer session as that
    /// waiter.
    /// </summary>
    private static async Task<IResult> WaiterUnlockAsync(
        MenuScreenWaiterUnlockRequest request, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenWaiterService waiters, TimeProvider clock, CancellationToken ct)
    {
        var result = await waiters.UnlockAsync(AuthenticatedScope.From(user), request?.Pin, ct);
        if (result.User is null)
        {
            // Failures use the status code the waiter service chose, so lockout and wrong-PIN
            // responses are decided there.
            return Results.Json(
                new { error = result.Code, message = result.Message, retryAfterSeconds = result.RetryAfterSeconds },
                statusCode: result.StatusCode);
        }
        // Session length comes from MenuScreenWaiterService.SessionLifetime rather than the
        // device's fixed 30 minutes, and refresh is disabled.
        var properties = new AuthenticationProperties
        {
            IssuedUtc = clock.GetUtcNow(),
            ExpiresUtc = clock.GetUtcNow().Add(MenuScreenWaiterService.SessionLifetime),
            AllowRefresh = false,
        };
        return Results.SignIn(result.User.CreatePrincipal(), properties, BearerTokenDefaults.AuthenticationScheme);
    }

    /// <summary>
    /// Returns the signed-in waiter's id and name.
    /// </summary>
    private static IResult WaiterMe(System.Security.Claims.ClaimsPrincipal user)
    {
        // The route policy alone is not enough: the principal must also be a menu-screen waiter
        // session, otherwise the response is 403.
        if (!MenuScreenWaiterSurface.IsWaiterPrincipal(user))
        {
            return Results.Json(
                new { error = "MENU_SCREEN_WAITER_DENIED", message = "Yalnız menü ekranı garson oturumu." },
                statusCode: 403);
        }
        return Results.Ok(new MenuScreenWaiterMe(
            AuthenticatedScope.From(user).UserId,
            user.FindFirstValue(ClaimTypes.Name) ?? ""));
    }

    /// <summary>
    /// Lists waiter PIN entries. The full principal is passed so the service can apply its own
    /// checks beyond the scope.
    /// </summary>
    private static async Task<IResult> ListWaiterPinsAsync(
        System.Security.Claims.ClaimsPrincipal user, MenuScreenWaiterService waiters, CancellationToken ct)
        => Results.Ok(new { items = await waiters.ListPinsAsync(user, AuthenticatedScope.From(user), ct) });

    /// <summary>
    /// Sets or clears a waiter's PIN. A null, empty or whitespace PIN is sent as null, and the
    /// response then reports configured = false.
    /// </summary>
    private static Task<IResult> SetWaiterPinAsync(
        string userId, MenuScreenWaiterPinRequest request, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenWaiterService waiters, CancellationToken ct) => Guard(async () =>
    {
        var pin = string.IsNullOrWhiteSpace(request.Pin) ? null : request.Pin.Trim();
        await waiters.SetPinAsync(user, AuthenticatedScope.From(user), userId, pin, ct);
        return Results.Ok(new { ok = true, configured = pin is not null });
    });
    

    /// <summary>
    /// Lists the caller's branch terminals that are not soft-deleted, ordered by code.
    /// </summary>
    private static async Task<IResult> ListTerminalsAsync(
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The last column is 1 when a menu-screen config with a non-null credential_hash exists
        // for that terminal. It feeds the HasPin flag, so the flag reflects a provisioned
        // credential.
        var rows = await Dapper.SqlMapper.QueryAsync<(string Id, string Code, string Name, string Kind, long Active, long HasPin)>(
            conn,
            new Dapper.CommandDefinition("""
                SELECT t.id, t.code, t.name, t.terminal_kind, t.is_active,
                       CASE WHEN EXISTS (SELECT 1 FROM menu_screen_configs m
                                          WHERE m.tenant_id=t.tenant_id AND m.terminal_id=t.id AND m.credential_hash IS NOT NULL)
                            THEN 1 ELSE 0 END
                  FROM terminals t
                 WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.deleted_at IS NULL
                 ORDER BY t.code
                """, new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // The integer columns become booleans by comparing with zero. The final flag marks the row
        // whose id equals the caller's terminal, which is also returned as callerTerminalId.
        return Results.Ok(new
        {
            callerTerminalId = scope.TerminalId,
            items = rows.Select(r => new MenuScreenTerminalRow(r.Id, r.Code, r.Name, r.Kind, r.Active != 0, r.HasPin != 0, r.Id == scope.TerminalId)).ToList(),
        });
    }

    /// <summary>
    /// Provisions a menu-screen identity through the identity service. RotateSecret is false when
    /// the body or the field is missing.
    /// </summary>
    private static Task<IResult> ProvisionAsync(
        MenuScreenProvisionRequest request, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenIdentityService identity, CancellationToken ct) => Guard(async () =>
    {
        var result = await identity.ProvisionAsync(AuthenticatedScope.From(user), request?.RotateSecret ?? false, ct);
        return Results.Ok(result);
    });

    /// <summary>
    /// Removes a terminal's menu-screen binding and returns 204.
    /// </summary>
    private static Task<IResult> DeprovisionAsync(
        MenuScreenDeprovisionRequest request, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenIdentityService identity, CancellationToken ct) => Guard(async () =>
    {
        await identity.DeprovisionAsync(AuthenticatedScope.From(user), request.TerminalId, ct);
        return Results.NoContent();
    });

    /// <summary>
    /// Returns a terminal's settings after confirming the terminal belongs to the caller's tenant
    /// and branch.
    /// </summary>
    private static Task<IResult> GetConfigAsync(
        string terminalId, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenConfigRepository configs, IDbConnectionFactory factory, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(user);
        await RequireBranchTerminalAsync(factory, scope, terminalId, ct);
        using var conn = factory.Create();
        conn.Open();
        var row = await configs.GetAsync(conn, scope.TenantId, terminalId, ct);
        // A terminal with no stored row gets a default view: its id, default settings, both flags
        // false and version 0.
        return Results.Ok(row?.ToView() ?? new MenuScreenConfigView(terminalId, MenuScreenSettings.Default, false, false, 0));
    });

    /// <summary>
    /// Saves settings after the branch check. Missing settings fall back to the defaults, and both
    /// pass through Normalize before storage.
    /// </summary>
    private static Task<IResult> SaveConfigAsync(
        string terminalId, MenuScreenConfigUpsertRequest request, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenConfigRepository configs, IDbConnectionFactory factory, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(user);
        var branchId = await RequireBranchTerminalAsync(factory, scope, terminalId, ct);
        // Passes the client's ExpectedRowVersion and the caller's user id to the repository along
        // with the settings.
        var row = await configs.SaveSettingsAsync(
            scope.TenantId, branchId, terminalId, (request.Settings ?? MenuScreenSettings.Default).Normalize(),
            request.ExpectedRowVersion, scope.UserId, ct);
        return Results.Ok(row.ToView());
    });

    /// <summary>
    /// Sets or clears a terminal's admin PIN. Blank input clears it, the same way as for waiter
    /// PINs.
    /// </summary>
    private static Task<IResult> SetAdminPinAsync(
        string terminalId, MenuScreenAdminPinRequest request, System.Security.Claims.ClaimsPrincipal user,
        MenuScreenConfigRepository configs, IDbConnectionFactory factory, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(user);
        var branchId = await RequireBranchTerminalAsync(factory, scope, terminalId, ct);
        var pin = string.IsNullOrWhiteSpace(request.Pin) ? null : request.Pin.Trim();
        await configs.SetAdminPinAsync(scope.TenantId, branchId, terminalId, pin, scope.UserId, ct);
        return Results.Ok(new { ok = true, configured = pin is not null });
    });

    /// <summary>
    /// Confirms that a terminal exists, is not soft-deleted and sits in the caller's tenant and
    /// branch, then returns its branch id.
    /// </summary>
    private static async Task<string> RequireBranchTerminalAsync(
        IDbConnectionFactory factory, AuthenticatedScope scope, string terminalId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // Because branch_id is filtered to scope.BranchId, a found row always returns the caller's
        // own branch id.
        var branchId = await Dapper.SqlMapper.ExecuteScalarAsync<string>(conn, new Dapper.CommandDefinition(
            "SELECT branch_id FROM terminals WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = terminalId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // A missing terminal throws a 404 validation exception. This becomes a JSON response only
        // because every caller runs inside Guard.
        return branchId ?? throw new MenuScreenValidationException("MENU_SCREEN_TERMINAL_NOT_FOUND", "Terminal bulunamadı.", 404);
    }

    /// <summary>
    /// Runs an endpoint body and turns MenuScreenValidationException into JSON carrying its code,
    /// message and status. Any other exception is rethrown.
    /// </summary>
    private static async Task<IResult> Guard(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (MenuScreenValidationException ex)
        {
            return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: ex.StatusCode);
        }
    }
}
