/*
 * Carries a restaurant settings update as one immutable value. Two flags and the waiter
 * capabilities must always be given, and every other setting is optional.
 */
namespace Drabeno.LocalCore.Tenancy;

/// <summary>
/// Each optional parameter defaults to null, so a caller that leaves it out can be told apart from
/// one that sends false or zero. Because this is a positional record, two instances are equal when
/// all of these properties match.
/// </summary>
public sealed record UpdateRestaurantSettingsRequest(
    bool RequireGuestCount,
    bool DeclareDeliveryPaymentAtOrder,
    WaiterCapabilities Waiter,
    bool? AutoCloseCheckOnFullPayment = null,
    bool? ShowRoundBadges = null,
    bool? KitchenDisplayEnabled = null,
    bool? WaiterPrinterSelectable = null,
    bool? TableTransferEnabled = null,
    bool? TableMergeEnabled = null,
    bool? ItemTransferEnabled = null,
    bool? KitchenChangeSlipEnabled = null,
    bool? DeliveryEnabled = null,
    bool? PreparationTicketEnabled = null,
    bool? GroupTablesInAllView = null,
    bool? MergeSaleLines = null,
    string? CancelPreparedMode = null,
    int? CancelWasteAfterMinutes = null,
    bool? KdsSelfServiceEnabled = null,
    bool? CancelReasonPrompt = null,
    bool? TableServiceEnabled = null,
    bool? OnlineOrdersEnabled = null,
    bool? DeliveryPreparationTicketEnabled = null,
    bool? IkramReasonPrompt = null,
    bool? FloorPlanViewEnabled = null,
    bool? CheckRequestEnabled = null,
    bool? ReservationBadgeEnabled = null,
    bool? KitchenDetailEnabled = null,
    bool? TableOpenedAtVisible = null,
    bool? PreparationInfoPointsEnabled = null,
    bool? WaiterHideOpenAmounts = null,
    bool? DeliveryTrackingEnabled = null);
