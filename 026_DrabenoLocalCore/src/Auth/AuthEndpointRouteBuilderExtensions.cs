/*
 * Registers three JSON endpoints under /auth. Login passes the request to AuthService and, on
 * success, hands the principal to the "BearerToken" handler, which writes the access and refresh
 * tokens. Refresh reverses that: it opens the refresh token with the same scheme's protector,
 * checks its expiry against TimeProvider, has AuthService re-check the session, then signs the old
 * principal in again. /auth/me combines the caller's claims with license status, enabled modules,
 * license policy, document facts and the stored UI locale.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Giriş oturumu uçları: /auth/login parolayı doğrular ve "BearerToken" şemasıyla oturum açar,
/// /auth/refresh yenileme token'ını doğrulayıp yeni token üretir, /auth/me oturumdaki kullanıcıyı,
/// lisans durumunu ve arayüz dilini döndürür.
/// </summary>
public static class AuthEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Returns the same app so calls can be chained; "login" and "refresh" are names of
    /// rate-limiter policies that have to be registered where the app is configured.
    /// </summary>
    public static WebApplication MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("/auth/login", async (
                LoginRequest request,
                HttpContext http,
                AuthService auth,
                TimeProvider clock,
                CancellationToken ct) =>
            {
                AuthenticatedUser? user;
                try
                {
                    // The audit context holds the remote IP, the trace id and the trimmed
                    // username; each can be null, since the ?. operators turn a missing address or
                    // username into null rather than an exception.
                    user = await auth.AuthenticateAsync(request, new LoginAuditContext(
                        http.Connection.RemoteIpAddress?.ToString(),
                        http.TraceIdentifier,
                        request.Username?.Trim()), ct);
                }
                catch (TerminalConvertedToClientException)
                {
                    // Only this exception is turned into a response, a 409 with a fixed code the
                    // client can match; any other exception from AuthenticateAsync propagates.
                    return Results.Json(new
                    {
                        reason = "Bu kasa Client moda çevrilmiş; satış ana kasaya bağlı ekrandan yapılır. Bu bilgisayardaki eski kurulum kullanılamaz.",
                        code = "TERMINAL_CONVERTED_TO_CLIENT",
                    }, statusCode: StatusCodes.Status409Conflict);
                }
                if (user == null)
                {
                    // Every null result gets the same message and code, so the response does not
                    // say whether the username or the secret was wrong.
                    return Results.Json(new
                    {
                        reason = "Kullanıcı adı veya giriş bilgisi hatalı.",
                        code = "INVALID_CREDENTIALS",
                    }, statusCode: StatusCodes.Status401Unauthorized);
                }

                // The bearer handler sets the expiry from BearerTokenExpiration (30 minutes, Program.cs),
                // as refresh does.
                var properties = new AuthenticationProperties
                {
                    IssuedUtc = clock.GetUtcNow(),
                    ExpiresUtc = clock.GetUtcNow().AddMinutes(30),
                    AllowRefresh = true
                };

                // SignIn with this scheme makes the bearer handler produce the token response
                // body; this code builds no tokens itself.
                return Results.SignIn(user.CreatePrincipal(), properties, BearerTokenDefaults.AuthenticationScheme);
            })
            .AllowAnonymous()
            .RequireRateLimiting("login");

    app.MapPost("/auth/refresh", async (
                RefreshRequest request,
                AuthService auth,
                IOptionsMonitor<BearerTokenOptions> bearerTokenOptions,
                TimeProvider clock,
                CancellationToken ct) =>
            {
                // The named options for the bearer scheme supply the same RefreshTokenProtector
                // that protected the token at sign-in, so tokens it issued can be read here.
                var options = bearerTokenOptions.Get(BearerTokenDefaults.AuthenticationScheme);
                // A token that cannot be unprotected yields a null ticket and falls into the
                // REFRESH_EXPIRED branch below.
                var ticket = options.RefreshTokenProtector.Unprotect(request.RefreshToken);
                // Rejects a ticket with no principal, one with no recorded expiry, or one whose
                // expiry is not in the future; expiry 12:00:00 checked at 12:00:00 is already
                // rejected.
                if (ticket?.Principal == null
                    || ticket.Properties?.ExpiresUtc is not { } refreshExpiresUtc
                    || clock.GetUtcNow() >= refreshExpiresUtc)
                {
                    return Results.Json(new
                    {
                        reason = "Oturum süresi doldu. Yeniden giriş yapın.",
                        code = "REFRESH_EXPIRED",
                    }, statusCode: StatusCodes.Status401Unauthorized);
                }

                // A valid, unexpired token is not enough on its own; AuthService decides whether
                // the principal's session still holds.
                var sessionValid = await auth.ValidateSessionAsync(ticket.Principal, ct);
                if (!sessionValid)
                {
                    return Results.Json(new
                    {
                        reason = "Oturum artık geçerli değil. Yeniden giriş yapın.",
                        code = "REFRESH_INVALID",
                    }, statusCode: StatusCodes.Status401Unauthorized);
                }

                // The new expiry counts from now: with a 30-minute BearerTokenExpiration, a
                // refresh at 10:15 gives 10:45.
                var refreshedProperties = new AuthenticationProperties
                {
                    IssuedUtc = clock.GetUtcNow(),
                    ExpiresUtc = clock.GetUtcNow().Add(options.BearerTokenExpiration),
                    AllowRefresh = true
                };

                // The principal comes from the old ticket, so the new tokens carry the claims
                // captured at login, not freshly loaded ones.
                return Results.SignIn(ticket.Principal, refreshedProperties, BearerTokenDefaults.AuthenticationScheme);
            })
            .AllowAnonymous()
            .RequireRateLimiting("refresh");

        app.MapGet("/auth/me", async (
                ClaimsPrincipal user,
                ILicenseActivationService licensing,
                IModuleEntitlementService modules,
                ILicensePolicyService licensePolicy,
                IDbConnectionFactory db,
                CancellationToken ct) =>
            {
                // The four licensing reads are awaited one after another before the response is
                // built.
                var status = await licensing.GetStatusAsync(ct);
                // A null license type becomes "Standart", so isPremium is true only for "Premium"
                // in any letter case.
                var licenseType = status.LicenseType ?? "Standart";

                var licensedModules = await modules.GetEnabledModulesAsync(ct);
                var policy = await licensePolicy.GetOperationalStateAsync(ct);
                var facts = await licensePolicy.GetDocumentFactsAsync(ct);
                // BlockReason is sent in its string form; the other policy fields are copied as
                // they are.
                var policyReview = new
                {
                    policy.IsOperational,
                    BlockReason = policy.BlockReason.ToString(),
                    policy.ReasonCode,
                    policy.UserMessage,
                    policy.RequiresOnlineValidation,
                    policy.OfflineDays
                };

                // shift_id is optional and yields null when absent; roles and permissions are
                // empty arrays when the principal has no such claims. uiLocale is read from the
                // database by tenant id and user id.
                return Results.Ok(new
                {
                    userId = ClaimValue.Required(user, ClaimTypes.NameIdentifier),
                    username = ClaimValue.Required(user, "preferred_username"),
                    fullName = ClaimValue.Required(user, ClaimTypes.Name),
                    tenantId = ClaimValue.Required(user, "tenant_id"),
                    tenantName = ClaimValue.Required(user, "tenant_name"),
                    branchId = ClaimValue.Required(user, "branch_id"),
                    branchName = ClaimValue.Required(user, "branch_name"),
                    terminalId = ClaimValue.Required(user, "terminal_id"),
                    terminalName = ClaimValue.Required(user, "terminal_name"),
                    warehouseId = ClaimValue.Required(user, "warehouse_id"),
                    authenticationMethod = ClaimValue.Required(user, "amr"),
                    shiftId = user.FindFirst("shift_id")?.Value,
                    roles = user.FindAll("role").Select(c => c.Value).ToArray(),
                    permissions = user.FindAll("permission").Select(c => c.Value).ToArray(),
                    licenseType,
                    isPremium = string.Equals(licenseType, "Premium", StringComparison.OrdinalIgnoreCase),
                    edition = facts.Edition,
                    enabledModules = licensedModules,
                    licensePolicy = policyReview,
                    uiLocale = await UiLocalePreference.ReadAsync(
                        db,
                        ClaimValue.Required(user, "tenant_id"),
                        ClaimValue.Required(user, ClaimTypes.NameIdentifier),
                        ct),
                });
            });

        return app;
    }
}

/// <summary>Token yenileme isteği; /auth/refresh ucu bu gövdeyi alır.</summary>
public sealed record RefreshRequest(string RefreshToken);

/// <summary>El terminali giriş hedefi: cihaz ve terminal kimliği.</summary>
public sealed record HandheldLoginTarget(string DeviceId, string TerminalId);

/// <summary>Kullanıcı adı ve parola ile giriş isteği; tanınmayan alanlar AdditionalProperties içinde toplanır.</summary>
public sealed record LoginRequest(string Username, string Password)
{
    /// <summary>
    /// Properties that do not bind to Username or Password land in this dictionary, which lets
    /// ContainsPin detect a "pin" field in any letter case.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? AdditionalProperties { get; init; }

    /// <summary>İstek gövdesinde "pin" alanı (büyük/küçük harf duyarsız) varsa true.</summary>
    public bool ContainsPin =>
        AdditionalProperties != null
        && AdditionalProperties.Keys.Any(key => string.Equals(key, "pin", StringComparison.OrdinalIgnoreCase));
}
