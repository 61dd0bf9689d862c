namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// What a fiscal driver supports. Drivers and the host name several flags differently; those
/// names are aliases of the same bit.
/// </summary>
[Flags]
public enum FiscalDeviceCapabilities
{
    None = 0,
    SaleTransaction = 1 << 0,
    MultipleVat = 1 << 1,
    LineDiscount = 1 << 2,
    TotalDiscount = 1 << 3,
    PaymentTypes = 1 << 4,
    DepartmentSales = 1 << 5,
    Refund = 1 << 6,
    XReport = 1 << 7,
    ReceiptLookup = 1 << 8,
    ZReport = 1 << 9,
    /// <summary>
    /// The device can be asked for the outcome of an interrupted transaction.
    /// </summary>
    QueryTransactionState = 1 << 10,
    FindOpenDocument = 1 << 11,
    TransactionLookup = 1 << 12,
    CompletedSaleCancel = 1 << 13,
    CustomerInvoice = 1 << 14,
    AbilityToResumeSale = 1 << 15,
    CardPaymentRef = 1 << 16,
    /// <summary>
    /// The device document id is known before the sale completes.
    /// </summary>
    DocumentIdDeclaredBeforeCompletion = 1 << 17,
    WaitsForDeviceCompletion = 1 << 18,
    ScopedDeviceStatus = 1 << 19,
    FiscalDocumentOwnerLookup = 1 << 20,
    OutcomeQueryBeforeCancel = 1 << 21,
    /// <summary>
    /// A card paid on an external terminal may be recorded on the receipt as cash.
    /// </summary>
    ExternalCardAsCash = 1 << 22,
    NoChargeAsTotalDiscount = 1 << 23,
    NoChargePaymentUnsupported = 1 << 24,

    SaleLifecycle = SaleTransaction,
    FiscalReceipt = SaleTransaction,
    PosIntegration = SaleTransaction,
    SupportsLineDiscount = LineDiscount,
    ItemLevelDiscount = LineDiscount,
    SupportsTotalDiscount = TotalDiscount,
    TotalLevelDiscount = TotalDiscount,
    DiscountAmount = TotalDiscount,
    SupportsMultipleTenders = PaymentTypes,
    CashPayment = PaymentTypes,
    CardPayment = PaymentTypes,
    SupportsRefund = Refund,
    SupportsOriginalDocumentReturn = Refund,
    SupportsXReport = XReport,
    SupportsZReport = ZReport,
    SupportsReceiptLookup = ReceiptLookup,
    ReadsCompletedReceipt = ReceiptLookup,
    SupportsTransactionLookup = TransactionLookup,
    InterruptedSaleRecovery = QueryTransactionState,
    RecoveryAfterCrash = QueryTransactionState,
    CancelCompletedSale = CompletedSaleCancel,
    SupportsBasicCancel = CompletedSaleCancel,
    SupportsCardPaymentRef = CardPaymentRef,
    ReportsCardLinkage = CardPaymentRef
}
