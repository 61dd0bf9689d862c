namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// İstemciye dönüş için çözümlenmiş ürün/kısayol görseli.
/// </summary>
/// <param name="Path">İstemci tarafından doğrudan img olarak denenebilecek path değeri.</param>
/// <param name="Source"><c>PRODUCT</c>, <c>SHORTCUT_MANUAL</c>, <c>LOCAL_DROP</c>,
/// <c>CATALOG_MATCH</c> veya <c>PLACEHOLDER</c> değerlerinden biri.</param>
/// <param name="MatchScore">Yalnızca matcher'dan skorlu bulgularda set edilir.</param>
public sealed record ResolvedProductImage(string? Path, string Source, int? MatchScore = null);
