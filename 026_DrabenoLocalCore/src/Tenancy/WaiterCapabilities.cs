/*
 * Waiter permission flags; CanMerge and CanTransferItems default to false when callers leave them
 * out.
 */
namespace Drabeno.LocalCore.Tenancy;

public sealed record WaiterCapabilities(
    bool CanOpenCheck,
    bool CanAddItems,
    bool CanTakePayment,
    bool CanApplyDiscount,
    bool CanVoidSentLine,
    bool CanTransfer,
    bool CanPrintCheck,
    bool CanMerge = false,
    bool CanTransferItems = false);
