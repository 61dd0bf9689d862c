/*
 * Registers the handheld HTTP endpoints and implements their handlers. Issuing pairing codes,
 * listing devices and revoking them require the fiscal_device.manage policy and are scoped to the
 * caller's tenant and branch. Pairing, login and the login-user list are anonymous but rate
 * limited under the "login" limiter. Login and the user list both check a device id and secret
 * with ValidateDeviceAsync before doing anything else. Heartbeat needs any authenticated session,
 * then reads the device and terminal from that session's claims.
 */
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Restaurant;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Handheld;

public static class HandheldEndpointRouteBuilderExtensions
{
    /// <summary>
    /// These header names carry the paired device id and secret. Only LoginUsersAsync reads them
    /// here; LoginAsync takes the same pair from its JSON body instead.
    /// </summary>
    public const string DeviceHeader = "X-Handheld-Device";
    public const string SecretHeader = "X-Handheld-Secret";

    /// <summary>
    /// Returns the same app so calls can be chained. The three management routes share one policy,
    /// so changing who may issue codes or revoke devices means changing that policy.
    /// </summary>
    public static WebApplication MapHandheldEndpoints(this WebApplication app)
    {
        app.MapPost("/handheld/pairing-codes", CreatePairingCodeAsync)
            .RequireAuthorization("fiscal_device.manage");
        app.MapGet("/handheld/devices", ListAsync)
            .RequireAuthorization("fiscal_device.manage");
        app.MapDelete("/handheld/devices/{id}", RevokeAsync)
            .RequireAuthorization("fiscal_device.manage");
        app.MapPost("/handheld/pair", PairAsync)
            .RequireRateLimiting("login") // brute-force guard on the pairing code
            .AllowAnonymous();
        app.MapPost("/handheld/auth/login", LoginAsync)
            .RequireRateLimiting("login")
            .AllowAnonymous();
        app.MapGet("/handheld/login-users", LoginUsersAsync)
            .RequireRateLimiting("login")
            .AllowAnonymous();
        // No policy is named, so any authenticated session gets past routing. The handler then
        // returns 403 for sessions that lack a handheld device claim.
        app.MapPost("/handheld/heartbeat", HeartbeatAsync)
            .RequireAuthorization();

        return app;
    }

    private static async Task<IResult> CreatePairingCodeAsync(
        HandheldPairingCodeRequest? request,
        ClaimsPrincipal user,
        HandheldService service,
        IConfiguration config,
        WaiterLanRuntimeInfo runtime,
        HandheldTlsInfo tls,
        CancellationToken ct)
    {
        // The handheld pairs over the LAN; a code issued while the LAN listener is off could never pair,
        // so refuse up front.
        if (!runtime.BootEnabled)
        {
            return Results.Json(new
            {
                error = "WAITER_LAN_DISABLED",
                message = "Garson LAN portu kapalı. Teknik Servis > Garson Telefon Eşleştirme'den açıp servisi yeniden başlatın.",
            }, statusCode: StatusCodes.Status409Conflict);
        }

        // Tenant, branch and issuing user come from the caller's claims, so each code is tied to
        // the caller's branch. A missing request body passes a null name.
        var scope = AuthenticatedScope.From(user);
        var (code, expiresAt) = await service.CreatePairingCodeAsync(scope.TenantId, scope.BranchId, scope.UserId, request?.Name, ct);

        // QR payload for the handheld: LAN host, port, TLS certificate pin and the pairing code.
        var qrPayload = System.Text.Json.JsonSerializer.Serialize(new
        {
            version = 1,
            kind = "drabeno-handheld",
            host = WaiterAccessEndpointRouteBuilderExtensions.ResolveLanHost(config, runtime.Port),
            port = runtime.Port,
            tlsEnabled = runtime.TlsEnabled,
            tlsCertSha256 = tls.CertSha256,
            code,
        });
        // Converting the expiry to UTC before formatting with "O" gives clients an ISO 8601
        // round-trip timestamp that does not depend on the server's time zone. The code appears
        // both on its own and inside the QR JSON.
        return Results.Ok(new HandheldPairingCodeResponse(code, expiresAt.ToUniversalTime().ToString("O"), qrPayload));
    }

    private static async Task<IResult> ListAsync(ClaimsPrincipal user, HandheldService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return Results.Ok(await service.ListAsync(scope.TenantId, scope.BranchId, ct));
    }

    private static async Task<IResult> RevokeAsync(string id, ClaimsPrincipal user, HandheldService service, SessionValidationCache sessions, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The caller's tenant and branch are passed along with the id, and a false result becomes
        // a 404.
        var revoked = await service.RevokeAsync(scope.TenantId, scope.BranchId, id, ct);
        if (!revoked) return Results.NotFound(new { error = "HANDHELD_NOT_FOUND", message = "El terminali bulunamadı." });

        // Drop cached sessions so the revoked handheld's next request is rejected.
        sessions.InvalidateAll();
        return Results.NoContent();
    }

