/*
 * Exposes the patron sign-in API and relays each call to the store's internal core through
 * LocalCoreClient, turning its replies into browser-facing results. Login and refresh take the
 * core's session id, refresh token and user id and store them in a session cookie via
 * PatronAuthCookies. Logout and logout-all clear that cookie. Handlers behind
 * PatronSessionRequiredFilter read the user id from HttpContext.Items under one shared key. Four
 * of the six handlers answer 503 with STORE_OFFLINE when the core cannot be reached.
 */
using System.Net;
using System.Text.Json;
using Drabeno.PatronGateway.Auth;

namespace Drabeno.PatronGateway.Endpoints;

public static class PatronAuthEndpoints
{
    /// <summary>
    /// Handlers cast the entry under this key to string, so a missing entry or one of another type
    /// throws before the core is called.
    /// </summary>
    private const string PatronUserIdItemKey = "PatronUserId";

    /// <summary>
    /// Used by both login and refresh, so each successful refresh gives the cookie a fresh 30 days.
    /// </summary>
    private static readonly TimeSpan SessionCookieLifetime = TimeSpan.FromDays(30);

    public static IEndpointRouteBuilder MapPatronAuthEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/patron/auth");

        // Only login is throttled. Login, refresh and logout carry no session filter because they
        // either need no session or read the cookie themselves.
        group.MapPost("/login", LoginAsync)
            .RequireRateLimiting("patron-login");

        group.MapPost("/refresh", RefreshAsync);

        group.MapPost("/logout", LogoutAsync);

        // Endpoint filters run in the order they are added, so the session check runs before the
        // CSRF check.
        group.MapPost("/logout-all", LogoutAllAsync)
            .AddEndpointFilter<PatronSessionRequiredFilter>()
            .AddEndpointFilter<CsrfEndpointFilter>();

        group.MapPost("/change-password", ChangePasswordAsync)
            .AddEndpointFilter<PatronSessionRequiredFilter>()
            .AddEndpointFilter<CsrfEndpointFilter>();

        group.MapGet("/me", MeAsync)
            .AddEndpointFilter<PatronSessionRequiredFilter>();

