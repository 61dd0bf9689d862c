/*
 * Reads and saves a per-user UI language code in users.ui_locale. ReadAsync opens its own
 * connection and returns the stored code only when it is in Supported, so any other value reads as
 * null. The PUT route registered by MapUiLocalePreferenceEndpoints normalizes the requested code,
 * answers 400 for codes outside Supported, and writes the code, or null to clear it, for the user
 * and tenant taken from the caller's claims.
 */
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// The shopkeeper's UI language is stored server-side (users.ui_locale), so it follows the user
/// across every desktop. NULL = no choice (the device's own language decides); otherwise the value
/// is one of the supported set.
/// </summary>
public static class UiLocalePreference
{
    /// <summary>The supported UI-language set.</summary>
    public static readonly IReadOnlySet<string> Supported =
        new HashSet<string>(["tr", "en"], StringComparer.Ordinal);

    public static async Task<string?> ReadAsync(
        IDbConnectionFactory factory,
        string tenantId,
        string userId,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var locale = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT ui_locale FROM users WHERE id=@UserId AND tenant_id=@TenantId",
            new { UserId = userId, TenantId = tenantId },
            cancellationToken: ct));
        // Matching is ordinal and nothing is trimmed or lowercased here, so a stored "TR" or "de"
        // comes back as null.
        return locale is not null && Supported.Contains(locale) ? locale : null;
    }

    public static IEndpointRouteBuilder MapUiLocalePreferenceEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPut("/auth/me/ui-locale", SaveAsync);
        return app;
    }

    private static async Task<IResult> SaveAsync(
        UiLocaleRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        // A missing, empty or blank value becomes null, which clears the choice; " EN " becomes
        // "en".
        var locale = string.IsNullOrWhiteSpace(request?.UiLocale) ? null : request.UiLocale.Trim().ToLowerInvariant();
        if (locale is not null && !Supported.Contains(locale))
        {
            return Results.BadRequest(new { message = "Bu arayüz dili desteklenmiyor.", code = "UNSUPPORTED_UI_LOCALE" });
        }

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The deleted_at IS NULL filter means a soft-deleted user matches no row, so rows is 0 and
        // the caller gets the 404 below.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE users SET ui_locale=@Locale WHERE id=@UserId AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Locale = locale, scope.UserId, scope.TenantId },
            cancellationToken: ct));

        return rows == 0
            ? Results.NotFound(new { message = "Kullanıcı bulunamadı.", code = "USER_NOT_FOUND" })
            : Results.Ok(new { uiLocale = locale });
    }
}

public sealed record UiLocaleRequest(string? UiLocale);
