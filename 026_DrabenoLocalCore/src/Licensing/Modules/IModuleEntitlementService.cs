/*
 * Answers module licensing by string key: a yes or no check, a detailed access result, and the
 * full set of enabled keys.
 */
namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>Modül lisans kararı (<see cref="ModuleEntitlementService"/>).</summary>
public interface IModuleEntitlementService
{
    Task<bool> IsEnabledAsync(string moduleKey, CancellationToken ct);

    Task<ModuleAccessResult> EvaluateAsync(string moduleKey, CancellationToken ct);

    Task<IReadOnlyCollection<string>> GetEnabledModulesAsync(CancellationToken ct);
}
