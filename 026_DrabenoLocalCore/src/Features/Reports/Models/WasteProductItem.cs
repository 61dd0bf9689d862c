/*
 * Immutable row of product totals: quantity, cost and count, plus unit code.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record WasteProductItem(
    string ProductId,
    string ProductName,
    string UnitCode,
    long QuantityMinor,
    long CostMinor,
    long Count);
