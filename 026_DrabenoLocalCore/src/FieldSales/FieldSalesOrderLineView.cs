/*
 * Defines an immutable positional record holding one field-sales order line, with its numeric
 * amounts stored as long integers.
 */
namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Being a record, two instances with equal values in every field compare equal; StockSnapshot
/// alone may be null.
/// </summary>
public sealed record FieldSalesOrderLineView(
    string Id, long LineNo, string ProductId, string VariantId,
    string Barcode, string ProductName, long Quantity, string Unit,
    long ListPrice, long AppliedPrice, long ManualDiscount, long TaxRateBp,
    long LineTotal, long? StockSnapshot, string StockSnapshotAt, string Note);
