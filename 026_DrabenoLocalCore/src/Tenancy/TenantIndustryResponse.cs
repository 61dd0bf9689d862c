using System.Collections.Generic;
namespace Drabeno.LocalCore.Tenancy;

/// <summary>
/// Read response for the current tenant's industry settings.
/// </summary>
/// <param name="IndustryType">Operator-declared industry, or null when not set.</param>
/// <param name="IndustryConfiguredAt">Timestamp of the last industry update.</param>
/// <param name="EffectiveIndustryType">Industry value the POS shell should use.</param>
/// <param name="HasBarcodeScale">
/// Operator-declared flag: does this store sell by-weight? Null = unknown.
/// </param>
/// <param name="HasGreengrocerDepartment">
/// Operator-declared flag: does this store run a fresh-produce
/// department? Null = unknown.
/// </param>
/// <param name="RestaurantTableCount">Registered table count for restaurant tenants, or null.</param>
/// <param name="CapabilityProfile">Resolved capability profile id.</param>
/// <param name="CapabilityAddons">Addon codes enabled for this tenant.</param>
public sealed record TenantIndustryResponse(
    string? IndustryType,
    string? IndustryConfiguredAt,
    string? EffectiveIndustryType,
    bool? HasBarcodeScale,
    bool? HasGreengrocerDepartment,
    int? RestaurantTableCount,
    string CapabilityProfile,
    IReadOnlyList<string> CapabilityAddons);

/// <summary>Write request body for the tenant's industry settings.</summary>
/// <param name="IndustryType">Operator-picked industry.</param>
/// <param name="HasBarcodeScale">
/// Operator-picked barcode-scale flag. Optional.
/// </param>
/// <param name="HasGreengrocerDepartment">
/// Operator-picked greengrocer flag. Optional.
/// </param>
public sealed record UpdateTenantIndustryRequest(
    string? IndustryType,
    bool? HasBarcodeScale = null,
    bool? HasGreengrocerDepartment = null);

/// <summary>
/// Write request body for overriding the tenant's capability profile.
/// </summary>
/// <param name="CapabilityProfile">Override value (a capability profile id).</param>
public sealed record UpdateCapabilityProfileRequest(string CapabilityProfile);

/// <summary>
/// Write request body for setting the tenant's capability addons.
/// </summary>
/// <param name="Addons">New addon code set for this tenant.</param>
public sealed record UpdateCapabilityAddonsRequest(IReadOnlyList<string> Addons);

/// <summary>
/// Read response for the tenant's capability addons together with the
/// resolved capability profile.
/// </summary>
/// <param name="CapabilityAddons">Addon codes on this tenant.</param>
/// <param name="CapabilityProfile">Resolved parent profile id.</param>
public sealed record CapabilityAddonsResponse(
    IReadOnlyList<string> CapabilityAddons,
    string CapabilityProfile);

/// <summary>
/// Write request body asking the edge to register a number of restaurant
/// tables.
/// </summary>
/// <param name="TargetCount">Desired total number of registered tables.</param>
public sealed record BulkCreateRestaurantTablesRequest(int TargetCount);

/// <summary>
/// Response for a bulk restaurant table creation.
/// </summary>
/// <param name="TablesCreated">Count of rows that were created.</param>
/// <param name="TablesAlreadyPresent">Count of rows that already existed.</param>
public sealed record BulkCreateRestaurantTablesResponse(
    int TablesCreated,
    int TablesAlreadyPresent);
