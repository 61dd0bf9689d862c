using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Wire;

/// <summary>Exact POS <c>SaleCompletedV2Payload</c> JSON shape.</summary>
public sealed record SaleCompletedV2Wire(
    [property: JsonPropertyName("saleId")] string SaleId,
    [property: JsonPropertyName("documentNo")] string DocumentNo,
    [property: JsonPropertyName("TenantId")] string TenantId,
    [property: JsonPropertyName("BranchId")] string BranchId,
    [property: JsonPropertyName("TerminalId")] string TerminalId,
    [property: JsonPropertyName("grandTotal")] long GrandTotal,
    [property: JsonPropertyName("subtotalNet")] long SubtotalNet,
    [property: JsonPropertyName("totalVat")] long TotalVat,
    [property: JsonPropertyName("totalDiscount")] long TotalDiscount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("cashierId")] string CashierId,
    [property: JsonPropertyName("cashierName")] string CashierName,
    [property: JsonPropertyName("CustomerId")] string? CustomerId,
    [property: JsonPropertyName("saleChannel")] string SaleChannel,
    [property: JsonPropertyName("externalOrderRef")] string? ExternalOrderRef,
    [property: JsonPropertyName("fiscalStatus")] string FiscalStatus,
    [property: JsonPropertyName("terminalCode")] string TerminalCode,
    [property: JsonPropertyName("lines")] IReadOnlyList<SaleLineV2Wire> Lines,
    [property: JsonPropertyName("payments")] IReadOnlyList<PaymentSummaryV2Wire> Payments,
    [property: JsonPropertyName("paymentDetails")] IReadOnlyList<PaymentDetailV2Wire> PaymentDetails,
    [property: JsonPropertyName("shiftId")] string ShiftId,
    [property: JsonPropertyName("completedAt")] DateTimeOffset CompletedAt,
    [property: JsonPropertyName("queueNo")] int? QueueNo = null,
    [property: JsonPropertyName("bootstrap")] bool? Bootstrap = null,
    [property: JsonPropertyName("stockMode")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? StockMode = null,
    [property: JsonPropertyName("ikramTotal")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? IkramTotal = null);

/// <summary>Exact POS <c>StockComponentV2</c> JSON shape — no ProductName.</summary>
public sealed record StockComponentV2Wire(
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("variantId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? VariantId,
    [property: JsonPropertyName("quantity")] long Quantity,
    [property: JsonPropertyName("warehouseId")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? WarehouseId = null);
