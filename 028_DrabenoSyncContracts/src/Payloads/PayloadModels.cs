/*
 * These classes are the payload shapes for JSON sync messages covering couriers, deliveries,
 * settlements, stock, purchasing, recipes, production and restaurant checks. Each class is a
 * sealed, mutable bag of properties that System.Text.Json fills from snake_case keys given by
 * JsonPropertyName. The C# property can be renamed safely, but changing the attribute string
 * changes the wire key. Every property is nullable, so a missing key and an explicit JSON null
 * both leave null. Money, quantities and rates travel as long integers, and timestamps travel as
 * unparsed strings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

/// <summary>
/// Courier master record. is_active and is_deleted are separate nullable flags, so a payload can
/// set either one, both or neither. Nothing here combines them into a single state.
/// </summary>
public sealed class CourierV1
{
    [JsonPropertyName("courier_id")] public string? CourierId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("user_id")] public string? UserId { get; set; }
    [JsonPropertyName("employee_id")] public string? EmployeeId { get; set; }
    [JsonPropertyName("branch_id")] public string? BranchId { get; set; }
    [JsonPropertyName("is_active")] public bool? IsActive { get; set; }
    [JsonPropertyName("is_deleted")] public bool? IsDeleted { get; set; }
    /// <summary>
    /// row_version is taken as sent. No ordering or comparison is done on it in this type, and null
    /// means the key was absent or null.
    /// </summary>
    [JsonPropertyName("row_version")] public long? RowVersion { get; set; }
}

/// <summary>
/// One courier dispatch. It repeats courier_name and courier_user_id next to courier_id, so those
/// values arrive with the payload rather than being looked up here. Amounts are long minor-unit
/// integers. Each lifecycle stage has its own timestamp string, and the nested events list carries
/// the dispatch history.
/// </summary>
public sealed class CourierDispatchV1
{
    [JsonPropertyName("dispatch_id")] public string? DispatchId { get; set; }
    [JsonPropertyName("courier_id")] public string? CourierId { get; set; }
    [JsonPropertyName("courier_name")] public string? CourierName { get; set; }
    [JsonPropertyName("courier_user_id")] public string? CourierUserId { get; set; }
    /// <summary>
    /// source_type and source_id together name the record this dispatch came from. Both are free
    /// strings, and neither is checked or resolved here.
    /// </summary>
    [JsonPropertyName("source_type")] public string? SourceType { get; set; }
    [JsonPropertyName("source_id")] public string? SourceId { get; set; }
    [JsonPropertyName("delivery_owner")] public string? DeliveryOwner { get; set; }
    [JsonPropertyName("collection_owner")] public string? CollectionOwner { get; set; }
    [JsonPropertyName("delivery_status")] public string? DeliveryStatus { get; set; }
    [JsonPropertyName("settlement_status")] public string? SettlementStatus { get; set; }
    /// <summary>
    /// amount_due and the expected cash, card and prepaid amounts are independent fields. No rule
    /// here makes the three expected amounts add up to amount_due. Because they bind to long, a
    /// JSON value with a fractional part such as 12.5 makes deserialization throw instead of
    /// rounding.
    /// </summary>
    [JsonPropertyName("amount_due_minor")] public long? AmountDueMinor { get; set; }
    [JsonPropertyName("expected_cash_minor")] public long? ExpectedCashMinor { get; set; }
    [JsonPropertyName("expected_card_minor")] public long? ExpectedCardMinor { get; set; }
    [JsonPropertyName("expected_prepaid_minor")] public long? ExpectedPrepaidMinor { get; set; }
    [JsonPropertyName("business_date")] public string? BusinessDate { get; set; }
    /// <summary>
    /// Every *_at value stays a raw string, and no date format is enforced at this layer. A
    /// malformed timestamp deserializes without error and only fails later, in whatever code parses
    /// it.
    /// </summary>
    [JsonPropertyName("dispatched_at")] public string? DispatchedAt { get; set; }
    [JsonPropertyName("dispatched_by_user_id")] public string? DispatchedByUserId { get; set; }
    [JsonPropertyName("departed_at")] public string? DepartedAt { get; set; }
    [JsonPropertyName("delivered_at")] public string? DeliveredAt { get; set; }
    [JsonPropertyName("failed_at")] public string? FailedAt { get; set; }
    [JsonPropertyName("returned_at")] public string? ReturnedAt { get; set; }
    [JsonPropertyName("cancelled_at")] public string? CancelledAt { get; set; }
    [JsonPropertyName("promised_at")] public string? PromisedAt { get; set; }
    [JsonPropertyName("failure_reason")] public string? FailureReason { get; set; }
    [JsonPropertyName("financial_tracking")] public bool? FinancialTracking { get; set; }
    [JsonPropertyName("legacy_import")] public bool? LegacyImport { get; set; }
    /// <summary>
    /// This type uses the key "version", while CourierV1 and the modifier types use "row_version".
    /// Matching is by exact key, so a payload sending row_version here leaves Version null.
    /// </summary>
    [JsonPropertyName("version")] public long? Version { get; set; }
    /// <summary>
    /// A missing or null "events" key gives a null list, while [] gives an empty list. Callers must
    /// handle both cases. The list keeps JSON array order.
    /// </summary>
    [JsonPropertyName("events")] public List<CourierDispatchEventV1>? Events { get; set; }
}

/// <summary>
/// A single entry in a dispatch's event history. seq is a separate numeric field, and this type
/// does nothing to sort or deduplicate entries by it.
/// </summary>
public sealed class CourierDispatchEventV1
{
    [JsonPropertyName("seq")] public long? Seq { get; set; }
    [JsonPropertyName("event_type")] public string? EventType { get; set; }
    [JsonPropertyName("courier_id")] public string? CourierId { get; set; }
    /// <summary>
    /// The event carries both courier_id and previous_courier_id. Neither is required, and neither
    /// is checked against the parent dispatch's courier_id.
    /// </summary>
    [JsonPropertyName("previous_courier_id")] public string? PreviousCourierId { get; set; }
    [JsonPropertyName("actor_user_id")] public string? ActorUserId { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("occurred_at")] public string? OccurredAt { get; set; }
}

/// <summary>
/// One courier account entry, tied to a courier and optionally to a dispatch and a settlement. The
/// amount and its direction are separate fields. reference_type and reference_id form a free pair,
/// like the dispatch source fields.
/// </summary>
public sealed class CourierAccountEntryV1
{
    [JsonPropertyName("entry_id")] public string? EntryId { get; set; }
    [JsonPropertyName("courier_id")] public string? CourierId { get; set; }
    [JsonPropertyName("dispatch_id")] public string? DispatchId { get; set; }
    [JsonPropertyName("settlement_id")] public string? SettlementId { get; set; }
    [JsonPropertyName("entry_type")] public string? EntryType { get; set; }
    /// <summary>
    /// direction is an unconstrained string rather than an enum. Any value the sender writes,
    /// including an unexpected one, deserializes without error.
    /// </summary>
    [JsonPropertyName("direction")] public string? Direction { get; set; }
    [JsonPropertyName("amount_minor")] public long? AmountMinor { get; set; }
    [JsonPropertyName("reference_type")] public string? ReferenceType { get; set; }
    [JsonPropertyName("reference_id")] public string? ReferenceId { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("actor_user_id")] public string? ActorUserId { get; set; }
    /// <summary>
    /// reversal_of_entry_id holds the entry_id of another entry. That link is not resolved or
    /// validated here.
    /// </summary>
    [JsonPropertyName("reversal_of_entry_id")] public string? ReversalOfEntryId { get; set; }
    [JsonPropertyName("business_date")] public string? BusinessDate { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
}

/// <summary>
/// A courier cash settlement. expected, received and difference are three independent longs, so
/// difference is not computed here. With expected 10000 and received 9500, DifferenceMinor holds
/// whatever the sender wrote, whether -500, 500 or null.
/// </summary>
public sealed class CourierSettlementV1
{
    [JsonPropertyName("settlement_id")] public string? SettlementId { get; set; }
    [JsonPropertyName("courier_id")] public string? CourierId { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("business_date")] public string? BusinessDate { get; set; }
    [JsonPropertyName("expected_cash_minor")] public long? ExpectedCashMinor { get; set; }
    [JsonPropertyName("received_cash_minor")] public long? ReceivedCashMinor { get; set; }
    [JsonPropertyName("difference_minor")] public long? DifferenceMinor { get; set; }
    [JsonPropertyName("receiving_terminal_id")] public string? ReceivingTerminalId { get; set; }
    [JsonPropertyName("received_by_user_id")] public string? ReceivedByUserId { get; set; }
    [JsonPropertyName("opened_by_user_id")] public string? OpenedByUserId { get; set; }
    [JsonPropertyName("opened_at")] public string? OpenedAt { get; set; }
    [JsonPropertyName("closed_at")] public string? ClosedAt { get; set; }
    [JsonPropertyName("cancelled_at")] public string? CancelledAt { get; set; }
    [JsonPropertyName("version")] public long? Version { get; set; }
    /// <summary>
    /// Each allocation ties part of this settlement to one dispatch_id. The list may be null, empty
    /// or contain repeated dispatch ids, and nothing here rejects these.
    /// </summary>
    [JsonPropertyName("allocations")] public List<CourierSettlementAllocationV1>? Allocations { get; set; }
}

/// <summary>
/// One per-dispatch line of a settlement. It carries the expected and settled cash for that
/// dispatch, and no check requires settled to stay within expected.
/// </summary>
public sealed class CourierSettlementAllocationV1
{
    [JsonPropertyName("dispatch_id")] public string? DispatchId { get; set; }
    [JsonPropertyName("expected_cash_minor")] public long? ExpectedCashMinor { get; set; }
    [JsonPropertyName("settled_cash_minor")] public long? SettledCashMinor { get; set; }
}

/// <summary>
/// Records a switch of payment method on a check or sale, from from_method to to_method, for
/// amount_minor. check_id, check_no and sale_id are all optional, independent references.
/// </summary>
public sealed class DeliveryPaymentCorrectionV1
{
    [JsonPropertyName("correction_id")] public string? CorrectionId { get; set; }
    [JsonPropertyName("check_id")] public string? CheckId { get; set; }
    [JsonPropertyName("check_no")] public string? CheckNo { get; set; }
    [JsonPropertyName("sale_id")] public string? SaleId { get; set; }
    [JsonPropertyName("from_method")] public string? FromMethod { get; set; }
    [JsonPropertyName("to_method")] public string? ToMethod { get; set; }
    [JsonPropertyName("amount_minor")] public long? AmountMinor { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("actor_user_id")] public string? ActorUserId { get; set; }
    [JsonPropertyName("terminal_id")] public string? TerminalId { get; set; }
    [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
}

/// <summary>
/// A stock transfer between a source branch and warehouse and a target branch and warehouse, with
/// an optional transit warehouse. It has its own lines and the ids of stock movements it produced.
/// by and at are bare strings with no further structure.
/// </summary>
public sealed class StockTransferV1
{
    [JsonPropertyName("transfer_id")] public string? TransferId { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("from_branch_id")] public string? FromBranchId { get; set; }
    [JsonPropertyName("from_warehouse_id")] public string? FromWarehouseId { get; set; }
    [JsonPropertyName("to_branch_id")] public string? ToBranchId { get; set; }
    [JsonPropertyName("to_warehouse_id")] public string? ToWarehouseId { get; set; }
    [JsonPropertyName("transit_warehouse_id")] public string? TransitWarehouseId { get; set; }
    [JsonPropertyName("document_no")] public string? DocumentNo { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("lines")] public List<StockTransferLineV1>? Lines { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
    [JsonPropertyName("at")] public string? At { get; set; }
    /// <summary>
    /// movement_ids is a plain list of strings. Duplicates and empty strings are kept as sent.
    /// </summary>
    [JsonPropertyName("movement_ids")] public List<string>? MovementIds { get; set; }
}

/// <summary>
/// One transfer line. quantity and received_quantity are both carried, and nothing here stops
/// received_quantity from exceeding quantity or requires it at all.
/// </summary>
public sealed class StockTransferLineV1
{
    [JsonPropertyName("line_id")] public string? LineId { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("variant_id")] public string? VariantId { get; set; }
    /// <summary>
    /// quantity and unit_cost bind to long, so a JSON number such as 1.5 causes a deserialization
    /// error rather than a truncated value.
    /// </summary>
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("received_quantity")] public long? ReceivedQuantity { get; set; }
    [JsonPropertyName("unit_cost")] public long? UnitCost { get; set; }
}

/// <summary>
/// A stock count document for one warehouse. It has a scope, a status, and separate by/at pairs for
/// the created, frozen, approved and applied steps. Summary fields such as line_count,
/// adjusted_lines and total_variance_cost sit beside the lines list rather than being derived from
/// it.
/// </summary>
public sealed class StockCountV1
{
    [JsonPropertyName("count_id")] public string? CountId { get; set; }
    [JsonPropertyName("warehouse_id")] public string? WarehouseId { get; set; }
    [JsonPropertyName("document_no")] public string? DocumentNo { get; set; }
    [JsonPropertyName("scope_kind")] public string? ScopeKind { get; set; }
    [JsonPropertyName("scope_ref")] public string? ScopeRef { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    /// <summary>
    /// line_count is sent independently of Lines. A payload can report 40 lines while carrying a
    /// null or shorter list, so code should not assume the two agree.
    /// </summary>
    [JsonPropertyName("line_count")] public int? LineCount { get; set; }
    [JsonPropertyName("lines")] public List<StockCountLineV1>? Lines { get; set; }
    [JsonPropertyName("adjusted_lines")] public int? AdjustedLines { get; set; }
    [JsonPropertyName("total_variance_cost")] public long? TotalVarianceCost { get; set; }
    [JsonPropertyName("movement_ids")] public List<string>? MovementIds { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
    [JsonPropertyName("at")] public string? At { get; set; }
    [JsonPropertyName("frozen_by")] public string? FrozenBy { get; set; }
    [JsonPropertyName("frozen_at")] public string? FrozenAt { get; set; }
    [JsonPropertyName("approved_by")] public string? ApprovedBy { get; set; }
    [JsonPropertyName("approved_at")] public string? ApprovedAt { get; set; }
    [JsonPropertyName("applied_by")] public string? AppliedBy { get; set; }
    [JsonPropertyName("applied_at")] public string? AppliedAt { get; set; }
}

/// <summary>
/// One counted item, with its expected quantity, the first and optional second counts, and the
/// variance values.
/// </summary>
public sealed class StockCountLineV1
{
    [JsonPropertyName("line_id")] public string? LineId { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("variant_id")] public string? VariantId { get; set; }
    [JsonPropertyName("expected")] public long? Expected { get; set; }
    [JsonPropertyName("counted")] public long? Counted { get; set; }
    [JsonPropertyName("second_counted")] public long? SecondCounted { get; set; }
    /// <summary>
    /// Variance is taken as sent, not derived. For expected 10 and counted 8, this class holds
    /// whatever the sender put in variance_quantity, whether -2, 2 or null, and the same holds for
    /// variance_cost.
    /// </summary>
    [JsonPropertyName("variance_quantity")] public long? VarianceQuantity { get; set; }
    [JsonPropertyName("variance_cost")] public long? VarianceCost { get; set; }
}

/// <summary>
/// Receipt of a stock lot into a warehouse. It carries optional lot_no and serial_no, an expiry
/// date, the supplier, unit cost, quantity and unit, and the movement_id produced by the receipt.
/// </summary>
public sealed class StockLotReceivedV1
{
    [JsonPropertyName("lot_id")] public string? LotId { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("variant_id")] public string? VariantId { get; set; }
    [JsonPropertyName("lot_no")] public string? LotNo { get; set; }
    [JsonPropertyName("serial_no")] public string? SerialNo { get; set; }
    /// <summary>
    /// expiry_date is an unparsed string, like the other date fields.
    /// </summary>
    [JsonPropertyName("expiry_date")] public string? ExpiryDate { get; set; }
    [JsonPropertyName("supplier_id")] public string? SupplierId { get; set; }
    [JsonPropertyName("warehouse_id")] public string? WarehouseId { get; set; }
    [JsonPropertyName("unit_cost")] public long? UnitCost { get; set; }
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("movement_id")] public string? MovementId { get; set; }
    [JsonPropertyName("received_by")] public string? ReceivedBy { get; set; }
    [JsonPropertyName("received_at")] public string? ReceivedAt { get; set; }
}

// ---- purchasing ----------------------------------------------------------
public sealed class PurchaseOrderV1
{
    /// <summary>
    /// A purchase order against a supplier account for one warehouse, with lines and the ids of
    /// stock movements it produced. receipt_round is a separate counter field whose value is passed
    /// through unchanged.
    /// </summary>
    [JsonPropertyName("order_id")] public string? OrderId { get; set; }
    [JsonPropertyName("supplier_cari_id")] public string? SupplierCariId { get; set; }
    [JsonPropertyName("warehouse_id")] public string? WarehouseId { get; set; }
    [JsonPropertyName("document_no")] public string? DocumentNo { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("receipt_round")] public long? ReceiptRound { get; set; }
    [JsonPropertyName("expected_at")] public string? ExpectedAt { get; set; }
    [JsonPropertyName("lines")] public List<PurchaseOrderLineV1>? Lines { get; set; }
    [JsonPropertyName("movement_ids")] public List<string>? MovementIds { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
    [JsonPropertyName("at")] public string? At { get; set; }
}

public sealed class PurchaseOrderLineV1
{
    [JsonPropertyName("line_id")] public string? LineId { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("variant_id")] public string? VariantId { get; set; }
    /// <summary>
    /// quantity and received_quantity sit side by side on each line, with no relation enforced
    /// between them.
    /// </summary>
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("received_quantity")] public long? ReceivedQuantity { get; set; }
    [JsonPropertyName("unit_cost")] public long? UnitCost { get; set; }
    /// <summary>
    /// vat_rate_bp is a long integer rate carried per line. No tax amount is computed from it here.
    /// </summary>
    [JsonPropertyName("vat_rate_bp")] public long? VatRateBp { get; set; }
}

// ---- stock document ------------------------------------------------------
public sealed class InventoryDocumentV1
{
    /// <summary>
    /// A completed stock document for a warehouse. document_type is a free string. total_quantity
    /// and total_cost are sent values, not sums over lines.
    /// </summary>
    [JsonPropertyName("document_id")] public string? DocumentId { get; set; }
    [JsonPropertyName("document_type")] public string? DocumentType { get; set; }
    [JsonPropertyName("warehouse_id")] public string? WarehouseId { get; set; }
    [JsonPropertyName("terminal_id")] public string? TerminalId { get; set; }
    [JsonPropertyName("user_id")] public string? UserId { get; set; }
    [JsonPropertyName("total_quantity")] public long? TotalQuantity { get; set; }
    [JsonPropertyName("total_cost")] public long? TotalCost { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    /// <summary>
    /// payment_method and supplier_id are optional and unchecked. They may be null on any document
    /// type.
    /// </summary>
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; set; }
    [JsonPropertyName("supplier_id")] public string? SupplierId { get; set; }
    [JsonPropertyName("lines")] public List<InventoryDocumentLineV1>? Lines { get; set; }
    [JsonPropertyName("completed_at")] public string? CompletedAt { get; set; }
}

/// <summary>
/// One document line. name is carried next to product_id, and total_cost is a separate field rather
/// than quantity times unit_cost. For quantity 3 and unit_cost 250, TotalCost holds whatever was
/// sent, not necessarily 750.
/// </summary>
public sealed class InventoryDocumentLineV1
{
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("variant_id")] public string? VariantId { get; set; }
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("unit_cost")] public long? UnitCost { get; set; }
    [JsonPropertyName("total_cost")] public long? TotalCost { get; set; }
}

// ---- cari ----------------------------------------------------------------
public sealed class AlisFaturasiV1
{
    /// <summary>
    /// Its keys are non-English snake_case words. The three amount fields (matrah, kdv, toplam) are
    /// independent longs with no relation checked between them. line_count is sent without any
    /// lines list.
    /// </summary>
    [JsonPropertyName("fatura_id")] public string? FaturaId { get; set; }
    [JsonPropertyName("tedarikci_id")] public string? TedarikciId { get; set; }
    [JsonPropertyName("odeme_yontemi")] public string? OdemeYontemi { get; set; }
    [JsonPropertyName("matrah")] public long? Matrah { get; set; }
    [JsonPropertyName("kdv")] public long? Kdv { get; set; }
    [JsonPropertyName("toplam")] public long? Toplam { get; set; }
    [JsonPropertyName("line_count")] public int? LineCount { get; set; }
}

// ---- recipe / production -------------------------------------------------
public sealed class RecipeVersionV1
{
    /// <summary>
    /// One published recipe version. recipe_id, version_id and the integer version are independent
    /// fields. Items, yield, portion and loss values, plus a cost snapshot, are carried as sent.
    /// </summary>
    [JsonPropertyName("recipe_id")] public string? RecipeId { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("version_id")] public string? VersionId { get; set; }
    [JsonPropertyName("version")] public int? Version { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("effective_from")] public string? EffectiveFrom { get; set; }
    [JsonPropertyName("yield_qty")] public long? YieldQty { get; set; }
    [JsonPropertyName("yield_unit")] public string? YieldUnit { get; set; }
    [JsonPropertyName("portion_count")] public int? PortionCount { get; set; }
    /// <summary>
    /// prep_loss_bp and cook_loss_bp are plain long values. No loss or yield arithmetic happens in
    /// this type.
    /// </summary>
    [JsonPropertyName("prep_loss_bp")] public long? PrepLossBp { get; set; }
    [JsonPropertyName("cook_loss_bp")] public long? CookLossBp { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("items")] public List<RecipeItemV1>? Items { get; set; }
    /// <summary>
    /// cost_snapshot_minor and cost_snapshot are two distinct keys bound to two properties. A
    /// payload may fill either, both or neither, and this class applies no fallback between them,
    /// so the reader must choose.
    /// </summary>
    [JsonPropertyName("cost_snapshot_minor")] public long? CostSnapshotMinor { get; set; }
    [JsonPropertyName("cost_snapshot")] public long? CostSnapshot { get; set; }
    [JsonPropertyName("published_by")] public string? PublishedBy { get; set; }
    [JsonPropertyName("published_at")] public string? PublishedAt { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("command_id")] public string? CommandId { get; set; }
    [JsonPropertyName("scheduled")] public bool? Scheduled { get; set; }
    [JsonPropertyName("at")] public string? At { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
}

/// <summary>
/// One recipe ingredient line, ordered by sort_order, with a waste value and cost snapshots. Both
/// the unit cost and the line cost come in a *_minor key and a plain key, with no fallback between
/// the pair.
/// </summary>
public sealed class RecipeItemV1
{
    [JsonPropertyName("item_id")] public string? ItemId { get; set; }
    [JsonPropertyName("component_product_id")] public string? ComponentProductId { get; set; }
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    /// <summary>
    /// waste_bp is a raw long. Any waste adjustment of the quantity is left to consuming code.
    /// </summary>
    [JsonPropertyName("waste_bp")] public long? WasteBp { get; set; }
    [JsonPropertyName("sort_order")] public int? SortOrder { get; set; }
    [JsonPropertyName("unit_cost_snapshot_minor")] public long? UnitCostSnapshotMinor { get; set; }
    [JsonPropertyName("unit_cost")] public long? UnitCost { get; set; }
    [JsonPropertyName("line_cost_snapshot_minor")] public long? LineCostSnapshotMinor { get; set; }
    [JsonPropertyName("line_cost")] public long? LineCost { get; set; }
}

/// <summary>
/// A modifier group with selection rules. min_select, max_select and is_required are independent,
/// so nothing here rejects a min greater than max or a required group with max_select 0.
/// </summary>
public sealed class ModifierGroupV1
{
    [JsonPropertyName("group_id")] public string? GroupId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("selection_type")] public string? SelectionType { get; set; }
    [JsonPropertyName("min_select")] public int? MinSelect { get; set; }
    [JsonPropertyName("max_select")] public int? MaxSelect { get; set; }
    [JsonPropertyName("is_required")] public bool? IsRequired { get; set; }
    [JsonPropertyName("sort_order")] public int? SortOrder { get; set; }
    [JsonPropertyName("is_active")] public bool? IsActive { get; set; }
    [JsonPropertyName("is_deleted")] public bool? IsDeleted { get; set; }
    [JsonPropertyName("row_version")] public long? RowVersion { get; set; }
}

/// <summary>
/// One option within a modifier group. The price delta arrives under price_delta_minor and/or
/// price_delta, with no fallback applied. The option may also carry recipe effects for stock use.
/// </summary>
public sealed class ModifierOptionV1
{
    [JsonPropertyName("option_id")] public string? OptionId { get; set; }
    [JsonPropertyName("group_id")] public string? GroupId { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("price_delta_minor")] public long? PriceDeltaMinor { get; set; }
    [JsonPropertyName("price_delta")] public long? PriceDelta { get; set; }
    [JsonPropertyName("is_default")] public bool? IsDefault { get; set; }
    [JsonPropertyName("sort_order")] public int? SortOrder { get; set; }
    [JsonPropertyName("is_active")] public bool? IsActive { get; set; }
    [JsonPropertyName("is_deleted")] public bool? IsDeleted { get; set; }
    [JsonPropertyName("row_version")] public long? RowVersion { get; set; }
    [JsonPropertyName("recipe_effects")] public List<RecipeEffectV1>? RecipeEffects { get; set; }
}

/// <summary>
/// A per-product unit conversion. It carries from_qty/to_qty and factor_scaled side by side, and
/// nothing here checks that they agree or defines the scale of factor_scaled.
/// </summary>
public sealed class UnitConversionV1
{
    [JsonPropertyName("conversion_id")] public string? ConversionId { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("from_unit")] public string? FromUnit { get; set; }
    [JsonPropertyName("from_qty")] public long? FromQty { get; set; }
    [JsonPropertyName("to_unit")] public string? ToUnit { get; set; }
    [JsonPropertyName("to_qty")] public long? ToQty { get; set; }
    [JsonPropertyName("factor_scaled")] public long? FactorScaled { get; set; }
    [JsonPropertyName("is_deleted")] public bool? IsDeleted { get; set; }
    [JsonPropertyName("row_version")] public long? RowVersion { get; set; }
}

/// <summary>
/// Names a component product and a quantity with unit. The list on ModifierOptionV1 uses this
/// shape.
/// </summary>
public sealed class RecipeEffectV1
{
    [JsonPropertyName("component_product_id")] public string? ComponentProductId { get; set; }
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
}

/// <summary>
/// A finished production run: output product and quantity, the costs, the consumed components and
/// the output movement. Total and unit cost each appear under a *_minor key and a plain key. Unit
/// cost is not derived from total cost divided by quantity here.
/// </summary>
public sealed class ProductionCompletedV1
{
    [JsonPropertyName("production_id")] public string? ProductionId { get; set; }
    [JsonPropertyName("recipe_id")] public string? RecipeId { get; set; }
    [JsonPropertyName("recipe_version")] public int? RecipeVersion { get; set; }
    [JsonPropertyName("warehouse_id")] public string? WarehouseId { get; set; }
    [JsonPropertyName("output_product_id")] public string? OutputProductId { get; set; }
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("total_cost_minor")] public long? TotalCostMinor { get; set; }
    [JsonPropertyName("total_cost")] public long? TotalCost { get; set; }
    [JsonPropertyName("unit_cost_minor")] public long? UnitCostMinor { get; set; }
    [JsonPropertyName("unit_cost")] public long? UnitCost { get; set; }
    [JsonPropertyName("components")] public List<ProductionComponentV1>? Components { get; set; }
    [JsonPropertyName("output_movement_id")] public string? OutputMovementId { get; set; }
    [JsonPropertyName("produced_by")] public string? ProducedBy { get; set; }
    [JsonPropertyName("produced_at")] public string? ProducedAt { get; set; }
}

/// <summary>
/// One consumed component of a production run. It links to its stock movement and has the same
/// minor/plain cost key pairs as the parent.
/// </summary>
public sealed class ProductionComponentV1
{
    [JsonPropertyName("line_id")] public string? LineId { get; set; }
    [JsonPropertyName("component_product_id")] public string? ComponentProductId { get; set; }
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("unit")] public string? Unit { get; set; }
    [JsonPropertyName("unit_cost_minor")] public long? UnitCostMinor { get; set; }
    [JsonPropertyName("unit_cost")] public long? UnitCost { get; set; }
    [JsonPropertyName("line_cost_minor")] public long? LineCostMinor { get; set; }
    [JsonPropertyName("line_cost")] public long? LineCost { get; set; }
    [JsonPropertyName("movement_id")] public string? MovementId { get; set; }
}

// ---- restaurant restore --------------------------------------------------
public sealed class RestaurantCheckV1
{
    /// <summary>
    /// A restaurant check with its header, people, timestamps, money totals and lines. The reason,
    /// reason_code, by and at fields are optional extras on the same shape. All totals are sent
    /// values, not computed from lines.
    /// </summary>
    [JsonPropertyName("check_id")] public string? CheckId { get; set; }
    [JsonPropertyName("sale_id")] public string? SaleId { get; set; }
    [JsonPropertyName("check_no")] public string? CheckNo { get; set; }
    [JsonPropertyName("business_date")] public string? BusinessDate { get; set; }
    [JsonPropertyName("check_type")] public string? CheckType { get; set; }
    [JsonPropertyName("order_source")] public string? OrderSource { get; set; }
    [JsonPropertyName("table_id")] public string? TableId { get; set; }
    [JsonPropertyName("table_name")] public string? TableName { get; set; }
    [JsonPropertyName("hall_name")] public string? HallName { get; set; }
    [JsonPropertyName("waiter_user_id")] public string? WaiterUserId { get; set; }
    [JsonPropertyName("courier_user_id")] public string? CourierUserId { get; set; }
    [JsonPropertyName("customer_id")] public string? CustomerId { get; set; }
    [JsonPropertyName("shift_id")] public string? ShiftId { get; set; }
    [JsonPropertyName("guest_count")] public int? GuestCount { get; set; }
    [JsonPropertyName("opened_at")] public string? OpenedAt { get; set; }
    [JsonPropertyName("closed_at")] public string? ClosedAt { get; set; }
    [JsonPropertyName("promised_at")] public string? PromisedAt { get; set; }
    [JsonPropertyName("delivered_at")] public string? DeliveredAt { get; set; }
    /// <summary>
    /// All amounts are long minor units. net_minor is not derived from gross, discount, gift and
    /// charge here, so a consumer that recomputes it may get a different figure than the one sent.
    /// </summary>
    [JsonPropertyName("gross_minor")] public long? GrossMinor { get; set; }
    [JsonPropertyName("discount_minor")] public long? DiscountMinor { get; set; }
    [JsonPropertyName("gift_minor")] public long? GiftMinor { get; set; }
    /// <summary>
    /// gift_minor, gift_line_minor and gift_payment_minor are three separate keys. This type does
    /// not state or check how they relate.
    /// </summary>
    [JsonPropertyName("gift_line_minor")] public long? GiftLineMinor { get; set; }
    [JsonPropertyName("gift_payment_minor")] public long? GiftPaymentMinor { get; set; }
    [JsonPropertyName("charge_minor")] public long? ChargeMinor { get; set; }
    [JsonPropertyName("net_minor")] public long? NetMinor { get; set; }
    [JsonPropertyName("vat_minor")] public long? VatMinor { get; set; }
    [JsonPropertyName("tip_minor")] public long? TipMinor { get; set; }
    [JsonPropertyName("lines")] public List<RestaurantCheckLineV1>? Lines { get; set; }
    [JsonPropertyName("closed_by")] public string? ClosedBy { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("reason_code")] public string? ReasonCode { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
    [JsonPropertyName("at")] public string? At { get; set; }
}

public sealed class RestaurantCheckLineV1
{
    /// <summary>
    /// line_no is an int and check_line_id a string. Both are optional, so neither can be relied on
    /// as a unique key without checking.
    /// </summary>
    [JsonPropertyName("line_no")] public int? LineNo { get; set; }
    [JsonPropertyName("check_line_id")] public string? CheckLineId { get; set; }
    [JsonPropertyName("product_id")] public string? ProductId { get; set; }
    [JsonPropertyName("product_name")] public string? ProductName { get; set; }
    [JsonPropertyName("variant_id")] public string? VariantId { get; set; }
    [JsonPropertyName("quantity")] public long? Quantity { get; set; }
    [JsonPropertyName("unit_price_minor")] public long? UnitPriceMinor { get; set; }
    [JsonPropertyName("line_total_minor")] public long? LineTotalMinor { get; set; }
    [JsonPropertyName("kitchen_status")] public string? KitchenStatus { get; set; }
    [JsonPropertyName("course_no")] public int? CourseNo { get; set; }
    /// <summary>
    /// is_voided is a nullable flag with separate voided_reason, voided_at and voided_by fields.
    /// These are not required to be consistent, for example a reason with is_voided false.
    /// </summary>
    [JsonPropertyName("is_voided")] public bool? IsVoided { get; set; }
    [JsonPropertyName("voided_reason")] public string? VoidedReason { get; set; }
    [JsonPropertyName("voided_at")] public string? VoidedAt { get; set; }
    [JsonPropertyName("voided_by")] public string? VoidedBy { get; set; }
    [JsonPropertyName("authorized_by")] public string? AuthorizedBy { get; set; }
    [JsonPropertyName("sent_to_kitchen_at")] public string? SentToKitchenAt { get; set; }
    [JsonPropertyName("prepared_at")] public string? PreparedAt { get; set; }
    /// <summary>
    /// line_source, source_check_id and source_table_id are optional strings that point to another
    /// check or table. Nothing here resolves them.
    /// </summary>
    [JsonPropertyName("line_source")] public string? LineSource { get; set; }
    [JsonPropertyName("source_check_id")] public string? SourceCheckId { get; set; }
    [JsonPropertyName("source_table_id")] public string? SourceTableId { get; set; }
    [JsonPropertyName("gift_minor")] public long? GiftMinor { get; set; }
    [JsonPropertyName("discount_minor")] public long? DiscountMinor { get; set; }
}

/// <summary>
/// A point-in-time list of open checks for a branch, with a change_seq and a check count.
/// open_check_count is independent of the Checks list length.
/// </summary>
public sealed class RestaurantOpenChecksSnapshotV1
{
    [JsonPropertyName("branch_id")] public string? BranchId { get; set; }
    [JsonPropertyName("taken_at")] public string? TakenAt { get; set; }
    [JsonPropertyName("change_seq")] public long? ChangeSeq { get; set; }
    [JsonPropertyName("open_check_count")] public int? OpenCheckCount { get; set; }
    [JsonPropertyName("checks")] public List<RestaurantOpenCheckV1>? Checks { get; set; }
    [JsonPropertyName("snapshot_id")] public string? SnapshotId { get; set; }
    /// <summary>
    /// snapshot_id, part and part_count let one snapshot span several payloads. Nothing here checks
    /// that part lies within part_count or that parts arrive in order.
    /// </summary>
    [JsonPropertyName("part")] public int? Part { get; set; }
    [JsonPropertyName("part_count")] public int? PartCount { get; set; }
    /// <summary>
    /// all_check_ids is a separate list of strings from Checks. It is not derived from, or checked
    /// against, the checks carried in this part.
    /// </summary>
    [JsonPropertyName("all_check_ids")] public List<string>? AllCheckIds { get; set; }
}