    private static async Task<IResult> PairAsync(HandheldPairRequest request, HandheldService service, CancellationToken ct)
    {
        // A null result stands for any rejected code. The rate limit on this route bounds how many
        // codes one client can try.
        var result = await service.PairAsync(request, ct);
        // 400 (not 401): the handheld's login screen reads it as "code invalid" rather than kicking a session.
        return result is null
            ? Results.Json(new { error = "PAIRING_CODE_INVALID", message = "Eşleştirme kodu geçersiz ya da süresi dolmuş. Kasadan yeni kod alın." }, statusCode: StatusCodes.Status400BadRequest)
            : Results.Ok(result);
    }

    private static async Task<IResult> LoginAsync(HandheldLoginRequest request, HttpContext http, HandheldService service,
        AuthService auth, TimeProvider clock, CancellationToken ct)
    {
        // Validate the pairing first, so an unpaired/revoked device is rejected without even trying the credentials.
        var identity = await service.ValidateDeviceAsync(request.DeviceId, request.DeviceSecret, ct);
        if (identity is null)
            return Results.Json(new { error = "HANDHELD_UNPAIRED", message = "Bu cihazın eşleşmesi geçersiz. Kasadan yeniden eşleştirin." },
                statusCode: StatusCodes.Status401Unauthorized);

        // The audit context records the remote IP (null when unknown), the request trace id and
        // the trimmed username. The target ties the sign-in to the validated device and its
        // terminal.
        var user = await auth.AuthenticateAsync(
            new LoginRequest(request.Username, request.Password),
            new LoginAuditContext(http.Connection.RemoteIpAddress?.ToString(), http.TraceIdentifier, request.Username?.Trim()),
            new HandheldLoginTarget(identity.DeviceId, identity.TerminalId),
            ct);
        if (user is null)
            return Results.Json(new { error = "Kullanıcı adı veya giriş bilgisi hatalı.", code = "INVALID_CREDENTIALS" },
                statusCode: StatusCodes.Status401Unauthorized);

        // Both times come from the injected TimeProvider, so a test clock controls them. The token
        // expires 30 minutes after issue, for example issued at 10:00 and expiring at 10:30, and
        // AllowRefresh permits renewing it.
        var props = new AuthenticationProperties
        {
            IssuedUtc = clock.GetUtcNow(),
            ExpiresUtc = clock.GetUtcNow().AddMinutes(30),
            AllowRefresh = true,
        };
        // Signing in with the bearer token scheme has that handler write the token response,
        // rather than the endpoint building a body itself.
        return Results.SignIn(user.CreatePrincipal(), props, BearerTokenDefaults.AuthenticationScheme);
    }

    // The handheld's user picker, called before any login. It is anonymous but gated on the
    // pairing headers: the branch comes from the paired device, never from client input.
    private static async Task<IResult> LoginUsersAsync(HttpContext http, HandheldService service, CancellationToken ct)
    {
        // Headers that are absent become empty strings rather than null, so ValidateDeviceAsync
        // always receives strings.
        var identity = await service.ValidateDeviceAsync(http.Request.Headers[DeviceHeader].ToString(), http.Request.Headers[SecretHeader].ToString(), ct);
        if (identity is null)
            return Results.Json(new { error = "HANDHELD_UNPAIRED", message = "Bu cihazın eşleşmesi geçersiz. Kasadan yeniden eşleştirin." },
                statusCode: StatusCodes.Status401Unauthorized);
        // Tenant and branch come from the validated device identity, so the users listed belong to
        // the device's branch.
        var users = await service.ListLoginUsersAsync(identity.TenantId, identity.BranchId, ct);
        return Results.Ok(new { data = users });
    }

    private static async Task<IResult> HeartbeatAsync(HandheldHeartbeatRequest request, ClaimsPrincipal user, HandheldService service, CancellationToken ct)
    {
        // Only principals carrying handheld_device_id count as handheld sessions. Other bearer
        // sessions pass route authorization but stop here with a 403.
        var deviceId = user.FindFirst("handheld_device_id")?.Value;
        if (string.IsNullOrEmpty(deviceId))
            return Results.Json(new { error = "NOT_HANDHELD_SESSION", message = "Bu uç yalnız el terminali oturumuyla çağrılır." },
                statusCode: StatusCodes.Status403Forbidden);

        // The terminal comes from the session's claims; the body does not choose it.
        var terminalId = ClaimValue.Required(user, "terminal_id");
        // Ip and AppVersion are taken from the body as the device reports them, and the service
        // result is returned unchanged.
        var result = await service.HeartbeatAsync(deviceId, terminalId, request.Ip, request.AppVersion, ct);
        return Results.Ok(result);
    }
}
