/*
 * Resolves an industry wire string to a fixed IndustryCapabilities record held in a static
 * read-only dictionary, which is built once when the class is first used. Get is the strict path:
 * it looks the key up and throws for anything not in the table. GetOrMixed is the lenient path: it
 * asks IndustryTypes.IsValid first and answers with the "mixed" record when that check fails,
 * otherwise it defers to Get. Every lookup for a given key returns the same shared record
 * instance, so the table is the single place where per-industry behaviour is set.
 */
namespace Drabeno.LocalCore.Industry;

/// <summary>
/// Holds no mutable state; entries that leave out ModifiersEnabled or RecipesEnabled take the
/// record's false defaults, so only restaurant turns those on.
/// </summary>
public static class IndustryCapabilitiesProvider
{
    /// <summary>
    /// Unit group names shared by the entries below; changing one of these constants renames that
    /// group for every industry that lists it at once.
    /// </summary>
    private const string WeightUnitGroup = "WEIGHT";
    private const string CountUnitGroup = "COUNT";
    private const string VolumeLengthUnitGroup = "VOLUME_LENGTH";

    /// <summary>
    /// Strict lookup with the dictionary's default ordinal, case-sensitive comparer:
    /// Get("clothing") returns the clothing record, while Get("Clothing") or any key outside the
    /// nine entries throws. A null argument makes the dictionary itself throw ArgumentNullException
    /// before the custom message is reached.
    /// </summary>
    public static IndustryCapabilities Get(string industryType)
    {
        if (!Capabilities.TryGetValue(industryType, out var caps))
        {
            // The exception carries the rejected value as its ActualValue, so the unknown wire
            // string shows up in the error.
            throw new ArgumentOutOfRangeException(nameof(industryType), industryType, "Bilinmeyen sektör wire değeri.");
        }

        // The record is returned as is; its positional properties are init-only, so callers cannot
        // alter the shared entry through it and must use a with-expression to get a changed copy.
        return caps;
    }

    /// <summary>
    /// Kapasite okuması null/bilinmeyen değerlerde fail-soft mixed.
    /// </summary>
    public static IndustryCapabilities GetOrMixed(string? industryType)
    {
        // IndustryTypes.IsValid is the gate here, not the dictionary, so each value it accepts
        // must also have an entry in Capabilities; otherwise the Get call below throws instead of
        // falling back.
        if (!IndustryTypes.IsValid(industryType))
        {
            // Fallback example: a value that fails IsValid yields the mixed record, that is ADET
            // as the default unit, DefaultTaxRateBp 2000, count and volume-length unit groups and
            // standard quick add.
            return Get("mixed");
        }

        // The null-forgiving operator only silences the nullable warning; it relies on IsValid
        // having rejected null, since Get would otherwise hand null to the dictionary and throw.
        return Get(industryType!);
    }

