namespace Drabeno.LocalCore.Tenancy;

/// <summary>Restoranin operasyonel ayarlari.</summary>
public sealed record RestaurantSettingsResponse(bool RequireGuestCount, bool DeclareDeliveryPaymentAtOrder, WaiterCapabilities Waiter, bool AutoCloseCheckOnFullPayment,
    bool ShowRoundBadges, bool KitchenDisplayEnabled, bool WaiterPrinterSelectable, bool TableTransferEnabled = true, bool TableMergeEnabled = true, bool ItemTransferEnabled = true,
    bool KitchenChangeSlipEnabled = false, bool DeliveryEnabled = true, bool PreparationTicketEnabled = true, bool GroupTablesInAllView = true, bool MergeSaleLines = false,
    string CancelPreparedMode = "restock", int CancelWasteAfterMinutes = 5, bool KdsSelfServiceEnabled = false, bool CancelReasonPrompt = true, bool TableServiceEnabled = true,
    bool OnlineOrdersEnabled = true, bool DeliveryPreparationTicketEnabled = true, bool IkramReasonPrompt = false, bool FloorPlanViewEnabled = false, bool CheckRequestEnabled = false,
    bool ReservationBadgeEnabled = false, bool KitchenDetailEnabled = false, bool TableOpenedAtVisible = false, bool DeliverySettleAtOrder = false,
    string DeliverySettleCardMode = "EXTERNAL", bool DeliveryAllowUndecidedPayment = false,
    bool ServiceCoverEnabled = false, bool ServiceChargeConfigured = false, bool CoverChargeConfigured = false, bool DeliveryZoneFeeEnabled = false,
    bool PreparationInfoPointsEnabled = false, bool WaiterHideOpenAmounts = false, bool DeliveryTrackingEnabled = false);
