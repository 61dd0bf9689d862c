/*
 * Carries one product's quantities and costs as a single immutable positional record; two
 * instances compare equal only when all twenty-one values match.
 */
namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Every quantity and cost is a whole-number long that the record stores as given without computing
/// or checking any of them, so the caller must supply consistent values.
/// </summary>
public sealed record ConsumptionVarianceItem(
    string ProductId,
    string ProductName,
    string Unit,
    string CategoryId,
    string CategoryName,
    long OpeningQuantity,
    long PurchasedQuantity,
    long TransferredQuantity,
    long ProducedQuantity,
    long ClosingQuantity,
    long ActualQuantity,
    long TheoreticalQuantity,
    long ProductionUsedQuantity,
    long WasteQuantity,
    long VarianceQuantity,
    long UnitCostMinor,
    bool UsesFallbackCost,
    long ActualCostMinor,
    long TheoreticalCostMinor,
    long WasteCostMinor,
    long VarianceCostMinor
);
