using Drabeno.LocalCore.Licensing.Modules;

namespace Drabeno.LocalCore.Security;

/// <summary>Cihaz lease'inden modül yetkisi (<see cref="LeaseEntitlementService"/>); lease yoksa ya da geçersizse null.</summary>
public interface ILeaseEntitlementService
{
    Task<ModuleEntitlementSnapshot?> TryResolveAsync(string installationId, DateTimeOffset now, CancellationToken ct);
}
