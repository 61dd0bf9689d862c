/*
 * Checks a parsed template manifest against its template directory and collects every problem
 * instead of stopping at the first. Errors and warnings go into separate lists and come back
 * together in one result, whose validity depends only on the errors. Categories and images are
 * checked first and build key sets that the product checks then look up, so that order must be
 * kept. A missing image file is the only case that produces a warning. ResolveIsWeighted
 * separately works out the weighing flag from an explicit value or from the unit.
 */
namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Sektör Platform Paketi manifest'inin veri-kuralı doğrulayıcısı.
/// Yalnızca manifest alanlarının kuralları denetlenir; stok sözleşmesi, canlı
/// cihaz davranışı ve fiyat etiketi motoru yargılanmaz.
///
/// Kurallar paket geçerliliğini bozan hatalar (Errors → import reddi) ve
/// uyarılar (Warnings → yalnız rapor) olarak ayrılır.
/// </summary>
public static class SectorTemplateValidator
{
    /// <summary>Yalnızca bu şema sürümü desteklenir.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>Normalize edilmiş (trim + büyük harf) desteklenen birim değerleri.</summary>
    private static readonly HashSet<string> SupportedUnits = new(
        new[] { "ADET", "KG", "LT", "MT", "KOLI" }, StringComparer.Ordinal);

    /// <summary>KDV oranları binde olarak: %0, %1, %10, %20.</summary>
    private static readonly HashSet<int> SupportedVatRates = new() { 0, 100, 1000, 2000 };

    /// <summary>salePriceMinor için izinli üst sınır (dahil); ötesi import'ta hata.</summary>
    public const long MaxSalePriceMinor = 100_000_000_000_000;

