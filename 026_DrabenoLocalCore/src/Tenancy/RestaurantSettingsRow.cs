namespace Drabeno.LocalCore.Tenancy;

/// <summary>
/// Dapper builds this record through its constructor, pairing result columns with parameters by
/// position and name. Both SELECT lists that feed it, in LoadRestaurantSettingsCoreAsync and
/// UpdateRestaurantSettingsAsync (TenantEndpointRouteBuilderExtensions), must therefore keep exactly this column order and these
/// aliases. Adding a flag means changing the record and both queries together.
/// </summary>
public sealed record RestaurantSettingsRow(
    long RequireGuestCount,
    long DeclareDeliveryPaymentAtOrder,
    long WaiterCanOpenCheck,
    long WaiterCanAddItems,
    long WaiterCanTakePayment,
    long WaiterCanApplyDiscount,
    long WaiterCanVoidSentLine,
    long WaiterCanTransfer,
    long WaiterCanPrintCheck,
    long WaiterCanMerge,
    long WaiterCanTransferItems,
    long WaiterPrinterSelectable,
    long AutoCloseCheckOnFullPayment,
    long ShowRoundBadges,
    long KitchenDisplayEnabled,
    long TableTransferEnabled,
    long TableMergeEnabled,
    long ItemTransferEnabled,
    long KitchenChangeSlipEnabled,
    long DeliveryEnabled,
    long PreparationTicketEnabled,
    long GroupTablesInAllView,
    long MergeSaleLines,
    string? CancelPreparedMode,
    long CancelWasteAfterMinutes,
    long KdsSelfServiceEnabled,
    long CancelReasonPrompt,
    long TableServiceEnabled,
    long OnlineOrdersEnabled,
    long DeliveryPreparationTicketEnabled,
    long IkramReasonPrompt,
    long FloorPlanViewEnabled,
    long CheckRequestEnabled,
    long ReservationBadgeEnabled,
    long KitchenDetailEnabled,
    long TableOpenedAtVisible,
    long PreparationInfoPointsEnabled,
    long WaiterHideOpenAmounts,
    long DeliveryTrackingEnabled);
