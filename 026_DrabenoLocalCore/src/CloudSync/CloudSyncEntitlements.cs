/*
 * Decides whether full sync is allowed by checking a fixed list of module ids, any one of which is
 * enough.
 */
using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>Tam senkron (fetch) izin koşulu.</summary>
public static class CloudSyncEntitlements
{
    /// <summary>Bunlardan biri etkinse tam senkron izinlidir.</summary>
    public static readonly IReadOnlyList<string> FullSyncModules = ["patron", "patron_premium", "premium_backoffice"];

    public static async Task<bool> IsFullSyncEntitledAsync(IModuleEntitlementService modules, CancellationToken ct)
    {
        foreach (var moduleId in FullSyncModules)
        {
            // Stops at the first enabled module, so later modules are not queried.
            if (await modules.IsEnabledAsync(moduleId, ct)) return true;
        }
        return false;
    }
}
