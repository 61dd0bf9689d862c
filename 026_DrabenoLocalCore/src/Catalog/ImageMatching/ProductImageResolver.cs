namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// Görsel çözme politikası: manuel → yerel görsel → katalog → placeholder.
/// </summary>
public sealed class ProductImageResolver
{
    private readonly ProductImageCatalogIndex _catalogIndex;
    private readonly LocalProductImageIndex _localIndex;

    public ProductImageResolver(ProductImageCatalogIndex catalogIndex, LocalProductImageIndex localIndex)
    {
        _catalogIndex = catalogIndex;
        _localIndex = localIndex;
    }

    /// <summary>
    /// Sıra: ürüne elle atanmış görsel → yerel görsel indeksi eşleşmesi →
    /// katalog eşleşmesi → placeholder (path yok).
    /// </summary>
    public ResolvedProductImage ResolveProductImage(string? productName, string? manualProductImagePath)
    {
        // Only null or empty counts as unset. A whitespace-only manual path is returned as is.
        if (!string.IsNullOrEmpty(manualProductImagePath))
        {
            return new ResolvedProductImage(manualProductImagePath, "PRODUCT");
        }

        // The local index is checked before the catalog, so locally dropped pictures take priority
        // over catalog matches.
        var local = _localIndex.TryFindBestMatch(productName);
        if (local is not null)
        {
            return new ResolvedProductImage(local.Candidate.RelativePath, "LOCAL_DROP", local.Score);
        }

        var match = _catalogIndex.TryFindBestMatch(productName);
        if (match is null)
        {
            // A placeholder has no path. The client must show its own default picture.
            return new ResolvedProductImage(null, "PLACEHOLDER");
        }

        return new ResolvedProductImage(match.Candidate.RelativePath, "CATALOG_MATCH", match.Score);
    }

    /// <summary>
    /// Kısayol görseli: kısayola elle atanmış görsel varsa o kullanılır, yoksa ürün görseli
    /// <see cref="ResolveProductImage"/> ile çözülür.
    /// </summary>
    public ResolvedProductImage ResolveShortcutImage(
        string? shortcutManualImagePath,
        string? manualProductImagePath,
        string? productName)
    {
        // A shortcut's own picture wins even over the product's manual picture.
        if (!string.IsNullOrEmpty(shortcutManualImagePath))
        {
            return new ResolvedProductImage(shortcutManualImagePath, "SHORTCUT_MANUAL");
        }

        return ResolveProductImage(productName, manualProductImagePath);
    }
}