    /// <summary>Manifest'i doğrular. Bilinmeyen/eksik kind → validate reddi.</summary>
    public static SectorTemplateValidationResult Validate(
        SectorTemplateDefinition template,
        string templateDir,
        string? kind = null)
    {
        // Every rule below adds to one of these lists and none returns early, so a bad kind or
        // header still lets the item checks run and report in the same pass.
        var errors = new List<SectorTemplateIssue>();
        var warnings = new List<SectorTemplateIssue>();

        // Kind doğrulaması: bilinmeyen/eksik değer import'u reddeder.
        if (!SectorTemplateKind.IsValid(kind))
            errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                "INVALID_TEMPLATE_KIND",
                $"Desteklenmeyen paket türü (kind): {kind}. İzinli değerler: starter, demo."));

        if (template.SchemaVersion != SupportedSchemaVersion)
            errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                "UNSUPPORTED_SCHEMA_VERSION",
                $"Desteklenmeyen schemaVersion: {template.SchemaVersion}."));

        if (string.IsNullOrWhiteSpace(template.TemplateId))
            errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                "EMPTY_TEMPLATE_ID", "templateId boş olamaz."));
        if (string.IsNullOrWhiteSpace(template.TemplateVersion))
            errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                "EMPTY_TEMPLATE_VERSION", "templateVersion boş olamaz."));

        // Kategori key'leri: boş değil + benzersiz; ürün ve kısayol bunlara bağlanır.
        var categoryKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var category in template.Categories)
        {
            // A blank key is reported without item identifiers and is never added to the set, so
            // no product can bind to it.
            if (string.IsNullOrWhiteSpace(category.Key))
            {
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "EMPTY_CATEGORY_KEY", "Kategori key boş olamaz."));
                continue;
            }
            // Add returns false when the key is already present; comparison is ordinal, so "Meyve"
            // and "meyve" count as distinct keys rather than duplicates.
            if (!categoryKeys.Add(category.Key))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "DUPLICATE_CATEGORY_KEY", $"Tekrar eden kategori key: {category.Key}.",
                    "CATEGORY", category.Key));
        }

        // Görsel key'leri + dosya yolu güvenliği (şablon kökü dışına çıkamaz;
        // traversal/mutlak yol reddedilir). Dosya yoksa yalnız uyarı: görsel
        // isteğe bağlı varlık (ürün fotoğraflanmadan da çalışır).
        var imageKeys = new HashSet<string>(StringComparer.Ordinal);
        // A null image list is treated as empty, while categories and products are enumerated
        // without such a fallback.
        var images = template.Images ?? Array.Empty<SectorTemplateImage>();
        foreach (var image in images)
        {
            if (string.IsNullOrWhiteSpace(image.Key))
            {
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "EMPTY_IMAGE_KEY", "Görsel key boş olamaz."));
                continue;
            }
            // A repeated image key is reported for each repeat, and that entry's paths are not
            // checked.
            if (!imageKeys.Add(image.Key))
            {
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "DUPLICATE_IMAGE_KEY", $"Tekrar eden görsel key: {image.Key}.",
                    "IMAGE", image.Key));
                continue;
            }
            // A path rejected by TryResolveSafePath ends this image's checks, so neither the
            // existence check nor the thumbnail check runs for it. The key was already added
            // above, so products may still reference it.
            if (!SectorTemplateCatalog.TryResolveSafePath(templateDir, image.File, out var resolvedImage))
            {
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "UNSAFE_IMAGE_PATH",
                    $"Görsel yolu şablon kökü dışına çıkıyor veya mutlak: {image.File}.",
                    "IMAGE", image.Key));
                continue;
            }
            // A missing file only warns and does not skip ahead, so the thumbnail is still
            // checked.
            if (!File.Exists(resolvedImage))
            {
                warnings.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Warning,
                    "MISSING_IMAGE_FILE", $"Görsel dosyası bulunamadı: {image.File}.",
                    "IMAGE", image.Key));
            }
            // The thumbnail is optional: a blank value skips this check, and a present one is
            // checked only for a safe path, not for existence. Both path failures share the
            // UNSAFE_IMAGE_PATH code.
            if (!string.IsNullOrWhiteSpace(image.ThumbnailFile) &&
                !SectorTemplateCatalog.TryResolveSafePath(templateDir, image.ThumbnailFile, out _))
            {
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "UNSAFE_IMAGE_PATH",
                    $"Thumbnail yolu şablon kökü dışına çıkıyor veya mutlak: {image.ThumbnailFile}.",
                    "IMAGE", image.Key));
            }
        }

        var productKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var product in template.Products)
        {
            if (string.IsNullOrWhiteSpace(product.Key))
            {
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "EMPTY_PRODUCT_KEY", "Ürün key boş olamaz."));
                continue;
            }
            // A duplicate product is reported but not skipped, so its remaining fields are still
            // validated and can add more errors under the same key.
            if (!productKeys.Add(product.Key))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "DUPLICATE_PRODUCT_KEY", $"Tekrar eden ürün key: {product.Key}.",
                    "PRODUCT", product.Key));

            // The category must be non-blank and must be one of the collected category keys.
            if (string.IsNullOrWhiteSpace(product.CategoryKey) ||
                !categoryKeys.Contains(product.CategoryKey))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "UNKNOWN_CATEGORY_KEY",
                    $"'{product.Key}' ürünü bilinmeyen categoryKey kullanıyor: {product.CategoryKey}.",
                    "PRODUCT", product.Key));

            // Units are trimmed and upper-cased with the invariant culture, so " kg" passes as KG;
            // a null unit stays null and is rejected.
            var normalizedUnit = product.Unit?.Trim().ToUpperInvariant();
            if (normalizedUnit is null || !SupportedUnits.Contains(normalizedUnit))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "UNSUPPORTED_UNIT",
                    $"'{product.Key}' ürünü desteklenmeyen birim kullanıyor: {product.Unit}.",
                    "PRODUCT", product.Key));

            // Rates are in tenths of a percent, so 20% is written 2000. A value of 20, or 1800 for
            // 18%, fails because only the four listed values match.
            if (!SupportedVatRates.Contains(product.VatRate))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "UNSUPPORTED_VAT_RATE",
                    $"'{product.Key}' ürünü desteklenmeyen vatRate kullanıyor: {product.VatRate}.",
                    "PRODUCT", product.Key));

            // The allowed range is 0 through MaxSalePriceMinor inclusive: 0 and exactly
            // 100_000_000_000_000 pass, while -1 or the maximum plus one fail.
            if (product.SalePriceMinor is < 0 or > MaxSalePriceMinor)
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "INVALID_SALE_PRICE",
                    $"'{product.Key}' ürünü için geçersiz salePriceMinor: {product.SalePriceMinor}.",
                    "PRODUCT", product.Key));

            // This error fires only when both keys are blank, so a non-blank CategoryKey is enough
            // for a shortcut. A product that gets here with a blank CategoryKey has already
            // received UNKNOWN_CATEGORY_KEY as well.
            if (product.CreateShortcut &&
                string.IsNullOrWhiteSpace(product.CategoryKey) &&
                string.IsNullOrWhiteSpace(product.ShortcutCategoryKey))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "MISSING_SHORTCUT_CATEGORY",
                    $"'{product.Key}' ürünü createShortcut=true ancak kısayol kategorisi çözülemiyor.",
                    "PRODUCT", product.Key));

            // An explicit shortcut category must also be a known category key; it reuses the
            // UNKNOWN_CATEGORY_KEY code with its own message.
            if (!string.IsNullOrWhiteSpace(product.ShortcutCategoryKey) &&
                !categoryKeys.Contains(product.ShortcutCategoryKey))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "UNKNOWN_CATEGORY_KEY",
                    $"'{product.Key}' ürününün shortcutCategoryKey'i bilinmeyen: {product.ShortcutCategoryKey}.",
                    "PRODUCT", product.Key));

            // The image is optional. A given imageKey must match any key added in the image loop,
            // including keys whose file is missing.
            if (!string.IsNullOrWhiteSpace(product.ImageKey) && !imageKeys.Contains(product.ImageKey))
                errors.Add(new SectorTemplateIssue(SectorTemplateIssueSeverity.Error,
                    "UNKNOWN_IMAGE_KEY",
                    $"'{product.Key}' ürünü bilinmeyen imageKey kullanıyor: {product.ImageKey}.",
                    "PRODUCT", product.Key));
        }

        return new SectorTemplateValidationResult(errors, warnings);
    }

    /// <summary>IsWeighted değeri manifestten gelmiyorsa birimden türer:
    /// KG/LT/MT tartılabilir, ADET/KOLI değil.</summary>
    public static bool ResolveIsWeighted(SectorTemplateProduct product)
    {
        // An explicit IsWeighted value, true or false, takes precedence over the unit.
        if (product.IsWeighted is { } explicitValue)
            return explicitValue;

        // KG/LT/MT tartılabilir, ADET/KOLI değil (Unit alanı üzerinden türetilir).
        var normalizedUnit = product.Unit.Trim().ToUpperInvariant();
        // After normalization " kg" gives true and "Koli" gives false; any unit other than KG, LT
        // and MT yields false.
        return normalizedUnit is "KG" or "LT" or "MT";
    }
}
