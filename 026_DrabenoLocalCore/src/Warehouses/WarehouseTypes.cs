namespace Drabeno.LocalCore.Warehouses;

/// <summary>The <c>warehouse_type</c> string set (strings, not an enum).
/// <c>VIRTUAL</c> is never user-selectable.</summary>
public static class WarehouseTypes
{
    /// <summary>
    /// Values are compared ordinally, so "main" or null is never user-selectable. VIRTUAL is a
    /// valid stored type but is kept out of UserSelectable.
    /// </summary>
    public const string Main = "MAIN";
    public const string Store = "STORE";
    public const string Backroom = "BACKROOM";
    public const string Vehicle = "VEHICLE";
    public const string Virtual = "VIRTUAL";

    /// <summary>Types an operator may select in the admin UI; <c>VIRTUAL</c> is excluded.</summary>
    public static readonly string[] UserSelectable = [Main, Store, Backroom, Vehicle];

    /// <summary>True when <paramref name="value"/> is one of the operator-selectable types.</summary>
    public static bool IsUserSelectable(string? value) =>
        value is not null && Array.Exists(UserSelectable, t => string.Equals(t, value, StringComparison.Ordinal));
}
