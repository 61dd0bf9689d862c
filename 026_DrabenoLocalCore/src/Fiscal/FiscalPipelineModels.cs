/*
 * Immutable records carry fiscal check and operation results, namely a preflight verdict, device
 * capabilities, a card refund outcome and an operator decision outcome, while static factories fix
 * the verdict, reason and reject-code strings for common cases.
 */
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.LocalCore.Fiscal;

public sealed record FiscalPreflightResult(string Verdict, string Reason, string Message, string? CancelDocumentNo = null, IReadOnlyList<int>? UndefinedVatRates = null, string? PendingSaleDocumentNo = null, FiscalPreflightNotice? Notice = null)
{
    /// <summary>
    /// Ready reports reason "none" with an empty message.
    /// </summary>
    public static FiscalPreflightResult Ready() => new("ready", "none", string.Empty);
    public static FiscalPreflightResult Cancelled(string cancelNo, string message) => new("cancelled", "none", message, CancelDocumentNo: cancelNo);
    /// <summary>
    /// Only Blocked fills UndefinedVatRates and PendingSaleDocumentNo, and no factory sets Notice.
    /// </summary>
    public static FiscalPreflightResult Blocked(string reason, string message, IReadOnlyList<int>? undefinedVat = null, string? pendingDoc = null) => new("blocked", reason, message, UndefinedVatRates: undefinedVat, PendingSaleDocumentNo: pendingDoc);
}

public sealed record FiscalPreflightNotice(string Code, string Message, int AgeMinutes);

/// <summary>
/// FiscalMode is "device" unless a caller passes another value.
/// </summary>
public sealed record FiscalDeviceDescription(string Provider, string ProfileId, bool IntegrationEnabled, bool SupportsCustomerInvoice, string? CustomerInvoiceUnavailableReason, string FiscalMode = "device")
{
}

public sealed record CardRefundOutcome(CardRefundStatus Status, string UserMessage, string? DeviceReference = null);

public sealed record FiscalOperatorDecisionOutcome(
    bool Accepted,
    string? RejectCode,
    string? RejectReason,
    string Message,
    string? Decision = null,
    string? FiscalStatus = null,
    string? FiscalReceiptNo = null,
    bool AlreadyApplied = false)
{
    /// <summary>
    /// NotAllowed rejects with a fixed code, leaving Decision, FiscalStatus and FiscalReceiptNo
    /// null and AlreadyApplied false.
    /// </summary>
    public static FiscalOperatorDecisionOutcome NotAllowed(string reason, string message) =>
        new(false, "FISCAL_DECISION_NOT_ALLOWED", reason, message);
}
