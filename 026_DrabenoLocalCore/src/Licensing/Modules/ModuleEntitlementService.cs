/*
 * Answers module questions by reading the policy service's module snapshot, fetched fresh on each
 * call with no caching in this class. `EvaluateAsync` only ever returns Allow or NotLicensed,
 * never NonOperational. Callers pass keys as-is, and the filter normalizes them before calling.
 */
namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>
/// Etkin modüller LicensePolicyService snapshot'ına devredilir; bu servis tek çözümleme tarafıdır.
/// </summary>
public sealed class ModuleEntitlementService : IModuleEntitlementService
{
    private readonly ILicensePolicyService _policy;

    public ModuleEntitlementService(ILicensePolicyService policy)
    {
        _policy = policy;
    }

    public async Task<bool> IsEnabledAsync(string moduleKey, CancellationToken ct)
    {
        var snapshot = await _policy.GetModuleSnapshotAsync(ct);
        return snapshot.Has(moduleKey);
    }

    public async Task<ModuleAccessResult> EvaluateAsync(string moduleKey, CancellationToken ct)
    {
        // A key missing from the snapshot, including one dropped by the lock or SalesOnly rules,
        // is reported as not licensed.
        var snapshot = await _policy.GetModuleSnapshotAsync(ct);
        return snapshot.Has(moduleKey)
            ? ModuleAccessResult.Allow(moduleKey)
            : ModuleAccessResult.NotLicensed(moduleKey);
    }

    public async Task<IReadOnlyCollection<string>> GetEnabledModulesAsync(CancellationToken ct)
    {
        var snapshot = await _policy.GetModuleSnapshotAsync(ct);
        return snapshot.Modules;
    }
}