    /// <summary>
    /// Nine entries fall into groups: greengrocer, butcher and kuruyemis are identical apart from
    /// IndustryType (KG, weighted, tax 100, weight and count groups, and the only starter-pack-only
    /// shortcut mode); grocery and mixed differ only in QuickAddMode, catalog versus standard;
    /// clothing alone turns on the variant, size, colour and SKU fields with the Renk label and
    /// variants on sale lines; restaurant alone shows the preparation printer field; toptanci alone
    /// allows all three unit groups. Each IndustryType equals its key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IndustryCapabilities> Capabilities =
        new Dictionary<string, IndustryCapabilities>
        {
            ["greengrocer"] = new(
                IndustryType: "greengrocer",
                DefaultUnit: "KG",
                DefaultWeighted: true,
                WeightedBarcodeEnabled: true,
                CatalogLookupEnabled: true,
                DefaultTaxRateBp: 100,
                VariantsEnabled: false,
                VariantsPrimary: false,
                VariantsInAdvanced: false,
                QuickAddMode: "weighted",
                ShowWeightUnits: true,
                ShowWeightedProductFields: true,
                ShowPluField: true,
                ShowScaleFields: true,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [WeightUnitGroup, CountUnitGroup],
                AutomaticShortcutMode: "starter-pack-only",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false),

            ["butcher"] = new(
                IndustryType: "butcher",
                DefaultUnit: "KG",
                DefaultWeighted: true,
                WeightedBarcodeEnabled: true,
                CatalogLookupEnabled: true,
                DefaultTaxRateBp: 100,
                VariantsEnabled: false,
                VariantsPrimary: false,
                VariantsInAdvanced: false,
                QuickAddMode: "weighted",
                ShowWeightUnits: true,
                ShowWeightedProductFields: true,
                ShowPluField: true,
                ShowScaleFields: true,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [WeightUnitGroup, CountUnitGroup],
                AutomaticShortcutMode: "starter-pack-only",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false),

            ["kuruyemis"] = new(
                IndustryType: "kuruyemis",
                DefaultUnit: "KG",
                DefaultWeighted: true,
                WeightedBarcodeEnabled: true,
                CatalogLookupEnabled: true,
                DefaultTaxRateBp: 100,
                VariantsEnabled: false,
                VariantsPrimary: false,
                VariantsInAdvanced: false,
                QuickAddMode: "weighted",
                ShowWeightUnits: true,
                ShowWeightedProductFields: true,
                ShowPluField: true,
                ShowScaleFields: true,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [WeightUnitGroup, CountUnitGroup],
                AutomaticShortcutMode: "starter-pack-only",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false),

            ["grocery"] = new(
                IndustryType: "grocery",
                DefaultUnit: "ADET",
                DefaultWeighted: false,
                WeightedBarcodeEnabled: true,
                CatalogLookupEnabled: true,
                DefaultTaxRateBp: 2000,
                VariantsEnabled: true,
                VariantsPrimary: false,
                VariantsInAdvanced: true,
                QuickAddMode: "catalog",
                ShowWeightUnits: false,
                ShowWeightedProductFields: false,
                ShowPluField: false,
                ShowScaleFields: false,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [CountUnitGroup, VolumeLengthUnitGroup],
                AutomaticShortcutMode: "disabled",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false),

            ["clothing"] = new(
                IndustryType: "clothing",
                DefaultUnit: "ADET",
                DefaultWeighted: false,
                WeightedBarcodeEnabled: false,
                CatalogLookupEnabled: false,
                DefaultTaxRateBp: 1000,
                VariantsEnabled: true,
                VariantsPrimary: true,
                VariantsInAdvanced: false,
                QuickAddMode: "standard",
                ShowWeightUnits: false,
                ShowWeightedProductFields: false,
                ShowPluField: false,
                ShowScaleFields: false,
                ShowVariantFields: true,
                ShowSizeField: true,
                ShowColorField: true,
                VariantMatrixOnCreate: true,
                QuickAddVariantAware: true,
                ShowVariantSku: true,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [CountUnitGroup],
                AutomaticShortcutMode: "disabled",
                VariantDimensionLabel: "Renk",
                ShowVariantOnSaleLines: true),

            ["mixed"] = new(
                IndustryType: "mixed",
                DefaultUnit: "ADET",
                DefaultWeighted: false,
                WeightedBarcodeEnabled: true,
                CatalogLookupEnabled: true,
                DefaultTaxRateBp: 2000,
                VariantsEnabled: true,
                VariantsPrimary: false,
                VariantsInAdvanced: true,
                QuickAddMode: "standard",
                ShowWeightUnits: false,
                ShowWeightedProductFields: false,
                ShowPluField: false,
                ShowScaleFields: false,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [CountUnitGroup, VolumeLengthUnitGroup],
                AutomaticShortcutMode: "disabled",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false),

            ["hardware_store"] = new(
                IndustryType: "hardware_store",
                DefaultUnit: "ADET",
                DefaultWeighted: false,
                WeightedBarcodeEnabled: false,
                CatalogLookupEnabled: false,
                DefaultTaxRateBp: 2000,
                VariantsEnabled: false,
                VariantsPrimary: false,
                VariantsInAdvanced: false,
                QuickAddMode: "standard",
                ShowWeightUnits: false,
                ShowWeightedProductFields: false,
                ShowPluField: false,
                ShowScaleFields: false,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [CountUnitGroup, VolumeLengthUnitGroup],
                AutomaticShortcutMode: "disabled",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false),

            ["restaurant"] = new(
                IndustryType: "restaurant",
                DefaultUnit: "ADET",
                DefaultWeighted: false,
                WeightedBarcodeEnabled: false,
                CatalogLookupEnabled: false,
                DefaultTaxRateBp: 1000,
                VariantsEnabled: false,
                VariantsPrimary: false,
                VariantsInAdvanced: false,
                QuickAddMode: "standard",
                ShowWeightUnits: false,
                ShowWeightedProductFields: false,
                ShowPluField: false,
                ShowScaleFields: false,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: true,
                AllowedUnitGroups: [CountUnitGroup],
                AutomaticShortcutMode: "disabled",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false,
                ModifiersEnabled: true,
                RecipesEnabled: true),

            ["toptanci"] = new(
                IndustryType: "toptanci",
                DefaultUnit: "ADET",
                DefaultWeighted: false,
                WeightedBarcodeEnabled: true,
                CatalogLookupEnabled: true,
                DefaultTaxRateBp: 2000,
                VariantsEnabled: false,
                VariantsPrimary: false,
                VariantsInAdvanced: false,
                QuickAddMode: "catalog",
                ShowWeightUnits: false,
                ShowWeightedProductFields: false,
                ShowPluField: false,
                ShowScaleFields: false,
                ShowVariantFields: false,
                ShowSizeField: false,
                ShowColorField: false,
                VariantMatrixOnCreate: false,
                QuickAddVariantAware: false,
                ShowVariantSku: false,
                ShowPreparationPrinterField: false,
                AllowedUnitGroups: [CountUnitGroup, VolumeLengthUnitGroup, WeightUnitGroup],
                AutomaticShortcutMode: "disabled",
                VariantDimensionLabel: "Çeşit",
                ShowVariantOnSaleLines: false)
        };
}
