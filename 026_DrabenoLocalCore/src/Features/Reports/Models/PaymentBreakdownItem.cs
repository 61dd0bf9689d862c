/*
 * Holds one payment type's minor-unit total, transaction count and an optional per-method
 * breakdown.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record PaymentBreakdownItem(
    string PaymentTypeCode,
    string PaymentTypeName,
    long AmountMinor,
    long TransactionCount,
    IReadOnlyList<PaymentMethodBreakdownItem>? Methods = null
);
