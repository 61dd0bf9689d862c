/*
 * Holds one sale line booked against a department, with a MoneyMinor amount and a VatRateBp rate,
 * as an immutable record that compares by value.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// Department/VAT sale line.
/// </summary>
public sealed record FiscalDepartmentItem
{
    public FiscalDepartmentItem(int DepartmentNo, MoneyMinor Amount, VatRateBp VatRate)
    {
        this.DepartmentNo = DepartmentNo;
        this.Amount = Amount;
        this.VatRate = VatRate;
    }

    public int DepartmentNo { get; init; }
    public MoneyMinor Amount { get; init; }
    public VatRateBp VatRate { get; init; }

    /// <summary>
    /// Yields the values in constructor order, so `var (dept, amount, vat) = line` takes the line
    /// apart.
    /// </summary>
    public void Deconstruct(out int DepartmentNo, out MoneyMinor Amount, out VatRateBp VatRate)
    {
        DepartmentNo = this.DepartmentNo;
        Amount = this.Amount;
        VatRate = this.VatRate;
    }
}
