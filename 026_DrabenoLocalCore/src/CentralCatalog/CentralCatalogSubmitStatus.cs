/*
 * Declares an item rejection located by index, and a catalog change carrying version and tenant
 * count.
 */
namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// Item-level rejection.
/// </summary>
public sealed record CentralCatalogRejectedItem(int Index, string Reason);

public sealed record CentralCatalogChange(
    CentralCatalogProduct Product, decimal? PackageQuantity,
    string? Status, long Version, int TenantCount);
