using System.Collections.Generic;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Data block of calls whose answer carries nothing beyond the envelope (Pairing, Ping, CreateReport,
/// AbortCurrentPayment); only the envelope's error fields are read.
/// </summary>
public sealed record PavoErrorData;

/// <summary>Data block of UpdateTerminalData: the device's own result text.</summary>
public sealed record PavoRefreshData(string? Response);

/// <summary>One payment tool defined on the terminal (PaymentMediators answer).</summary>
public sealed record PavoPaymentMediator(int Mediator, bool IsExternal);

/// <summary>
/// Body of CompleteUncompletedSale and AbandonSuspendedSale: both name a suspended sale by its
/// SaleNumber; abandoning sets IsVoid and a reason, completing sets the payment tools.
/// </summary>
public sealed record PavoResumeRequest(
    string RefererApp,
    string RefererAppVersion,
    string SaleNumber,
    string? OrderNo,
    IReadOnlyList<PavoAllowedMediator>? AllowedPaymentMediators,
    int? CardReadTimeout,
    PavoReceiptInformation? ReceiptInformation,
    bool? IsVoid,
    string? CancelReason);

/// <summary>CustomerParty.CustomerType values.</summary>
public static class PavoPartyKind
{
    public const int Individual = 1;
    public const int Corporate = 2;
}
