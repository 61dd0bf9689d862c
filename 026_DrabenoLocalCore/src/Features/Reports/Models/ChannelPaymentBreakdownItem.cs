/*
 * Immutable report row of one channel and payment type's minor-unit totals and count.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// Methods and ChannelSubtype are null when omitted.
/// </summary>
public sealed record ChannelPaymentBreakdownItem(
    string ChannelCode,
    string ChannelName,
    string PaymentTypeCode,
    string PaymentTypeName,
    long AmountMinor,
    long TransactionCount,
    long FiscalizedAmountMinor,
    IReadOnlyList<PaymentMethodBreakdownItem> Methods = null,
    string ChannelSubtype = null);
