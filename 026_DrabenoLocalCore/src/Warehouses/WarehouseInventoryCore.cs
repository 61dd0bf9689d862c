using System.Text.Json;

namespace Drabeno.LocalCore.Warehouses;

/// <summary>
/// Stable status vocabulary for stock transfers, mirroring InvoiceStatus.
/// Transfers move stock between storage locations WITHOUT changing the total cost of the
/// system: an open transfer creates transit records so the moved quantity
/// exists exactly once while in transit.
/// </summary>
public static class StockTransferStatus
{
    /// <summary>
    /// Spellings are the stable vocabulary mirrored from InvoiceStatus; consumers compare the
    /// literal text, so renaming a value changes the contract.
    /// </summary>
    public const string Draft = "DRAFT";
    /// <summary>
    /// From shipment until receipt the moved quantity sits in transit records, so it exists exactly
    /// once.
    /// </summary>
    public const string Shipped = "SHIPPED";
    public const string Received = "RECEIVED";
    public const string Cancelled = "CANCELLED";
}

/// <summary>Stock transfer direction. Whole-warehouse transfers are included in the FREE
/// basic phase; inter-branch transfers require the Multi-Branch Inventory License
/// Entitlement enforcement lives with the transport layer — NEVER here.</summary>
public static class StockTransferKind
{
    public const string Warehouse = "WAREHOUSE";
    /// <summary>
    /// This only names the kind; the licence check for Branch transfers happens in the transport
    /// layer.
    /// </summary>
    public const string Branch = "BRANCH";
}

/// <summary>
/// Status vocabulary for the physical stock-count / cycle-count module.
/// Lifecycle: Draft → (Freeze) → Frozen → (Approve) → Approved → (Apply) → Applied,
/// with Draft/Frozen → Cancelled. Approved/Applied counts are entitlement-gated to
/// Multi-Branch Inventory; Draft/Frozen counts are included in the FREE phase.
/// </summary>
public static class StockCountStatus
{
    public const string Draft = "DRAFT";
    public const string Frozen = "FROZEN";
    public const string Approved = "APPROVED";
    public const string Applied = "APPLIED";
    public const string Cancelled = "CANCELLED";

    /// <summary>A count whose controlled transition was blocked because WAREHOUSE_INVENTORY
    /// is no longer entitled — visible, never silently discarded.</summary>
    public const string LockedNoLicense = "LOCKED_NO_LICENSE";
}

/// <summary>Stable failure vocabulary shared by the warehouse-inventory HTTP proxy and
/// CLI. The proxy maps it to an HTTP status + the documented
/// {success:false, errorCode=inventoryCoreErrorCode(kind), message} envelope
/// so its external error shapes are unchanged.</summary>
public enum InventoryCoreFailureKind
{
    /// <summary>
    /// Underlying integer values follow declaration order, so append new kinds at the end rather
    /// than reordering.
    /// </summary>
    Invalid,
    NotFound,
    Forbidden,
    Conflict,
    VersionConflict
}
