/*
 * Works out the effective capabilities for one industry in three layers. It takes the provider's
 * base for the industry type, overlays the business's scale and greengrocer settings, then
 * overlays addon flags. Each step returns a new record through `with`, so the input record is
 * never changed. Because addons run last, a flag they switch on stays on even if the business
 * settings cleared it. The super profile additionally forces automatic shortcuts off.
 */
using System.Linq;
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Industry;

public static class IndustryCapabilitiesResolver
{
    private const string WeightUnitGroup = "WEIGHT";
    private const string VolumeLengthUnitGroup = "VOLUME_LENGTH";

    public static IndustryCapabilities Resolve(
        string industryType,
        string capabilityProfile,
        BusinessIndustrySettings? businessSettings = null,
        IEnumerable<string>? capabilityAddons = null)
    {
        var settings = businessSettings ?? BusinessIndustrySettings.Empty;
        // Exact, case-sensitive match, so any other spelling of super gets only the stored addons.
        var superProfile = capabilityProfile == "super";
        // Super is the load-all profile: it *activates* every addon regardless
        // of what is stored.
        var addons = new HashSet<string>(
            superProfile ? CapabilityAddons.All : CapabilityAddons.Normalize(capabilityAddons),
            StringComparer.Ordinal);
        // Business settings must run before addons. A greengrocer without a barcode scale gets
        // ShowPluField false from the settings step, and weighted plus label_scale then turn it
        // back on.
        var baseCapabilities = ApplyAddons(
            ApplyBusinessSettings(industryType, IndustryCapabilitiesProvider.Get(industryType), settings),
            addons);

        if (!superProfile) return baseCapabilities;

        // Super keeps every addon-derived flag and overrides only the shortcut mode.
        return baseCapabilities with
        {
            AutomaticShortcutMode = "disabled"
        };
    }

    /// <summary>
    /// Appends only when the group is absent, so applying weighted to a list already containing
    /// WEIGHT returns the same list unchanged.
    /// </summary>
    private static IReadOnlyList<string> WithUnitGroup(IReadOnlyList<string> groups, string group)
    {
        return groups.Contains(group) ? groups : groups.Append(group).ToArray();
    }

    /// Overlays functional addon flags on top of the industry base.
    private static IndustryCapabilities ApplyAddons(IndustryCapabilities caps, IReadOnlySet<string> addons)
    {
        // Weighted also makes the WEIGHT unit group selectable, not just the weight fields
        // visible.
        if (addons.Contains("weighted"))
        {
            caps = caps with
            {
                ShowWeightUnits = true,
                ShowWeightedProductFields = true,
                AllowedUnitGroups = WithUnitGroup(caps.AllowedUnitGroups, WeightUnitGroup)
            };
        }

        // label_scale only refines `weighted` (PLU/scale fields); alone it
        // activates nothing.
        if (addons.Contains("label_scale") && addons.Contains("weighted"))
        {
            caps = caps with { ShowPluField = true, ShowScaleFields = true };
        }

        if (addons.Contains("extra_units"))
        {
            caps = caps with { AllowedUnitGroups = WithUnitGroup(caps.AllowedUnitGroups, VolumeLengthUnitGroup) };
        }

        if (addons.Contains("variants"))
        {
            caps = caps with
            {
                ShowVariantFields = true,
                ShowSizeField = true,
                ShowColorField = true,
                ShowVariantSku = true,
                ShowVariantOnSaleLines = true
            };
        }

        if (addons.Contains("catalog_lookup"))
        {
            caps = caps with { CatalogLookupEnabled = true };
        }

        if (addons.Contains("preparation_printer"))
        {
            caps = caps with { ShowPreparationPrinterField = true };
        }

        // The product-level modifiers/recipes addons *activate* these flags
        // for families that otherwise never get them.
        if (addons.Contains("modifiers"))
        {
            caps = caps with { ModifiersEnabled = true };
        }

        if (addons.Contains("recipes"))
        {
            caps = caps with { RecipesEnabled = true };
        }

        return caps;
    }

    /// Applies the per-business catalog flags on top of the industry base.
    private static IndustryCapabilities ApplyBusinessSettings(
        string industryType,
        IndustryCapabilities baseCapabilities,
        BusinessIndustrySettings settings)
    {
        // Mixed stores gain weight support only when the greengrocer department flag is explicitly
        // true. Null and false both keep the base. Inside, a null HasBarcodeScale counts as no
        // scale, so the PLU and scale fields stay off.
        if (industryType == "mixed")
        {
            if (settings.HasGreengrocerDepartment != true) return baseCapabilities;

            var hasBarcodeScale = settings.HasBarcodeScale == true;
            return baseCapabilities with
            {
                ShowWeightUnits = true,
                ShowWeightedProductFields = true,
                ShowPluField = hasBarcodeScale,
                ShowScaleFields = hasBarcodeScale,
                AllowedUnitGroups = new[] { WeightUnitGroup }.Concat(baseCapabilities.AllowedUnitGroups).ToArray()
            };
        }

        // These industries keep their base weight flags; only the PLU and scale fields follow the
        // barcode-scale setting, with null meaning false.
        var isGreengrocerOrButcher = industryType is
            "greengrocer" or
            "butcher" or
            "kuruyemis";
        if (isGreengrocerOrButcher)
        {
            var hasBarcodeScale = settings.HasBarcodeScale == true;
            return baseCapabilities with
            {
                ShowPluField = hasBarcodeScale,
                ShowScaleFields = hasBarcodeScale
            };
        }

        // Every other industry ignores the business settings.
        return baseCapabilities;
    }
}
