namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>katalog satırı.</summary>
public sealed record ModuleDefinition(
    string Key,
    string DisplayName,
    ModuleCategory Category,
    ModuleReleaseState ReleaseState,
    ModuleCommercialState CommercialState,
    ModuleDisableBehavior DisableBehavior,
    bool OfflineAllowed,
    string RequiresSector,
    IReadOnlyList<string> RequiresModules,
    IReadOnlyList<string> RouteGroups,
    IReadOnlyList<string> FrontendIds);
