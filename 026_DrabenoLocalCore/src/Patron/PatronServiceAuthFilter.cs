/*
 * Guards endpoints with a signed-request check. Once the installation's raw service secret is
 * found, a request must carry timestamp, nonce and signature headers. Its timestamp must lie
 * within five minutes of the clock, PatronHmac.Verify must accept the signature over method, path
 * plus query, timestamp and nonce, and the nonce-timestamp pair must be new. Each failing step
 * returns a JSON error with a code, and only a request that passes every step reaches next.
 */
using System.Collections.Concurrent;
using Drabeno.Patron.Shared;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Patron;

public sealed class PatronServiceAuthFilter : IEndpointFilter
{
    private static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Static, so seen nonces are shared by every filter instance in the process; each entry maps
    /// nonce-plus-timestamp to the request time, which the purge step uses.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> SeenNonces = new();

    private readonly IPatronInstallationService _installations;
    private readonly TimeProvider _clock;

    public PatronServiceAuthFilter(IPatronInstallationService installations, TimeProvider clock)
    {
        _installations = installations;
        _clock = clock;
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;

        var secret = await _installations.TryGetRawServiceSecretAsync(http.RequestAborted);
        if (secret is null)
        {
            return Results.Json(new { error = "Patron modülü etkin değil.", code = "PATRON_DISABLED" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }

        var timestampHeader = http.Request.Headers["X-Patron-Timestamp"].ToString();
        var nonce = http.Request.Headers["X-Patron-Nonce"].ToString();
        var signature = http.Request.Headers["X-Patron-Signature"].ToString();

        if (string.IsNullOrEmpty(timestampHeader) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(signature)
            || !long.TryParse(timestampHeader, out var timestampSeconds))
        {
            return Results.Json(new { error = "İmza başlıkları eksik.", code = "SERVICE_AUTH_MISSING" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var timestamp = DateTimeOffset.FromUnixTimeSeconds(timestampSeconds);
        var now = _clock.GetUtcNow();
        // Duration makes the window symmetric: with now at 1,000,300 s, timestamps from 1,000,000
        // through 1,000,600 pass, so clock skew in either direction is tolerated.
        if ((now - timestamp).Duration() > ReplayWindow)
        {
            return Results.Json(new { error = "İstek zaman damgası geçersiz.", code = "SERVICE_AUTH_EXPIRED" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var pathAndQuery = http.Request.Path + http.Request.QueryString;
        if (!PatronHmac.Verify(secret, http.Request.Method, pathAndQuery, timestampHeader, nonce, signature))
        {
            return Results.Json(new { error = "İmza doğrulanamadı.", code = "SERVICE_AUTH_INVALID" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        // Nonces are recorded only after the signature checks out, so unsigned requests add no
        // entries, and TryAdd keeps the duplicate check atomic under concurrent requests.
        PurgeExpiredNonces(now);
        var nonceKey = $"{nonce}:{timestampSeconds}";
        if (!SeenNonces.TryAdd(nonceKey, timestamp))
        {
            return Results.Json(new { error = "İstek tekrarlandı (replay).", code = "SERVICE_AUTH_REPLAY" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        return await next(context);
    }

    private static void PurgeExpiredNonces(DateTimeOffset now)
    {
        foreach (var (key, timestamp) in SeenNonces)
        {
            if (now - timestamp > ReplayWindow)
            {
                SeenNonces.TryRemove(key, out _);
            }
        }
    }
}
