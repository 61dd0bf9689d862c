/*
 * Serves two HTTP routes for connecting the register to the cloud: a status read and an activation
 * that uses a one-time code. Status combines stored sync settings with configuration fallbacks,
 * the installation id and the licence check. Activation checks configuration and the licence in
 * order, then hands off to the activation service and turns its outcome into the HTTP reply. Both
 * routes share the licence check and the center URL cleanup below.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.CloudSync;

// Tek seferlik aktivasyon kodu ile kasayi buluta baglar (<see cref="CloudActivationService"/>).
public sealed record PatronPremiumActivateRequest(string? ActivationCode);

public static class PatronPremiumActivationEndpoints
{
    public static IEndpointRouteBuilder MapPatronPremiumActivationEndpoints(this IEndpointRouteBuilder app)
    {
        // Both routes in the group need the "tenant.manage" authorization policy.
        var group = app.MapGroup("/technical/patron-premium").RequireAuthorization("tenant.manage");

        group.MapGet("/status", async (CloudSyncSettingsStore store, IModuleEntitlementService modules, IInstallationIdentityService identity, IConfiguration config, CancellationToken ct) =>
        {
            // The stored settings may be null: enabled is then false and baseUrl falls back to
            // configuration, then to an empty string.
            CloudSyncSettings s = await store.GetAsync(ct);
            var record = await identity.EnsureInstallationAsync(ct);
            bool licensed = await IsLicensedAsync(modules, ct);
            return Results.Ok(new
            {
                licensed,
                enabled = s?.Enabled == true,
                baseUrl = s?.BaseUrl ?? config["CloudSync:BaseUrl"] ?? "",
                hasDeviceSecret = s is not null && !string.IsNullOrWhiteSpace(s.DeviceSecret),
                provisioningKeyConfigured = !string.IsNullOrWhiteSpace(config["CloudSync:ProvisioningKey"]),
                installationId = record.InstallationId,
                centerUrl = CenterUrl(config),
            });
        });

        group.MapPost("/activate", async (PatronPremiumActivateRequest body, CloudActivationService activation, IModuleEntitlementService modules, IConfiguration config, CancellationToken ct) =>
        {
            // The checks run in order: missing cloud URL (500), missing tenant (400), then no
            // licence (403). The first failure returns before the activation service is called.
            string? cloudUrl = config["CloudSync:BaseUrl"];
            if (string.IsNullOrWhiteSpace(cloudUrl))
                return Results.Json(new { code = "SERVER_MISCONFIGURED", message = "CloudSync:BaseUrl eksik." }, statusCode: StatusCodes.Status500InternalServerError);
            if (string.IsNullOrWhiteSpace(config["Terminal:TenantId"]))
                return Results.Json(new { code = "NO_TENANT", message = "Terminal:TenantId yapılandırılmamış." }, statusCode: StatusCodes.Status400BadRequest);
            if (!await IsLicensedAsync(modules, ct))
                return Results.Json(new { code = "MODULE_NOT_LICENSED", message = "Patron / Patron Premium / Premium Backoffice lisansı yok. Önce lisans panelinden modülü açın." }, statusCode: StatusCodes.Status403Forbidden);

            // A null body passes a null code to the service. A failed outcome's code, message and
            // status code go to the client unchanged.
            CloudActivationOutcome outcome = await activation.ActivateAsync(cloudUrl, body?.ActivationCode, ct);
            if (!outcome.Ok)
                return Results.Json(new { code = outcome.Code, message = outcome.Message }, statusCode: outcome.StatusCode);

            // printingOptedIn is always false here, and AlreadyOperational picks which message is
            // sent.
            return Results.Ok(new
            {
                ok = true,
                installationId = outcome.InstallationId,
                tenantId = outcome.TenantId,
                centerUrl = CenterUrl(config),
                branchName = outcome.BranchName,
                businessName = outcome.BusinessName,
                printingOptedIn = false,
                alreadyOperational = outcome.AlreadyOperational,
                message = outcome.AlreadyOperational
                    ? "Kasa az önce buluta otomatik bağlandı; mevcut bağlantı korundu."
                    : "Bulut bağlantısı kuruldu; senkron birkaç saniye içinde başlar.",
            });
        });

        return app;
    }

    /// <summary>
    /// Both routes count only full-sync entitlement as a licence.
    /// </summary>
    private static Task<bool> IsLicensedAsync(IModuleEntitlementService modules, CancellationToken ct) =>
        CloudSyncEntitlements.IsFullSyncEntitledAsync(modules, ct);

    /// <summary>
    /// Example: " /p// " is trimmed to "/p//" and then becomes "/p". A missing key gives an empty
    /// string.
    /// </summary>
    private static string CenterUrl(IConfiguration config) =>
        (config["Patron:PremiumUrl"] ?? "").Trim().TrimEnd('/');
}
