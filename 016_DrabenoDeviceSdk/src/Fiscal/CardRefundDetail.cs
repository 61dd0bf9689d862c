using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// One card (EFT) refund leg reported against a fiscal document (ödeme iadesi).
/// The acquirer id is the pos-gateway integration identifier.
/// </summary>
public sealed record CardRefundDetail(int AcquirerId, string BankReferenceNo, MoneyMinor Amount);
