/*
 * Defines the data shapes for purchase orders. Internal row classes hold product pricing, reorder
 * suggestions, order headers, order lines and list summaries. Public records describe the input
 * for creating an order with its lines, and for recording received quantities against existing
 * lines. Every non-nullable string starts empty rather than null, so a freshly constructed row
 * never holds null there.
 */
using System.Data.Common;

namespace Drabeno.LocalCore.Warehouses;

internal sealed class PurchaseProductRow
{
    public string Unit { get; set; } = string.Empty;
    public long PurchasePrice { get; set; }
    public long VatRateBp { get; set; }
}

internal sealed class ReorderSuggestionRow
{
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public long MinStock { get; set; }
    public long MaxStock { get; set; }
    public long UnitCost { get; set; }
    public string? SupplierId { get; set; }
    public long CurrentQuantity { get; set; }
    public long SuggestedQuantity { get; set; }
}

internal sealed class PurchaseOrderRow
{
    public string Id { get; set; } = string.Empty;
    public string DocumentNo { get; set; } = string.Empty;
    /// <summary>
    /// A new header row starts with the status "DRAFT" rather than an empty string, unlike the
    /// Status on list rows.
    /// </summary>
    public string Status { get; set; } = "DRAFT";
    public string WarehouseId { get; set; } = string.Empty;
    public string? SupplierCariId { get; set; }
    public string? ExpectedAt { get; set; }
    public string? Note { get; set; }
    public long ReceiptRound { get; set; }
    public long RowVersion { get; set; }
}

internal sealed class PurchaseOrderLineRow
{
    public string Id { get; set; } = string.Empty;
    public long LineNo { get; set; }
    public string ProductId { get; set; } = string.Empty;
    /// <summary>
    /// VariantId is non-nullable and starts empty, so a line without a variant holds an empty
    /// string rather than null.
    /// </summary>
    public string VariantId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// Quantity and ReceivedQuantity are separate counts on the same line, so the ordered amount
    /// stays unchanged as receipts are recorded.
    /// </summary>
    public long Quantity { get; set; }
    public long ReceivedQuantity { get; set; }
    public long UnitCost { get; set; }
    public long VatRateBp { get; set; }
}

internal sealed class PurchaseOrderListRow
{
    public string Id { get; set; } = string.Empty;
    public string DocumentNo { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public string? SupplierName { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? ExpectedAt { get; set; }
    public long LineCount { get; set; }
    public long CompletedLines { get; set; }
    public long RowVersion { get; set; }
}

public sealed record CreatePurchaseOrderRequest(
    string WarehouseId,
    string? SupplierCariId,
    string? ExpectedAt,
    string? Note,
    List<CreatePurchaseOrderLineRequest> Lines);

/// <summary>
/// UnitCost is nullable here, so a caller may omit it, while stored line rows always carry a long
/// cost.
/// </summary>
public sealed record CreatePurchaseOrderLineRequest(
    string ProductId,
    string VariantId,
    long Quantity,
    long? UnitCost);

public sealed record ReceivePurchaseOrderRequest(
    List<ReceivePurchaseOrderLineRequest> Lines,
    string? Note);

/// <summary>
/// Lines are matched by their Id string, not by LineNo.
/// </summary>
public sealed record ReceivePurchaseOrderLineRequest(
    string LineId,
    long ReceivedQuantity);
