namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>Bir eşleştirilebilir ürün görseli — manifest şablonu da yüklenen görsel klasörü de aynı modeli paylaşıyor.</summary>
/// <param name="DisplayName">Ürün adı — şablondaki ürün adı veya görsel dosyasının adı.</param>
/// <param name="CompactKey">Eşleştirme anahtarı — <see cref="ProductNameNormalizer.CompactKey"/> sonucu.</param>
/// <param name="Tokens">Anlamlı sözcükler — <see cref="ProductNameNormalizer.SignificantTokens"/></param>
/// <param name="RelativePath">Şablon köküne göre (manifest şablonları için) veya görsel klasörüne göre (yüklenen görseller için) relatif yol.</param>
public sealed record ProductImageMatchCandidate(
    string DisplayName,
    string CompactKey,
    IReadOnlyList<string> Tokens,
    string RelativePath);

/// <summary>
/// The chosen candidate, how it was matched, and its score. Both indexes cache this per compact
/// product name.
/// </summary>
public sealed record ProductImageMatchResult(
    ProductImageMatchCandidate Candidate,
    ProductImageMatchMethod Method,
    int Score);
