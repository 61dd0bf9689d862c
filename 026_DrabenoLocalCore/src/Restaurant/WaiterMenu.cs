// 服務員點單 —— 租戶能力旗標 + 菜單型別。

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// 租戶/角色配置與熱擴充旗標交集後的有效能力(per spec tenant_config.go);
/// 一律 server 端算出,客戶端只依結果呈現/遞送。
/// </summary>
public sealed record WaiterEffectiveCapabilities(
    bool CanOpenCheck,
    bool CanAddItems,
    bool CanTakePayment,
    bool CanApplyDiscount,
    bool CanVoidSentLine,
    bool CanTransfer,
    bool CanPrintCheck,
    bool CanMerge,
    bool CanTransferItems,
    bool PrinterSelectable,
    bool KitchenDisplayEnabled,
    bool RequireGuestCount,
    bool CanChangeLinePrice = false,
    bool CanRequestBill = false,
    bool KitchenStateVisible = false,
    bool ReservationBadgeEnabled = false,
    bool KitchenDetailEnabled = false,
    bool TableOpenedAtVisible = false,
    string CategoryMode = "flat",
    bool QuantityStripEnabled = true,
    bool CancelReasonPrompt = true,
    string CancelPreparedMode = "restock");

/// <summary>服務員點單菜單中的可點品項(樹扁平化;沽清/時段可售性由 Core 在讀出時標好)。</summary>
public sealed record OrderableProduct(
    string Id,
    string Name,
    string Unit,
    long Price,
    string CategoryName,
    bool HasModifiers,
    string? CategoryId = null);

/// <summary>服務員點單菜單中的菜單類別(樹狀,依 SortOrder)。</summary>
public sealed record OrderableCategory(
    string Id,
    string Name,
    string? ParentId,
    long SortOrder,
    bool IsActive);
