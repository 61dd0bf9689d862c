/*
 * Maps one authorized read-only endpoint that reports this machine's device-key identity. When no
 * key exists, it answers with Present=false instead of creating a key.
 */
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Güvenlik yönetim endpoint'leri. Şu an yalnız cihaz kimliği (fingerprint) sorgusu.
/// </summary>
public static class SecurityEndpointRouteBuilderExtensions
{
    /// <summary><c>/technical/security</c> grubunu (<c>tenant.manage</c> yetkisiyle) ve cihaz kimliği endpoint'ini eşler.</summary>
    public static IEndpointRouteBuilder MapSecurityEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route added to this group inherits the /technical/security prefix and the
        // tenant.manage authorization policy.
        var group = app.MapGroup("/technical/security").RequireAuthorization("tenant.manage");

        group.MapGet("/device-identity", GetDeviceIdentityAsync);
        return app;
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> GetDeviceIdentityAsync(
        IDeviceKeyService keys, IInstallationIdentityService identity, TimeProvider clock, CancellationToken ct)
    {
        // This check comes first so a missing key is reported, not created: the Windows key
        // service's EnsureDeviceIdentity creates a key when none is found.
        if (!keys.DeviceKeyExists())
        {
            return Results.Ok(new { Present = false });
        }

        // The installation id is resolved first because the device identity is built and cached
        // per installation id.
        var installation = await identity.EnsureInstallationAsync(ct);
        var device = keys.EnsureDeviceIdentity(installation.InstallationId, clock.GetUtcNow());
        return Results.Ok(new
        {
            Present = true,
            device.InstallationId,
            device.PublicKeyFingerprint,
            Provider = device.Provider.ToString(),
            device.SchemaVersion,
        });
    }
}
