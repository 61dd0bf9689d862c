namespace Drabeno.LocalCore.Licensing.Modules;

public enum ModuleCategory
{
    General,
    Retail,
    Restaurant,
    Hardware,
    Integration
}

public enum ModuleReleaseState
{
    Development,
    Beta,
    Stable
}

public enum ModuleCommercialState
{
    NotSellable,
    Sellable
}

/// <summary>Lisanssız modülün arayüzde gizlenmesi ya da engellenmesi.</summary>
public enum ModuleDisableBehavior
{
    Hide,
    Block
}

/// <summary>Etkin modül kümesinin nereden geldiği (<see cref="ModuleEntitlementSnapshot"/>).</summary>
public enum ModuleEntitlementSource
{
    Lease,
    Licensed,
    Legacy,
    TrialBootstrap,
    DocumentUnreadable,
    NonOperational
}
