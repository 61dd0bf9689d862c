/*
 * Immutable records that carry fiscal device results: returned sale lines, cancel outcomes, sale
 * outcomes, and the result of a device optimize step. DeviceOptimizeResult is normally built
 * through its four factories, each of which fixes the Action string and the Resolved flag.
 */
namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// One returned sale line with its refund amount already set by the caller; the record does no
/// arithmetic, so any scaling of quantity and prices follows the caller's rules.
/// </summary>
public sealed record FiscalReturnLine(
    string SaleLineId,
    string ProductName,
    long QuantityScaled,
    string Unit,
    long UnitPriceMinor,
    int VatRateBp,
    long RefundAmountMinor);

/// <summary>
/// Only Confirmed is required; document number, message and code are nullable, so an unconfirmed
/// cancel can be reported without a document number.
/// </summary>
public sealed record FiscalCancelOutcome(
    bool Confirmed,
    string? CancelDocumentNo,
    string? Message,
    string? Code);

/// <summary>
/// Only FiscalStatus is required. Every other field defaults to false, null or the default
/// FiscalCondition, so callers set only what applies. Nullable IsMockReceipt and CardFailureStreak
/// keep "not reported" apart from false or zero.
/// </summary>
public sealed record FiscalOutcome(
    string FiscalStatus,
    string? ReceiptNo = null,
    string? UserMessage = null,
    bool DeviceUnreachable = false,
    bool DeviceNotReady = false,
    string? ErrorCode = null,
    string? OutcomeCertainty = null,
    bool DeviceConfirmedCancelled = false,
    Drabeno.DeviceSdk.Fiscal.FiscalCondition Condition = default,
    bool? IsMockReceipt = null,
    int? CardFailureStreak = null,
    bool RequiresManualRetry = false,
    bool IsDuplicate = false,
    string? HqStatus = null,
    bool ProfileNotFound = false,
    bool DeviceBusy = false,
    bool CancellationRequested = false,
    bool DevicePreSaleConfirmed = false);

/// <summary>
/// Cihaz optimize işleminin (iptal/sonlandırma) dönüş modelidir
/// (Resolved/Action/SaleId/FiscalReceiptNo/SaleWasCancelled/Message/Code/CancelDocumentNo).
/// </summary>
public sealed record DeviceOptimizeResult(
    bool Resolved,
    string Action,
    string? SaleId,
    string? FiscalReceiptNo,
    bool SaleWasCancelled,
    string Message,
    string? Code,
    string? CancelDocumentNo = null)
{
    /// <summary>
    /// Unresolved result with Action "none" and every id and code left null; it differs from Failed
    /// only in Action and in carrying no code.
    /// </summary>
    public static DeviceOptimizeResult None(string message) =>
        new(
            Resolved: false,
            Action: "none",
            SaleId: null,
            FiscalReceiptNo: null,
            SaleWasCancelled: false,
            Message: message,
            Code: null,
            CancelDocumentNo: null);

    /// <summary>
    /// Unresolved result with Action "failed"; the only factory that passes an error code through.
    /// </summary>
    public static DeviceOptimizeResult Failed(string message, string? code) =>
        new(
            Resolved: false,
            Action: "failed",
            SaleId: null,
            FiscalReceiptNo: null,
            SaleWasCancelled: false,
            Message: message,
            Code: code,
            CancelDocumentNo: null);

    /// <summary>
    /// Resolved with Action "cancelled" and no receipt number; SaleWasCancelled stays false here,
    /// so readers must check Action to see that a cancel took place.
    /// </summary>
    public static DeviceOptimizeResult Cancelled(
        string saleId, string message, string? cancelDocumentNo = null) =>
        new(
            Resolved: true,
            Action: "cancelled",
            SaleId: saleId,
            FiscalReceiptNo: null,
            SaleWasCancelled: false,
            Message: message,
            Code: null,
            CancelDocumentNo: cancelDocumentNo);

    /// <summary>
    /// The only factory that sets a receipt number and lets the caller choose SaleWasCancelled;
    /// Code and CancelDocumentNo are always null.
    /// </summary>
    public static DeviceOptimizeResult Finalized(
        string saleId, string? receiptNo, bool saleWasCancelled, string message) =>
        new(
            Resolved: true,
            Action: "finalized",
            SaleId: saleId,
            FiscalReceiptNo: receiptNo,
            SaleWasCancelled: saleWasCancelled,
            Message: message,
            Code: null,
            CancelDocumentNo: null);
}
