using System.Net.Http.Json;
using System.Text.Json;

namespace Drabeno.PatronGateway.Auth;

/// <summary>
/// Patron rotaları için minimal API endpoint filter.
///
/// Akış:
///   1) Patron session cookie'sini çöz. Geçersizse → 401 {reason: NO_SESSION}.
///   2) local-core üzerinden session'ı doğrula.
///      local-core erişilemiyorsa → 503 {reason: STORE_OFFLINE}, patron UI banner gösterebilsin.
///   3) valid = false → cookie'yi temizle, 401 {reason: SESSION_EXPIRED}.
///   4) valid = true → route handler'ında patron user id'si context.Items["PatronUserId"] üzerinden okunur.
/// </summary>
public sealed class PatronSessionRequiredFilter : IEndpointFilter
{
    public const string PatronUserIdItemKey = "PatronUserId";

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var cookies = http.RequestServices.GetRequiredService<PatronAuthCookies>();
        var localCore = http.RequestServices.GetRequiredService<LocalCoreClient>();

        var payload = cookies.TryReadSession(http.Request);
        if (payload is null)
        {
            return Results.Json(new { error = "Oturum bulunamadı.", reason = "NO_SESSION" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        // Passing RequestAborted stops the validation call when the client disconnects.
        var validateResult = await localCore.SendAsync(
            System.Net.Http.HttpMethod.Get,
            "/internal/patron/session/" + payload.SessionId + "/validate",
            null,
            null,
            http.RequestAborted);

        // Unreachable is reported as 503, not 401, and the cookie is kept, so a store outage never
        // logs the owner out.
        if (!validateResult.Reachable)
        {
            // Lokal DB veya local-core erişilemiyor → patron UI banner gösterebilsin.
            return Results.Json(new { error = "Mağaza cihazına şu anda ulaşılamıyor.", reason = "STORE_OFFLINE" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        // A missing body or a missing "valid" property counts as expired, so the session is only
        // accepted on an explicit true.
        bool valid = validateResult.Body?.RootElement.TryGetProperty("valid", out var vEl) == true && vEl.GetBoolean();
        if (!valid)
        {
            // Clearing the cookie makes the next request fail fast with NO_SESSION instead of
            // asking the store again.
            cookies.ClearSession(http.Response);
            return Results.Json(new { error = "Oturum süresi doldu.", reason = "SESSION_EXPIRED" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        // Route handlers read the user id from this key; it is set only after validation succeeds.
        http.Items[PatronUserIdItemKey] = payload.PatronUserId;
        return await next(context);
    }
}
