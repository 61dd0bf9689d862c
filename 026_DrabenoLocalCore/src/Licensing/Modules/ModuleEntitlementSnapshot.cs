/*
 * Holds the set of enabled module keys, plus where it came from and when it was computed, and
 * answers membership checks against that set.
 */
namespace Drabeno.LocalCore.Licensing.Modules;

public sealed class ModuleEntitlementSnapshot
{
    private readonly IReadOnlySet<string> _modules;

    public ModuleEntitlementSnapshot(IReadOnlySet<string> modules, ModuleEntitlementSource source, DateTimeOffset computedAtUtc)
    {
        _modules = modules;
        Source = source;
        ComputedAtUtc = computedAtUtc;
    }

    public ModuleEntitlementSource Source { get; }
    public DateTimeOffset ComputedAtUtc { get; }
    public IReadOnlyCollection<string> Modules => _modules;
    /// <summary>
    /// The key goes through ModuleKeys.Normalize before lookup, so the set must store keys in that
    /// same form to match.
    /// </summary>
    public bool Has(string moduleKey) => _modules.Contains(ModuleKeys.Normalize(moduleKey));

    /// <summary>
    /// An ordinal empty set tagged NonOperational, so Has is false for any key.
    /// </summary>
    public static ModuleEntitlementSnapshot Empty(DateTimeOffset now)
        => new(new HashSet<string>(StringComparer.Ordinal), ModuleEntitlementSource.NonOperational, now);
}
