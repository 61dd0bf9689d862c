using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Retail package order（販促セット）の作成コマンド。
/// </summary>
public sealed record CreateRetailPackageOrderCommand(
    string TenantId,
    string BranchId,
    string TerminalId,
    string WarehouseId,
    string UserId,
    string ShiftId,
    string DeclaredMethod,
    MoneyMinor TotalDiscount,
    string Note,
    string CustomerName,
    string CustomerPhone,
    string CustomerAddress,
    IReadOnlyList<CreateSaleLine> Lines,
    string? OrderNote = null,
    long? DeclaredTendered = null);

/// <summary>
/// Retail package order 起票結果。
/// </summary>
public sealed record RetailPackageOrderResult(
    string PackageOrderId,
    MoneyMinor GrandTotal,
    string Status,
    bool NegativeStockWarning = false);

/// <summary>
/// Retail package order 受渡確定結果。`Sale` は派生 <see cref="SaleResult"/>。
/// </summary>
public sealed record RetailPackageOrderCloseResult(
    string PackageOrderId,
    string Status,
    SaleResult Sale);
