/*
 * Lists the aggregate type names used in sync as string constants, one per name, each value
 * matching its field name exactly.
 */
namespace Drabeno.Sync.Contracts;

/// <summary>Aggregate_Type sabitleri; yeni tür eklerken kendi kontratını da yayınlamak gerekir.</summary>
public static class SyncAggregateTypes
{
    /// <summary>
    /// These are const, so their values are copied into callers at compile time, and changing a
    /// value here means rebuilding every consumer. Ordinary string comparison is case-sensitive, so
    /// a change in casing would also make old and new records carry different type names.
    /// </summary>
    public const string Sale = "Sale";
    public const string Return = "Return";
    public const string Shift = "Shift";
    public const string Product = "Product";
    public const string Customer = "Customer";
    public const string KasaHesap = "KasaHesap";
    public const string Expense = "Expense";
    public const string AlisFaturasi = "AlisFaturasi";
    public const string StockLot = "StockLot";
    public const string Production = "Production";
    public const string Courier = "Courier";
    public const string CourierDispatch = "CourierDispatch";
    public const string CourierAccountEntry = "CourierAccountEntry";
    public const string CourierSettlement = "CourierSettlement";
    public const string KioskSession = "KioskSession";
    public const string DeliveryPaymentCorrection = "DeliveryPaymentCorrection";
    public const string BusinessDayClosing = "BusinessDayClosing";
    public const string OnlineOrder = "OnlineOrder";
    public const string OnlineChannelDay = "OnlineChannelDay";
    public const string RestaurantCheckReopen = "RestaurantCheckReopen";
    public const string RestaurantCheckTimeline = "RestaurantCheckTimeline";
    public const string PatronUser = "PatronUser";
    public const string WasteReason = "WasteReason";
}
