using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Result of a <see cref="ISaleService.CreateFinalizedSaleAsync"/> call.
/// </summary>
public sealed record SaleResult(
    string SaleId,
    string DocumentNo,
    MoneyMinor GrandTotal,
    MoneyMinor SubtotalNet,
    MoneyMinor TotalVat,
    MoneyMinor TotalDiscount,
    string FiscalStatus,
    bool WasAlreadyCreated,
    bool NegativeStockWarning = false,
    int? QueueNo = null,
    long ProCariDiscount = 0);
