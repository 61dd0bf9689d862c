/*
 * Describes one payment toward a fiscal sale: method, MoneyMinor amount, an optional reference and
 * whether the device collects it. It is an immutable record compared by value, filled by its
 * constructor and taken apart by Deconstruct in the same order.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

public sealed record FiscalPayment
{
    public FiscalPayment(
        FiscalPaymentMethod Method,
        MoneyMinor Amount,
        string? Reference,
        bool CollectOnDevice = true)
    {
        this.Method = Method;
        this.Amount = Amount;
        this.Reference = Reference;
        // An omitted CollectOnDevice argument defaults to true, so the device collects unless the
        // caller passes false.
        this.CollectOnDevice = CollectOnDevice;
    }

    public FiscalPaymentMethod Method { get; init; }
    public MoneyMinor Amount { get; init; }
    /// <summary>
    /// May be null, since the constructor stores the argument without a check.
    /// </summary>
    public string? Reference { get; init; }

    /// <summary>
    /// True when the device itself collects the payment; false when the sale
    /// is only recorded.
    /// </summary>
    public bool CollectOnDevice { get; init; }

    public void Deconstruct(
        out FiscalPaymentMethod Method,
        out MoneyMinor Amount,
        out string? Reference,
        out bool CollectOnDevice)
    {
        Method = this.Method;
        Amount = this.Amount;
        Reference = this.Reference;
        CollectOnDevice = this.CollectOnDevice;
    }
}
