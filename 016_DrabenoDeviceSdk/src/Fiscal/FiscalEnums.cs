namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// State of a sale on the device. Several drivers name the same state differently; those names
/// are aliases (same value), so a caller that checks Completed or Uncertain sees them too.
/// </summary>
public enum FiscalSaleState
{
    Unknown,
    NotStarted,
    Completed,
    Cancelled,
    Failed,
    /// <summary>
    /// The device may or may not have issued the document; the sale needs verification.
    /// </summary>
    Uncertain,
    NotCompleted,
    NotCreated,
    /// <summary>
    /// The device closed the sale without a fiscal document and without collecting money.
    /// </summary>
    ClosedOnDevice,
    Sold = Completed,
    ReceiptIssued = Completed,
    Indeterminate = Uncertain,
    PendingVerification = Uncertain,
    RequiresManualAction = Uncertain
}

/// <summary>
/// Payment method of a fiscal payment line. Driver-specific names are aliases of the method the
/// host sends.
/// </summary>
public enum FiscalPaymentMethod
{
    Cash,
    Card,
    /// <summary>
    /// Veresiye / open account.
    /// </summary>
    Credit,
    Gift,
    MealCard,
    /// <summary>
    /// Collected outside the fiscal device (ÖKC dışı) or given free (ikram).
    /// </summary>
    OutOfSystem,
    Coupon,
    Free,
    Loyalty,
    CreditCard = Card,
    CustomerCredit = Credit,
    OpenAccount = Credit,
    GiftTicket = Gift,
    VoucherGift = Gift,
    MealTicket = MealCard
}

public enum FiscalInvoiceCustomerKind
{
    Individual,
    Company
}

public enum ConnectionKind
{
    Serial,
    EthernetTcp
}
