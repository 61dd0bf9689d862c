namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// A category the template recommends.
/// </summary>
public sealed record SectorTemplateCategory(
    string Key,
    string Name,
    int SortOrder);

/// <summary>
/// A product in the template.
/// </summary>
public sealed record SectorTemplateProduct(
    string Key,
    string CanonicalKey,
    string Name,
    string CategoryKey,
    string Unit,
    bool? IsWeighted,
    string Barcode,
    string PluCode,
    long? SalePriceMinor,
    int VatRate,
    bool CreateShortcut,
    string ImageKey,
    // Optional shortcut overrides.
    string ShortcutCategoryKey = null,
    string ShortcutColor = null);

/// <summary>
/// A product image in the template bundle.
/// </summary>
public sealed record SectorTemplateImage(
    string Key,
    string File,
    string ThumbnailFile = null);

/// <summary>
/// One entry of a templates source.
/// </summary>
public sealed record SectorTemplateListItem(
    string TemplateId,
    string DisplayName,
    string Sector,
    string Version,
    int ProductCount,
    int CategoryCount,
    int ShortcutCount,
    int ImageCount,
    bool AlreadyImported,
    string LastImportStatus,
    string Kind);
