namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>
/// One completed sale line as the label composer sees it.
/// `LineTotal` is what the customer paid for the whole line (after line and
/// promotion discounts). `IkramAmount` is the comp (free) value of ikram
/// units; a line carrying only ikram value is marked as an ikram label.
/// `Unit`/`UnitPrice` feed the two-line customer label; `Options` are the
/// flattened, price-delta-free picks for the optional line 4. All are
/// display-only; pricing always comes from LineTotal/Quantity.
/// </summary>
public sealed record SaleLabelLine(
    string ProductName,
    string? VariantName,
    long Quantity,
    long LineTotal,
    long IkramAmount,
    string? Unit = null,
    long? UnitPrice = null,
    IReadOnlyList<string>? Options = null);
