/*
 * Exposes the cashier-facing HTTP endpoints of a point-of-sale terminal: listing cashiers,
 * switching the signed-in cashier, closing the current shift, and an anonymous user list for the
 * login screen. Identity comes from the caller's claims through AuthenticatedScope, or from the
 * injected TerminalIdentity for the anonymous list. Switching authenticates the incoming cashier
 * first and only then, in one transaction, closes the terminal's open shift and opens or reuses
 * one for the new user before issuing a fresh bearer token. Closing a shift commits locally first
 * and then may ask the online marketplace service to close platforms for the day.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Online;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// same-terminal cashier switching.
/// terminal logout screen'deki cashier listesi için anon list endpoint.
/// </summary>
public static class CashierSwitchEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Three routes require an authenticated caller, and login-users is anonymous; switch and shift
    /// close share the "cashier-switch" rate-limit policy.
    /// </summary>
    public static IEndpointRouteBuilder MapCashierSwitchEndpoints(this IEndpointRouteBuilder app)
    {
        // List cashiers on this terminal (frontend dropdown).
        app.MapGet("/pos/cashiers", GetCashiersAsync).RequireAuthorization();

        app.MapPost("/pos/cashier/switch", SwitchCashierAsync).RequireAuthorization().RequireRateLimiting("cashier-switch");

        // Vardiyayı kapat; şubede açık vardiya kalmadıysa online platformları gün sonu için kapat.
        app.MapPost("/pos/shift/close", CloseShiftAsync).RequireAuthorization().RequireRateLimiting("cashier-switch");

        // anon: login screen'deki cashier dropdown buradan dolduruluyor.
        // Terminal'in tenant'a bağlı olduğunu doğrular; aktif tenant'taki aktif kullanıcılar listelenir.
        app.MapGet("/auth/login-users", GetLoginUsersAsync)
        .AllowAnonymous()
        .RequireRateLimiting("login");  // brute-force koruma

        return app;
    }

    /// <summary>
    /// Returns users who hold at least one non-deleted role in the caller's tenant, where the
    /// assignment is tenant-wide (null branch) or for the caller's branch; DISTINCT collapses users
    /// with several matching roles into one row.
    /// </summary>
    private static async Task<IResult> GetCashiersAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Tenant araciligiyla 2026 rol-jsonb kaymalarıyla çalışmaması için user_roles + roles üzerinden
        var rows = await conn.QueryAsync<CashierRow>(new CommandDefinition("SELECT DISTINCT u.id AS \"Id\", u.username AS \"Username\", u.full_name AS \"FullName\"\r\n  FROM users u\r\n  JOIN user_roles ur ON ur.user_id = u.id\r\n  JOIN roles r ON r.id = ur.role_id AND r.tenant_id=@TenantId AND r.deleted_at IS NULL\r\n WHERE u.tenant_id=@TenantId AND u.is_active AND u.deleted_at IS NULL\r\n   AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId)\r\n ORDER BY u.full_name", new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        return Results.Ok(new { Users = rows.Select(u => new { u.Id, u.Username, u.FullName }).ToArray() });
    }

    /// <summary>
    /// Credentials are checked before any connection or transaction is opened, so a failed login
    /// leaves the outgoing cashier's shift and token untouched.
    /// </summary>
    private static async Task<IResult> SwitchCashierAsync(
        LoginRequest request,
        ClaimsPrincipal currentUser,
        HttpContext http,
        AuthService auth,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(currentUser);
        var now = clock.GetUtcNow();

        AuthenticatedUser? next;
        try
        {
            next = await auth.AuthenticateAsync(request, new LoginAuditContext(
                http.Connection.RemoteIpAddress?.ToString(),
                http.TraceIdentifier,
                request.Username?.Trim()), ct);
        }
        catch (TerminalConvertedToClientException)
        {
            // A terminal that has been converted to Client mode gets 409 with the fixed machine
            // code, so the UI can tell it apart from bad credentials.
            return Results.Json(new { message = TerminalConvertedToClientException.UserMessage, code = TerminalConvertedToClientException.Code }, statusCode: StatusCodes.Status409Conflict);
        }

        // Wrong PIN / wrong tenant → always 401; never close the current shift.
        if (next is null)
            return Results.Json(new { message = "Kullanıcı adı veya şifre hatalı.", code = "INVALID_CREDENTIALS" }, statusCode: StatusCodes.Status401Unauthorized);

        string? switchedShiftId = null;
        using var conn = factory.Create();
        conn.Open();
        // Closing the old shift and opening the new one share this transaction, so both are
        // committed together or neither is.
        using var tx = conn.BeginTransaction();

        // Close the outgoing cashier's shift (even if the new user has no shift yet),
        // then, if the incoming cashier works with shifts, open or reuse one on this terminal.
        var closedShift = await ShiftService.CloseOpenShiftAsync(
            conn, tx, dialect, scope.TenantId, scope.TerminalId, now, ct);
        // A null ShiftId on the authenticated user means the incoming cashier does not work with
        // shifts, so no shift is opened and switchedShiftId stays null.
        if (next.ShiftId is not null)
        {
            switchedShiftId = await ShiftService.GetOrOpenShiftAsync(
                conn, tx, dialect, scope.TenantId, next.BranchId, scope.TerminalId, next.UserId, now, ct);
        }

        // The commit comes before the response header is written, so the header only reports a
        // closure that has been persisted.
        tx.Commit();
        if (closedShift is not null)
            http.Response.Headers["X-Drabeno-Closed-Shift"] = System.Text.Json.JsonSerializer.Serialize(new
            {
                closedShift.ShiftId,
                closedShift.UserId,
                closedShift.OpenedAt,
                closedShift.ClosedAt,
                closedShift.CashTotalMinor,
                closedShift.CardTotalMinor,
                closedShift.SaleCount,
                closedShift.ExpectedCashMinor
            });

        // Issue a FRESH token (new exp) bound to the resolved shift.
        var principal = (switchedShiftId == next.ShiftId ? next : next with { ShiftId = switchedShiftId })
            .CreatePrincipal();
        // The token is valid for 30 minutes from the switch time, for example 10:00 to 10:30, and
        // may be refreshed.
        var authProperties = new AuthenticationProperties
        {
            IssuedUtc = now,
            ExpiresUtc = now.AddMinutes(30),
            AllowRefresh = true
        };

        // The resolved principal is signed in under the "BearerToken" scheme. If
        // GetOrOpenShiftAsync returned "s-new" while next carried "s-old", the token carries
        // "s-new"; when they match, next is used unchanged.
        return Results.SignIn(principal, authProperties, "BearerToken");
    }

    /// <summary>
    /// Closes whatever shift is open on the caller's terminal and reports it; a null ClosedShift
    /// means nothing was open, and platform closing is then skipped.
    /// </summary>
    private static async Task<IResult> CloseShiftAsync(
        ClaimsPrincipal currentUser,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        HttpContext http,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(currentUser);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        var closedShift = await ShiftService.CloseOpenShiftAsync(
            conn, tx, dialect, scope.TenantId, scope.TerminalId, clock.GetUtcNow(), ct);
        // The local closure is committed before any online call, so a later marketplace failure
        // cannot roll it back.
        tx.Commit();

        IReadOnlyList<string> closedPlatforms = Array.Empty<string>();
        if (closedShift is not null)
        {
            // The marketplace service is optional; when it is not registered, ClosedPlatforms
            // stays empty.
            var online = http.RequestServices.GetService<OnlineMarketplaceService>();
            if (online is not null)
            {
                try
                {
                    // Aynı branch'te başka açık vardiya kalmadıysa gün tamamen kapanmış demektir.
                    var openCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM shifts WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status='Open'",
                        new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

                    // Only when no shift in the branch is still open does closing count as end of
                    // day for the online platforms.
                    if (openCount == 0)
                    {
                        closedPlatforms = await online.CloseOnEndOfDayAsync(scope, ct);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Yerel kapatma başarılı; online başarısızlığı günü kapatmayı geri almaz.
                    var logging = http.RequestServices.GetService<Microsoft.Extensions.Logging.ILoggerFactory>();
                    // Failures other than cancellation are logged as a warning and the response
                    // still reports the closed shift, with an empty platform list.
                    logging?.CreateLogger("CashierSwitch")
                        .LogWarning(ex, "Gün sonu online platform kapatma kuyruğa alınamadı.");
                }
            }
        }

        return Results.Ok(new
        {
            ClosedShift = closedShift is null ? null : new
            {
                closedShift.ShiftId,
                closedShift.UserId,
                closedShift.OpenedAt,
                closedShift.ClosedAt,
                closedShift.CashTotalMinor,
                closedShift.CardTotalMinor,
                closedShift.SaleCount,
                closedShift.ExpectedCashMinor
            },
            ClosedPlatforms = closedPlatforms
        });
    }

    /// <summary>
    /// Anonymous lookup keyed only by the injected terminal identity; missing ids, an unknown or
    /// inactive terminal, and any error all yield the same empty Users array.
    /// </summary>
    private static async Task<IResult> GetLoginUsersAsync(
        TerminalIdentity terminalIdentity,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var terminalId = terminalIdentity.TerminalId;
        var tenantId = terminalIdentity.TenantId;
        if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(tenantId))
            return Results.Ok(new { Users = Array.Empty<object>() });
        try
        {
            using var conn = factory.Create();
            conn.Open();
            // tx yok, list read-only.
            // Terminal tenant'a bagli mi?
            var terminalTenant = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition("SELECT branch_id FROM terminals\r\n WHERE id=@TerminalId AND tenant_id=@TenantId AND is_active AND deleted_at IS NULL", new { TerminalId = terminalId, TenantId = tenantId }, cancellationToken: ct));
            // The query returns the terminal's branch_id, so a matching terminal row with a null
            // branch also ends here with an empty list.
            if (terminalTenant is null) return Results.Ok(new { Users = Array.Empty<object>() });
            // Tenant araciligiyla 2026 rol-jsonb kaymalarıyla çalışmaması için user_roles + roles üzerinden
            var rows = await conn.QueryAsync<CashierRow>(new CommandDefinition("SELECT DISTINCT u.id AS \"Id\", u.username AS \"Username\", u.full_name AS \"FullName\"\r\n  FROM users u\r\n  JOIN user_roles ur ON ur.user_id = u.id\r\n  JOIN roles r ON r.id = ur.role_id AND r.tenant_id=@TenantId AND r.deleted_at IS NULL\r\n WHERE u.tenant_id=@TenantId AND u.is_active AND u.deleted_at IS NULL\r\n   AND (ur.branch_id IS NULL OR ur.branch_id=@BranchId)\r\n ORDER BY u.full_name", new { TenantId = tenantId, BranchId = terminalTenant }, cancellationToken: ct));
            return Results.Ok(new { Users = rows.Select(u => new { u.Id, u.Username, u.FullName }).ToArray() });
        }
        catch
        {
            // Catching everything keeps the anonymous endpoint's response shape identical whether
            // the lookup failed or simply found nothing.
            return Results.Ok(new { Users = Array.Empty<object>() });
        }
    }

    /// <summary>
    /// Dapper fills this record from the column aliases Id, Username and FullName in the two user
    /// queries.
    /// </summary>
    private sealed record CashierRow(string Id, string Username, string FullName);
}
