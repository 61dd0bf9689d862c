namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// Ürünün kullanım rolü (<c>products.product_role</c>):
/// SALE — sadece satılır · INGREDIENT — sadece hammadde/içerik · BOTH — ikisi de.
/// </summary>
public static class ProductRoles
{
    public const string Sale = "SALE";
    public const string Ingredient = "INGREDIENT";
    public const string Both = "BOTH";

    static readonly HashSet<string> All = new([Sale, Ingredient, Both], StringComparer.Ordinal);

    /// <summary>Boş/whitespace kabul edilir (null döner); geçersizse false.</summary>
    public static bool TryNormalize(string? value, out string? normalized)
    {
        normalized = null;
        // Blank input counts as valid with a null result, so callers must treat null as "no role
        // given", not as a role.
        if (string.IsNullOrWhiteSpace(value)) return true;
        // Trimming and upper-casing accept input like " both " as "BOTH" before the ordinal set
        // check.
        var upper = value.Trim().ToUpperInvariant();
        if (!All.Contains(upper)) return false;
        normalized = upper;
        return true;
    }
}
