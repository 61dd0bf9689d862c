namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>Describes a sale cancellation request (refund, void, or manual cancel).</summary>
public sealed record PavoCancelRequest(
    string RefererApp,
    string RefererAppVersion,
    string SaleNumber,
    string OrderNo,
    string CancelReason,
    bool IsVoid,
    bool SkipPaymentSummary,
    bool EnableRefundMediatorsOnVoidFailure,
    PavoReceiptInformation? ReceiptInformation,
    int? CardReadTimeout,
    bool ShowCreditCardMenu = false,
    bool SendResponseBeforePrint = false);
