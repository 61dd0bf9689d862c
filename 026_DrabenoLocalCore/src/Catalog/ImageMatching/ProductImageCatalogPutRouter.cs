/*
 * Names the string sources a product image can come from. It also lists the ways an image match
 * was found, as an enum fixed at 0 to 3.
 */
namespace Drabeno.LocalCore.Catalog.ImageMatching;

public static class ProductImageSource
{
    public const string ShortcutManual = "SHORTCUT_MANUAL";
    public const string Product = "PRODUCT";
    public const string LocalDrop = "LOCAL_DROP";
    public const string CatalogMatch = "CATALOG_MATCH";
    /// <summary>Üretilmiş yer tutucu.</summary>
    public const string Placeholder = "PLACEHOLDER";
    public const string Unresolved = "UNRESOLVED";
}

public enum ProductImageMatchMethod { Exact = 0, Alias = 1, Token = 2, Fuzzy = 3 }
