/*
 * Carries one purchase-order line joined with its order header: the order id, document number,
 * supplier account and status, next to the line's product, variant, unit, cost and VatRateBp
 * values and the received and invoiced quantities, all held as whole longs.
 */
namespace Drabeno.LocalCore.Purchasing;

/// <summary>Teslim alınmış ama henüz faturalanmamış miktarı kalan satın alma siparişi satırı.</summary>
internal sealed class FaturalanabilirSiparisSatiriRow
{
    public string OrderId { get; set; } = "";
    public string DocumentNo { get; set; } = "";
    public string? SupplierCariId { get; set; }
    public string Status { get; set; } = "";
    public string LineId { get; set; } = "";
    public long LineNo { get; set; }
    public string ProductId { get; set; } = "";
    public string? VariantId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Unit { get; set; }
    public long UnitCost { get; set; }
    public long VatRateBp { get; set; }
    public long ReceivedQuantity { get; set; }
    public long InvoicedQuantity { get; set; }
}
