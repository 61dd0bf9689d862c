/*
 * Immutable record holding the totals for one channel and payment type pairing.
 */
namespace Drabeno.Reporting.Export;

/// <summary>
/// Methods stays null unless a per-method breakdown is passed in.
/// </summary>
public sealed record ChannelPaymentBreakdownExportItem(
    string ChannelCode,
    string ChannelName,
    string PaymentTypeCode,
    string PaymentTypeName,
    long AmountMinor,
    long TransactionCount,
    long FiscalizedAmountMinor,
    IReadOnlyList<PaymentMethodBreakdownExportItem>? Methods = null);
