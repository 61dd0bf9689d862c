namespace Drabeno.LocalCore.Sales;

/// <summary>The fields the fiscal recovery worker needs for one stuck SALE document.</summary>
internal sealed class PendingFiscalSaleRow
{
    public string SaleId { get; set; } = string.Empty;
    public string DocumentNo { get; set; } = string.Empty;
    public long GrandTotal { get; set; }
    public string FiscalStatus { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = null!;
    /// <summary>
    /// The only nullable field: a row can be pending without any recorded error code.
    /// </summary>
    public string? FiscalErrorCode { get; set; }
}
