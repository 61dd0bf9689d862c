/*
 * One payment method's minor-unit total and transaction count, nested under a payment type.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record PaymentMethodBreakdownItem(
    string Kod,
    string Name,
    long AmountMinor,
    long TransactionCount
);
