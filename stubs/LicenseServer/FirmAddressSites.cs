// Stand-in for the licence server's firm-address (site) API for admitted devices, written from LocalCore's
// FirmAddressEndpoints and FirmAddressContracts: GET /api/v1/device/site, GET /api/v1/device/site/check?slug=,
// PUT /api/v1/device/site {slug}. A device is admitted with AdmitDevice (as after a registration the real
// server accepted); each admitted installation may hold one slug, and a slug belongs to one installation.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Drabeno.Stubs.LicenseServer;

public sealed partial class LicenseServerStandIn
{
    private readonly ConcurrentDictionary<string, string> _deviceTokens = new();
    private readonly ConcurrentDictionary<string, string> _slugs = new();
    private readonly object _siteGate = new();

    public string SiteBaseDomain { get; init; } = "drabeno.test";

    /// <summary>Issues a device token for the installation and returns it.</summary>
    public string AdmitDevice(string installationId)
    {
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _deviceTokens[token] = installationId;
        return token;
    }

    private void MapSiteRoutes(WebApplication app)
    {
        app.MapGet("/api/v1/device/site", (HttpContext http) =>
            AdmittedInstallation(http) is { } id ? Results.Json(Site(id)) : Refuse(http, null, StatusCodes.Status401Unauthorized, "DEVICE_TOKEN_INVALID"));

        app.MapGet("/api/v1/device/site/check", (HttpContext http, string? slug) =>
        {
            if (AdmittedInstallation(http) is not { } id)
                return Refuse(http, null, StatusCodes.Status401Unauthorized, "DEVICE_TOKEN_INVALID");
            var normalized = Normalize(slug);
            var valid = normalized is not null;
            return Results.Json(new
            {
                normalized,
                valid,
                errorCode = valid ? null : "SLUG_INVALID",
                available = valid && (OwnerOf(normalized!) ?? id) == id,
                url = valid ? Url(normalized!) : null,
            });
        });

        app.MapPut("/api/v1/device/site", async (HttpContext http) =>
        {
            if (AdmittedInstallation(http) is not { } id)
                return Refuse(http, null, StatusCodes.Status401Unauthorized, "DEVICE_TOKEN_INVALID");
            var body = await ReadObjectAsync(http);
            if (Normalize((string?)body?["slug"]) is not { } slug)
                return Results.Json(new { code = "SLUG_INVALID", message = "Geçersiz firma adresi." }, statusCode: StatusCodes.Status400BadRequest);
            lock (_siteGate)
            {
                if (OwnerOf(slug) is { } owner && owner != id)
                    return Results.Json(new { code = "SLUG_TAKEN", message = "Bu firma adresi kullanımda." }, statusCode: StatusCodes.Status409Conflict);
                _slugs[id] = slug;
            }
            return Results.Json(Site(id));
        });
    }

    private string? AdmittedInstallation(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Device ", StringComparison.Ordinal)
            && _deviceTokens.TryGetValue(header["Device ".Length..].Trim(), out var id) ? id : null;
    }

    private object Site(string installationId)
    {
        var slug = _slugs.TryGetValue(installationId, out var s) ? s : null;
        return new
        {
            slug,
            url = slug is null ? null : Url(slug),
            suggestion = slug ?? string.Empty,
            baseDomain = SiteBaseDomain,
            canAssign = true,
            cloud = (object?)null,
            cloudLink = (object?)null,
        };
    }

    private string? OwnerOf(string slug) => _slugs.FirstOrDefault(p => p.Value == slug).Key;

    private string Url(string slug) => $"https://{slug}.{SiteBaseDomain}";

    /// <summary>Lower-case letters, digits and inner hyphens, 3 to 40 characters; null when not a slug.</summary>
    private static string? Normalize(string? slug)
    {
        var s = slug?.Trim().ToLowerInvariant();
        return s is not null && Regex.IsMatch(s, "^[a-z0-9][a-z0-9-]{1,38}[a-z0-9]$") ? s : null;
    }
}