        return app;
    }

    private static async Task<IResult> LoginAsync(
        LoginRequest request,
        HttpContext http,
        LocalCoreClient client,
        PatronAuthCookies cookies,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
        {
            return Results.BadRequest(new { message = "E-posta ve şifre zorunludur.", code = "INVALID_REQUEST" });
        }

        // A client without a device id gets a new Guid in "N" format, which is 32 hex digits with
        // no dashes.
        var deviceId = string.IsNullOrWhiteSpace(request.DeviceId) ? Guid.NewGuid().ToString("N") : request.DeviceId!;

        var result = await client.SendAsync(
            HttpMethod.Post,
            "/internal/patron/auth/login",
            body: new
            {
                email = request.Email,
                password = request.Password,
                deviceId,
                deviceLabel = request.DeviceLabel,
            },
            ct: ct);

        if (!result.Reachable)
        {
            return Results.Json(new { message = "Mağaza cihazına şu anda ulaşılamıyor.", code = "STORE_OFFLINE" }, statusCode: 503);
        }

        // A reachable core that answers 503 means patron access is turned off. This is reported
        // apart from STORE_OFFLINE so the client can tell the two cases apart.
        if (result.StatusCode == 503)
        {
            return Results.Json(new { message = "Patron erişimi bu mağazada etkin değil.", code = "PATRON_DISABLED" }, statusCode: 503);
        }

        var body = result.Body?.RootElement;
        var successEl = default(JsonElement);
        // Success needs a parsed body whose "success" property is true. GetBoolean throws if that
        // property is not a JSON boolean.
        var success = body != null && body.Value.TryGetProperty("success", out successEl) && successEl.GetBoolean();

        if (!success)
        {
            // The core's own code is passed through. INVALID_CREDENTIALS is used only when there
            // is no body or no "code" property, and the message stays the same generic text either
            // way.
            var code = body != null && body.Value.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : "INVALID_CREDENTIALS";
            return Results.Json(new { message = "E-posta veya şifre hatalı.", code }, statusCode: (int)HttpStatusCode.Unauthorized);
        }

        // Once success is true these three properties are required, and GetProperty throws if any
        // of them is missing.
        var sessionId = body!.Value.GetProperty("sessionId").GetString()!;
        var refreshToken = body.Value.GetProperty("refreshToken").GetString()!;
        var patronUserId = body.Value.GetProperty("patronUserId").GetString()!;
        var mustChange = body.Value.TryGetProperty("mustChangePassword", out var mustEl) && mustEl.GetBoolean();
        var displayName = body.Value.TryGetProperty("displayName", out var dnEl) ? dnEl.GetString() : null;

        cookies.IssueSession(http.Response, new PatronSessionCookiePayload(sessionId, refreshToken, patronUserId), SessionCookieLifetime);

        return Results.Ok(new { mustChangePassword = mustChange, displayName });
    }

    private static async Task<IResult> RefreshAsync(HttpContext http, LocalCoreClient client, PatronAuthCookies cookies, CancellationToken ct)
    {
        // Refresh depends only on the cookie. A null here means there is no usable session to
        // renew.
        var session = cookies.TryReadSession(http.Request);
        if (session is null)
        {
            return Results.Unauthorized();
        }

        var result = await client.SendAsync(
            HttpMethod.Post,
            "/internal/patron/auth/refresh",
            body: new { refreshToken = session.RefreshToken },
            ct: ct);

        if (!result.Reachable)
        {
            return Results.Json(new { message = "Mağaza cihazına şu anda ulaşılamıyor.", code = "STORE_OFFLINE" }, statusCode: 503);
        }

        // Any reply other than 200 clears the cookie, whether it is a rejected token or a server
        // error, so a refused refresh token is not kept in the browser.
        if (result.StatusCode != 200)
        {
            cookies.ClearSession(http.Response);
            return Results.Unauthorized();
        }

        var body = result.Body!.RootElement;
        var newSessionId = body.GetProperty("sessionId").GetString()!;
        var newRefreshToken = body.GetProperty("refreshToken").GetString()!;

        // The "with" copy keeps PatronUserId and swaps in the rotated session id and refresh
        // token.
        cookies.IssueSession(http.Response, session with { SessionId = newSessionId, RefreshToken = newRefreshToken }, SessionCookieLifetime);

        return Results.Ok(new { ok = true });
    }

    private static async Task<IResult> LogoutAsync(HttpContext http, LocalCoreClient client, PatronAuthCookies cookies, CancellationToken ct)
    {
        var session = cookies.TryReadSession(http.Request);
        // The core's reply is ignored and the cookie is cleared in every case. Logout therefore
        // succeeds locally even when the store is offline or no cookie exists.
        if (session is not null)
        {
            await client.SendAsync(
                HttpMethod.Post,
                "/internal/patron/auth/logout",
                patronUserId: session.PatronUserId,
                body: new { sessionId = session.SessionId },
                ct: ct);
        }

        cookies.ClearSession(http.Response);
        return Results.Ok(new { ok = true });
    }

    private static async Task<IResult> LogoutAllAsync(HttpContext http, LocalCoreClient client, PatronAuthCookies cookies, CancellationToken ct)
    {
        var patronUserId = (string)http.Items[PatronUserIdItemKey]!;

        var result = await client.SendAsync(
            HttpMethod.Post,
            "/internal/patron/auth/logout-all",
            patronUserId: patronUserId,
            body: new { patronUserId },
            ct: ct);

        // The cookie stays when the store did not revoke the sessions, so logout-all can be retried.
        if (!result.Reachable)
        {
            return Results.Json(new { message = "Mağaza cihazına şu anda ulaşılamıyor.", code = "STORE_OFFLINE" }, statusCode: 503);
        }

        if (result.StatusCode != 200)
        {
            // The core's JSON and status code are passed through unchanged. An empty object is
            // sent when the core returned no body.
            return Results.Json((object?)result.Body ?? new { }, statusCode: result.StatusCode);
        }

        cookies.ClearSession(http.Response);
        return Results.Ok(new { ok = true });
    }

    private static async Task<IResult> ChangePasswordAsync(ChangePasswordRequest request, HttpContext http, LocalCoreClient client, CancellationToken ct)
    {
        var patronUserId = (string)http.Items[PatronUserIdItemKey]!;

        var result = await client.SendAsync(
            HttpMethod.Post,
            "/internal/patron/auth/change-password",
            patronUserId: patronUserId,
            body: new
            {
                patronUserId,
                currentPassword = request.CurrentPassword,
                newPassword = request.NewPassword,
            },
            ct: ct);

        if (!result.Reachable)
        {
            return Results.Json(new { message = "Mağaza cihazına şu anda ulaşılamıyor.", code = "STORE_OFFLINE" }, statusCode: 503);
        }

        // Whatever the core answers is relayed as it is. The session cookie is left untouched,
        // even after a password change.
        return Results.Json((object?)result.Body ?? new { }, statusCode: result.StatusCode);
    }

    private static async Task<IResult> MeAsync(HttpContext http, LocalCoreClient client, CancellationToken ct)
    {
        var patronUserId = (string)http.Items[PatronUserIdItemKey]!;

        var result = await client.SendAsync(
            HttpMethod.Get,
            $"/internal/patron/users/{patronUserId}/devices",
            patronUserId: patronUserId,
            ct: ct);

        // Neither reachability nor status is checked here. The devices value is null when the core
        // returned no body, and an error body would be returned as the device list.
        return Results.Ok(new { patronUserId, devices = result.Body?.RootElement });
    }
}
