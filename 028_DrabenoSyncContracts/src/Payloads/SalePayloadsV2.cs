/*
 * Sale lifecycle payloads hold completed sales, refunds, cancellations, reinstatements, fiscal
 * results, shifts, business-day closings, stock baselines and stock movements as mutable
 * System.Text.Json classes. Completed sales nest SaleLineV2 and PaymentV2 lists, and refunds nest
 * RefundLineV2 and OdenmezRefundV2. StockComponentV2 is shared by sale lines, refund lines,
 * cancellations and reinstatements. SaleCancelKinds is the only code with behaviour, mapping any
 * cancel kind string onto one of two constants. Amounts are whole long values and timestamps are
 * strings, so no rounding or date parsing happens while reading.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class SaleCompletedV2
{
    /// <summary>
    /// A non-nullable int, so a missing field reads as 0 and an explicit JSON null causes a
    /// deserialization error; every other field in this class is nullable.
    /// </summary>
    public int SourceSchemaVersion { get; set; }
    public string? SaleId { get; set; }
    public string? DocumentNo { get; set; }
    public string? TenantId { get; set; }
    public string? BranchId { get; set; }
    public string? TerminalId { get; set; }
    public string? TerminalCode { get; set; }
    /// <summary>
    /// GrandTotal, SubtotalNet, TotalVat and TotalDiscount are stored as sent. The class does not
    /// recompute them from Lines, so mismatched totals pass through unchanged.
    /// </summary>
    public long? GrandTotal { get; set; }
    public long? SubtotalNet { get; set; }
    public long? TotalVat { get; set; }
    public long? TotalDiscount { get; set; }
    public string? Currency { get; set; }
    public string? CashierId { get; set; }
    public string? CashierName { get; set; }
    public string? CustomerId { get; set; }
    public string? SaleChannel { get; set; }
    public string? ExternalOrderRef { get; set; }
    public string? FiscalStatus { get; set; }
    public List<SaleLineV2>? Lines { get; set; }
    /// <summary>
    /// Payments and PaymentDetails share the PaymentV2 element type but are separate lists. Nothing
    /// here keeps them consistent or requires either one to be present.
    /// </summary>
    public List<PaymentV2>? Payments { get; set; }
    public List<PaymentV2>? PaymentDetails { get; set; }
    public string? ShiftId { get; set; }
    public string? CompletedAt { get; set; }
    public bool? Bootstrap { get; set; }
    public int? QueueNo { get; set; }
    public string? StockMode { get; set; }
    public long? IkramTotal { get; set; }
}

public sealed class StockComponentV2
{
    public string? ProductId { get; set; }
    public string? VariantId { get; set; }
    public long? Quantity { get; set; }
    public string? WarehouseId { get; set; }
}

public sealed class SaleLineV2
{
    public string? ProductId { get; set; }
    public long? Quantity { get; set; }
    public long? UnitPrice { get; set; }
    public long? LineTotal { get; set; }
    public int? LineNo { get; set; }
    public string? SaleLineId { get; set; }
    public string? ProductName { get; set; }
    public string? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public string? VariantId { get; set; }
    public string? VariantName { get; set; }
    public string? Unit { get; set; }
    public long? VatRateBp { get; set; }
    public string? TaxMode { get; set; }
    public long? DiscountAmount { get; set; }
    public long? LineNet { get; set; }
    public long? VatAmount { get; set; }
    public string? SourceBarcode { get; set; }
    public long? UnitCost { get; set; }
    public string? CostSource { get; set; }
    public int? RecipeVersion { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement, so any JSON shape is accepted and readers must inspect its
    /// ValueKind before use; a missing or null field leaves it null.
    /// </summary>
    public JsonElement? Modifiers { get; set; }
    public long? IkramAmount { get; set; }
    /// <summary>
    /// Each component names its own product, variant and warehouse, so one sale line can list
    /// several stock effects; Quantity is a whole long with no unit conversion here.
    /// </summary>
    public List<StockComponentV2>? StockComponents { get; set; }
}

public sealed class PaymentV2
{
    public string? Method { get; set; }
    public long? Amount { get; set; }
    public long? ChangeGiven { get; set; }
    public string? Reference { get; set; }
    public string? CustomerId { get; set; }
    public bool? ExternallyCollected { get; set; }
    public string? OdenmezKisiId { get; set; }
    public string? OdenmezKisiAdi { get; set; }
    public string? PaymentMethodKod { get; set; }
    public bool? OkcDisi { get; set; }
}

public sealed class SaleRefundV2
{
    public int SourceSchemaVersion { get; set; }
    public string? ReturnId { get; set; }
    public string? SaleId { get; set; }
    public string? ShiftId { get; set; }
    public string? DocumentNo { get; set; }
    public long? TotalAmount { get; set; }
    /// <summary>
    /// Cash, Card, Credit and Other are independent nullable amounts, and the class does not check
    /// that they add up to TotalAmount.
    /// </summary>
    public long? Cash { get; set; }
    public long? Card { get; set; }
    public long? Credit { get; set; }
    public long? Other { get; set; }
    public string? PerformedBy { get; set; }
    public string? Source { get; set; }
    public string? Reason { get; set; }
    public List<RefundLineV2>? Lines { get; set; }
    public string? CreatedAt { get; set; }
    public bool? Bootstrap { get; set; }
    public List<OdenmezRefundV2>? Odenmez { get; set; }
}

public sealed class OdenmezRefundV2
{
    public string? OdenmezKisiId { get; set; }
    public string? OdenmezKisiAdi { get; set; }
    public long? Amount { get; set; }
}

public sealed class RefundLineV2
{
    public string? OriginalSaleLineId { get; set; }
    public string? ProductId { get; set; }
    public string? VariantId { get; set; }
    public long? ReturnedQuantity { get; set; }
    public long? UnitPrice { get; set; }
    public long? TotalAmount { get; set; }
    public string? Disposition { get; set; }
    public List<StockComponentV2>? StockComponents { get; set; }
}

public sealed class SaleCancelledV1
{
    public string? SaleId { get; set; }
    public string? CancelledAt { get; set; }
    public string? CancelledBy { get; set; }
    public string? Reason { get; set; }
    public string? DocumentNo { get; set; }
    public long? GrandTotal { get; set; }
    public bool? Bootstrap { get; set; }
    /// <summary>
    /// Free text as received; pass it through SaleCancelKinds.Normalize to reduce it to User or
    /// PaymentFailed.
    /// </summary>
    public string? CancelKind { get; set; }
    public List<StockComponentV2>? StockComponents { get; set; }
}

/// <summary>
/// Two fixed CancelKind values, plus a mapper that reduces any input to one of them.
/// </summary>
public static class SaleCancelKinds
{
    public const string User = "User";
    public const string PaymentFailed = "PaymentFailed";

    /// <summary>
    /// Uses an ordinal, case-sensitive comparison. "PaymentFailed" maps to PaymentFailed, while
    /// null, "paymentfailed", "User" or any unknown text all map to User, so an unrecognised kind
    /// falls back to the user case rather than failing.
    /// </summary>
    public static string Normalize(string? value) =>
        string.Equals(value, PaymentFailed, System.StringComparison.Ordinal)
            ? PaymentFailed
            : User;
}

public sealed class SaleDocumentCancelledV1
{
    public string? SaleId { get; set; }
    public string? DocumentNo { get; set; }
    public string? TerminalId { get; set; }
    public long? GrandTotal { get; set; }
    public int? LineCount { get; set; }
    public string? CashierId { get; set; }
    /// <summary>
    /// Lines here is raw JSON, unlike the typed line lists of the other sale payloads, and
    /// LineCount is stored separately with no check against it.
    /// </summary>
    public JsonElement? Lines { get; set; }
    public string? CancelledAt { get; set; }
}

public sealed class SaleReinstatedV1
{
    public string? SaleId { get; set; }
    public string? ReinstatedAt { get; set; }
    public string? ReinstatedBy { get; set; }
    public List<StockComponentV2>? StockComponents { get; set; }
}

public sealed class SaleFiscalV1
{
    public string? SaleId { get; set; }
    public string? FiscalStatus { get; set; }
    public string? NotRequiredReason { get; set; }
    public string? FiscalTransactionId { get; set; }
    public string? FiscalReceiptNo { get; set; }
    public string? FiscalReference { get; set; }
    public string? DeviceSerial { get; set; }
    public string? DeviceModel { get; set; }
    public string? FinishedAt { get; set; }
    /// <summary>
    /// Success fields and error fields share one class, and nothing here requires FiscalStatus to
    /// match which of them are filled.
    /// </summary>
    public bool? IsRetryable { get; set; }
    public string? ErrorCode { get; set; }
    public string? OccurredAt { get; set; }
}

public sealed class ShiftV1
{
    public string? ShiftId { get; set; }
    public string? TerminalId { get; set; }
    public string? UserId { get; set; }
    public string? Status { get; set; }
    public long? OpeningCash { get; set; }
    /// <summary>
    /// ExpectedCash, CountedCash and Difference are independent values, and Difference is not
    /// recomputed here. For 1000 expected and 950 counted, it holds whatever the sender wrote, not
    /// necessarily 50 or -50.
    /// </summary>
    public long? ExpectedCash { get; set; }
    public long? CountedCash { get; set; }
    public long? Difference { get; set; }
    public string? KasaHesapId { get; set; }
    public string? OpenedAt { get; set; }
    public string? ClosedAt { get; set; }
    public bool? Bootstrap { get; set; }
}

public sealed class BusinessDayClosingV1
{
    public string? ClosingId { get; set; }
    public string? StartedAt { get; set; }
    public string? EndedAt { get; set; }
    public string? CloseKind { get; set; }
    public string? ClosedByTerminalId { get; set; }
}

public sealed class StockBaselineCapturedV1
{
    public string? BaselineId { get; set; }
    /// <summary>
    /// ChunkIndex, ChunkCount and LineCount are plain nullable ints. No range check keeps
    /// ChunkIndex below ChunkCount or ties LineCount to the size of the Lines list.
    /// </summary>
    public int? ChunkIndex { get; set; }
    public int? ChunkCount { get; set; }
    public int? LineCount { get; set; }
    public string? CapturedAt { get; set; }
    public string? Reason { get; set; }
    public string? CommandId { get; set; }
    public string? By { get; set; }
    public List<StockBaselineLineV1>? Lines { get; set; }
}

public sealed class StockBaselineLineV1
{
    public string? WarehouseId { get; set; }
    public string? ProductId { get; set; }
    public string? VariantId { get; set; }
    public long? Quantity { get; set; }
}

public sealed class StockMovementV1
{
    public string? MovementId { get; set; }
    public string? WarehouseId { get; set; }
    public string? ProductId { get; set; }
    public string? VariantId { get; set; }
    public string? ProductName { get; set; }
    public string? MovementType { get; set; }
    /// <summary>
    /// Quantity and both costs are whole longs stored as sent; TotalCost is not derived here from
    /// Quantity times UnitCost.
    /// </summary>
    public long? Quantity { get; set; }
    public string? Unit { get; set; }
    public long? UnitCost { get; set; }
    public long? TotalCost { get; set; }
    public string? DocumentId { get; set; }
    public string? DocumentType { get; set; }
    public string? LotNo { get; set; }
    public string? SourceSaleId { get; set; }
    public string? SourceSaleLineId { get; set; }
    public string? ReversalOfMovementId { get; set; }
    public string? SourceEventId { get; set; }
    public string? SupplierId { get; set; }
    public string? ReasonCode { get; set; }
    public string? Note { get; set; }
    public string? UserId { get; set; }
    public string? TerminalId { get; set; }
    public string? OccurredAt { get; set; }
}
