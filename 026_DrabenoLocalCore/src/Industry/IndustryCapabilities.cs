namespace Drabeno.LocalCore.Industry;

/// <summary>
/// Sektör yetenekleri. PosSettings kolonları değil; runtime registry'den okunur.
/// </summary>
public sealed record IndustryCapabilities(
    string IndustryType,
    string DefaultUnit,
    bool DefaultWeighted,
    bool WeightedBarcodeEnabled,
    bool CatalogLookupEnabled,
    int DefaultTaxRateBp,
    bool VariantsEnabled,
    bool VariantsPrimary,
    bool VariantsInAdvanced,
    string QuickAddMode,
    bool ShowWeightUnits,
    bool ShowWeightedProductFields,
    bool ShowPluField,
    bool ShowScaleFields,
    bool ShowVariantFields,
    bool ShowSizeField,
    bool ShowColorField,
    bool VariantMatrixOnCreate,
    bool QuickAddVariantAware,
    bool ShowVariantSku,
    bool ShowPreparationPrinterField,
    IReadOnlyList<string> AllowedUnitGroups,
    string AutomaticShortcutMode,
    string VariantDimensionLabel = "Çeşit",
    bool ShowVariantOnSaleLines = false,
    bool ModifiersEnabled = false,
    bool RecipesEnabled = false);
