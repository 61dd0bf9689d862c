/*
 * Describes one item-level sale line: line number, name, scaled quantity with its unit, unit
 * price, VAT rate and an optional department. It is an immutable record, so two lines with equal
 * values compare equal. The constructor copies its arguments into init-only properties, and
 * Deconstruct hands them back in the same order.
 */
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// Item-level sale line.
/// </summary>
public sealed record FiscalItem
{
    public FiscalItem(
        int LineNo,
        string Name,
        QuantityScaled Quantity,
        string Unit,
        MoneyMinor UnitPrice,
        VatRateBp VatRate,
        int? DepartmentNo = null)
    {
        this.LineNo = LineNo;
        this.Name = Name;
        this.Quantity = Quantity;
        this.Unit = Unit;
        this.UnitPrice = UnitPrice;
        this.VatRate = VatRate;
        // Stays null when the caller omits DepartmentNo, because that parameter defaults to null.
        this.DepartmentNo = DepartmentNo;
    }

    public int LineNo { get; init; }
    public string Name { get; init; }
    public QuantityScaled Quantity { get; init; }
    /// <summary>
    /// Unit is taken as given; the constructor does not check it for null or empty text.
    /// </summary>
    public string Unit { get; init; }
    public MoneyMinor UnitPrice { get; init; }
    public VatRateBp VatRate { get; init; }
    public int? DepartmentNo { get; init; }

    /// <summary>
    /// The outputs follow constructor order, so a seven-part positional pattern lines up with the
    /// constructor arguments.
    /// </summary>
    public void Deconstruct(
        out int LineNo,
        out string Name,
        out QuantityScaled Quantity,
        out string Unit,
        out MoneyMinor UnitPrice,
        out VatRateBp VatRate,
        out int? DepartmentNo)
    {
        LineNo = this.LineNo;
        Name = this.Name;
        Quantity = this.Quantity;
        Unit = this.Unit;
        UnitPrice = this.UnitPrice;
        VatRate = this.VatRate;
        DepartmentNo = this.DepartmentNo;
    }
}
