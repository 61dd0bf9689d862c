namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Line of a stock-transfer create request. The unit cost is snapshotted on the device from the catalog,
/// so the mobile app needs no cost field. Lines below the source's on-hand are rejected (no negative stock).
/// </summary>
public sealed record CreateStockTransferLineRequest(string ProductId, string VariantId, long Quantity);

/// <summary>
/// Create stock transfer, for one of the three kinds:
/// WAREHOUSE = warehouse→warehouse at the same branch, BRANCH = branch→separate-branch warehouse,
/// TRANSIT = out to a transit warehouse (kept as an internal transit row).
/// The transfer is anchored at the <i>source</i> warehouse and
/// carries its status + lines inline; <see cref="ReceiveStockTransferRequest"/> receives by quantity.
/// Lines below the source's on-hand are rejected (no negative stock).
/// </summary>
public sealed record CreateStockTransferRequest(
    string FromWarehouseId,
    string ToWarehouseId,
    string? ToBranchId,
    string? Note,
    List<CreateStockTransferLineRequest> Lines);

/// <summary>Optional `receivedQuantity` per line; null keeps the shipped quantity.</summary>
public sealed record ReceiveStockTransferLineRequest(string LineId, long? ReceivedQuantity);

/// <summary>Receive a shipped stock transfer into its destination warehouse, quantity-based.</summary>
public sealed record ReceiveStockTransferRequest(List<ReceiveStockTransferLineRequest>? Lines, string? Note);

/// <summary>Cancel a stock transfer — draft only; a shipped one is received instead.</summary>
public sealed record CancelStockTransferRequest(string Reason);

// --- Row shapes for the keyset Dapper reads: mutable classes with a public parameterless constructor
// and setters, so Dapper can materialize them.

internal sealed class StockTransferRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string FromWarehouseId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable yet defaulted to empty, so code checking for a destination branch should treat null
    /// and empty alike.
    /// </summary>
    public string? ToBranchId { get; set; } = string.Empty;
    public string ToWarehouseId { get; set; } = string.Empty;
    public string? TransitWarehouseId { get; set; }
    public string DocumentNo { get; set; } = string.Empty;
    public string Kind { get; set; } = "WAREHOUSE"; // WAREHOUSE / BRANCH
    /// <summary>
    /// Cancel applies only to DRAFT; a SHIPPED transfer is received instead.
    /// </summary>
    public string Status { get; set; } = "DRAFT";   // DRAFT / SHIPPED / RECEIVED / CANCELLED
    public string? Note { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    /// <summary>
    /// Each of these timestamps stays null until the transfer reaches the matching status.
    /// </summary>
    public string? ShippedAt { get; set; }
    public string? ReceivedAt { get; set; }
    public string? CancelledAt { get; set; }
    public long RowVersion { get; set; }
}

/// <summary>
/// One product line of a transfer. UnitCost is copied from the product's purchase price when the
/// transfer is created.
/// </summary>
internal sealed class StockTransferLineRow
{
    public string Id { get; set; } = string.Empty;
    public long LineNo { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string VariantId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// Whole units shipped. At create time this may not exceed the source warehouse's on-hand
    /// quantity.
    /// </summary>
    public long Quantity { get; set; }
    /// <summary>
    /// Null until received. A receive line without a quantity takes Quantity as received.
    /// </summary>
    public long? ReceivedQuantity { get; set; }
    /// <summary>
    /// In minor units. For example, a price of 12.50 in a two-decimal currency is stored as 1250.
    /// </summary>
    public long UnitCost { get; set; }
}

/// <summary>
/// Product fields read at create time to fill a transfer line's unit and cost.
/// </summary>
internal sealed class TransferProductRow
{
    public string Id { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    /// <summary>
    /// Current purchase price in minor units. Snapshotted onto a transfer line at create time so the
    /// receiving warehouse's WAREHOUSE-scope WAC pool reflects what was paid at shipment, not zero.
    /// </summary>
    public long PurchasePrice { get; set; }
}

/// <summary>
/// One summary row per transfer for list reads. LineCount gives the number of lines without loading
/// them.
/// </summary>
internal sealed class TransferListRow
{
    public string Id { get; set; } = string.Empty;
    public string? FromWarehouseName { get; set; } = string.Empty;
    public string? ToWarehouseName { get; set; } = string.Empty;
    public string? FromBranchName { get; set; } = string.Empty;
    public string? ToBranchName { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    public string DocumentNo { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? ShippedAt { get; set; }
    public string? ReceivedAt { get; set; }
    public long LineCount { get; set; }
    public long RowVersion { get; set; }
}
