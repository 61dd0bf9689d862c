/*
 * Declares the records a stock reconciliation returns, pairing ledger and balance quantities and
 * their difference per warehouse and product.
 */
namespace Drabeno.LocalCore.Features.Reports.Queries;

public sealed record StockReconciliationItem(string WarehouseId, string WarehouseName, string ProductId,
    string ProductName, long LedgerQuantityMinor, long BalanceQuantityMinor, long DifferenceMinor);

public sealed record StockReconciliationResult(DateTimeOffset AsOfUtc, IReadOnlyList<StockReconciliationItem> Mismatches,
    bool HasMismatch);
