/*
 * Issues, reads and clears the patron session cookie and its CSRF companion cookie. IssueSession
 * serializes the payload to JSON, encrypts it with a Data Protection protector and writes it as an
 * HttpOnly cookie. It then writes a fresh random token to a second, script-readable cookie with
 * the same lifetime. TryReadSession reverses the encryption on later requests, ValidateCsrf
 * compares the token cookie with the X-CSRF-Token header, and ClearSession removes both cookies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace Drabeno.PatronGateway.Auth;

public sealed record PatronSessionCookiePayload(string SessionId, string RefreshToken, string PatronUserId);

/// <summary>
/// Patron oturum cookie'leri: ASP.NET Core Data Protection ile korunur. HttpOnly, Secure (prod), SameSite=Strict;
/// CSRF double-submit token ayrı (erişilebilir) cookie.
/// </summary>
public sealed class PatronAuthCookies
{
    /// <summary>
    /// The purpose isolates the protector: a value protected under one purpose cannot be
    /// unprotected under another, so changing this string makes every issued session cookie
    /// unreadable.
    /// </summary>
    private const string ProtectorPurpose = "Drabeno.PatronGateway.SessionCookie.v1";
    private const string CsrfProtectorPurpose = "Drabeno.PatronGateway.Csrf.v1";

    private readonly IDataProtector _sessionProtector;
    private readonly IDataProtector _csrfProtector;
    private readonly string _cookieName;
    private readonly string _csrfCookieName;
    private readonly bool _isDevelopment;

    public PatronAuthCookies(
        IDataProtectionProvider dataProtection,
        IConfiguration configuration,
        IWebHostEnvironment env)
    {
        _sessionProtector = dataProtection.CreateProtector(ProtectorPurpose);
        _csrfProtector = dataProtection.CreateProtector(CsrfProtectorPurpose);
        _cookieName = configuration["Patron:CookieName"] ?? "drabeno_patron_session";
        _csrfCookieName = configuration["Patron:CsrfCookieName"] ?? "drabeno_patron_csrf";
        // In development both cookies drop the Secure flag, so they are still sent over plain
        // HTTP.
        _isDevelopment = env.IsDevelopment();
    }

    public void IssueSession(HttpResponse response, PatronSessionCookiePayload payload, TimeSpan lifetime)
    {
        var json = JsonSerializer.Serialize(payload);
        var protectedValue = _sessionProtector.Protect(json);

        response.Cookies.Append(_cookieName, protectedValue, new CookieOptions
        {
            HttpOnly = true,
            Secure = !_isDevelopment,
            SameSite = SameSiteMode.Strict,
            Expires = DateTimeOffset.UtcNow.Add(lifetime),
            Path = "/",
            IsEssential = true,
        });

        // 24 random bytes give a 48-character hex token; a new token is generated on every issue,
        // so each new session gets its own token.
        var csrfToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        response.Cookies.Append(_csrfCookieName, csrfToken, new CookieOptions
        {
            HttpOnly = false,
            Secure = !_isDevelopment,
            SameSite = SameSiteMode.Strict,
            Expires = DateTimeOffset.UtcNow.Add(lifetime),
            Path = "/",
            IsEssential = true,
        });
    }

    public PatronSessionCookiePayload? TryReadSession(HttpRequest request)
    {
        if (!request.Cookies.TryGetValue(_cookieName, out var protectedValue) || string.IsNullOrEmpty(protectedValue))
        {
            return null;
        }

        try
        {
            // A tampered cookie, or one protected with a key that is no longer in the key ring,
            // throws CryptographicException and is treated as having no session.
            var json = _sessionProtector.Unprotect(protectedValue);
            return JsonSerializer.Deserialize<PatronSessionCookiePayload>(json);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public bool ValidateCsrf(HttpRequest request)
    {
        if (!request.Cookies.TryGetValue(_csrfCookieName, out var cookieToken) || string.IsNullOrEmpty(cookieToken))
        {
            return false;
        }

        var headerToken = request.Headers["X-CSRF-Token"].ToString();
        if (string.IsNullOrEmpty(headerToken))
        {
            return false;
        }

        // The comparison does not stop at the first differing byte; inputs whose UTF-8 lengths
        // differ simply return false.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(cookieToken),
            Encoding.UTF8.GetBytes(headerToken));
    }

    public void ClearSession(HttpResponse response)
    {
        // Deletion uses the same Path that the cookies were issued with; a different path would
        // leave the issued cookies in place.
        response.Cookies.Delete(_cookieName, new CookieOptions { Path = "/" });
        response.Cookies.Delete(_csrfCookieName, new CookieOptions { Path = "/" });
    }
}
