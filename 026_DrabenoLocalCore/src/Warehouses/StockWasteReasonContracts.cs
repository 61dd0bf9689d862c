/*
 * Defines the response and create-request record shapes for stock waste reasons.
 */
namespace Drabeno.LocalCore.Warehouses;

public sealed record StockWasteReasonResponse(
    string Id,
    string Code,
    string Label,
    int SortOrder,
    bool IsActive,
    bool IsSystem);

public sealed record CreateStockWasteReasonRequest(string Label, int? SortOrder);
