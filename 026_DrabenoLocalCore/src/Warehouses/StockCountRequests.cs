/*
 * Request records for creating a stock count and for entering counted quantities, plus the fixed
 * scope kind codes a count may use.
 */
namespace Drabeno.LocalCore.Warehouses;

public sealed record CreateStockCountRequest(
    string WarehouseId,
    string ScopeKind,
    string? ScopeRef,
    System.Collections.Generic.List<string> ProductIds,
    string Note);

public sealed record StockCountEntryRequest(
    string LineId,
    long? CountedQuantity,
    bool IsSecondCount = false);

public sealed record StockCountEntriesRequest(
    System.Collections.Generic.List<StockCountEntryRequest> Entries);

public static class StockCountScopeKind
{
    public const string Full        = "FULL";
    public const string Category    = "CATEGORY";
    public const string Shelf       = "SHELF";
    public const string ProductList = "PRODUCT_LIST";

    /// <summary>
    /// An exact, case-sensitive match against the four codes, so "full" and null both return false.
    /// </summary>
    public static bool IsKnown(string? value) =>
        value is Full or Category or Shelf or ProductList;
}
