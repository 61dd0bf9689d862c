/*
 * Immutable records that carry fiscal data: a closed receipt with its per-rate VAT breakdown and
 * optional card payments, a device transaction snapshot whose receipt may be null, and a refund
 * request that points back to the original sale and receipt.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>Fiskális blokkadat (lezárt blokk).</summary>
public sealed record FiscalReceipt(
    string FiscalReceiptNo,
    string FiscalReference,
    MoneyMinor Total,
    IReadOnlyList<VatBucket> VatBreakdown,
    DateTimeOffset IssuedAtUtc,
    string? ZReportNo = null,
    IReadOnlyList<CardPaymentRef>? CardPayments = null);

/// <summary>
/// One card payment on a receipt, with its amount in minor currency units.
/// </summary>
public sealed record CardPaymentRef(
    int AcquirerId,
    string BankReferenceNo,
    MoneyMinor Amount,
    string AuthorizationCode);

/// <summary>
/// A receipt's amounts for one VAT rate, split into net, VAT and gross.
/// </summary>
public sealed record VatBucket(
    VatRateBp Rate,
    MoneyMinor Net,
    MoneyMinor Vat,
    MoneyMinor Gross);

/// <summary>Eszköz oldali tranzakció-pillanatfelvétel (idempotencia / visszajelzés).</summary>
public sealed record FiscalTransactionSnapshot(
    string DeviceTransactionId,
    FiscalSaleState State,
    FiscalReceipt? Receipt);

/// <summary>
/// Card refund details and the original device transaction ID are optional and default to null.
/// </summary>
public sealed record RefundRequest(
    string OriginalSaleId,
    string OriginalFiscalReceiptNo,
    string DeviceTransactionId,
    IReadOnlyList<FiscalItem> Items,
    IReadOnlyList<FiscalPayment> Refunds,
    IReadOnlyList<CardRefundDetail>? CardRefunds = null,
    string? OriginalDeviceTransactionId = null);
