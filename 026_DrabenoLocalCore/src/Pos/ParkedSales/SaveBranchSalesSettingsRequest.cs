/*
 * Optional branch sales-settings fields, plus the two category-mode strings that IsValid accepts.
 */
namespace Drabeno.LocalCore.Pos.ParkedSales;

public sealed record SaveBranchSalesSettingsRequest(
    bool?   ParkedSalesShared   = null,
    string? CategoryMode        = null,
    bool?   QuantityStripEnabled = null);

public static class BranchCategoryModes
{
    public const string Flat = "flat";
    public const string Tree = "tree";

    public static bool IsValid(string? value) =>
        value == Flat || value == Tree;

    /// <summary>
    /// Comparison is exact and case-sensitive, so null, "Tree" or "TREE" all become "flat"; only
    /// the literal "tree" stays "tree".
    /// </summary>
    public static string Normalize(string? value) =>
        value == Tree ? Tree : Flat;
}
