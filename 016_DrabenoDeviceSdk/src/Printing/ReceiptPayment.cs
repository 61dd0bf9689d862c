/*
 * One payment on a receipt: method, amount, change given, optional label.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

public sealed record ReceiptPayment(
    string Method,
    MoneyMinor Amount,
    MoneyMinor ChangeGiven,
    string? Label = null);
