namespace Drabeno.Sync.Contracts.Wire;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

// -------------------------------------------- SaleRefundCompleted wire (v2)

/// <summary>
/// <c>market.refund.completed.v2</c> payload — refund-method breakdown + optional attribution
/// fields (<c>bootstrap</c>/<c>odenmez</c>).
/// </summary>
public sealed record SaleRefundCompletedV2Wire(
    [property: JsonPropertyName("returnId")] string ReturnId,
    [property: JsonPropertyName("saleId")] string SaleId,
    [property: JsonPropertyName("shiftId")] string? ShiftId,
    [property: JsonPropertyName("totalAmount")] long TotalAmount,
    [property: JsonPropertyName("cash")] long Cash,
    [property: JsonPropertyName("card")] long Card,
    [property: JsonPropertyName("credit")] long Credit,
    [property: JsonPropertyName("other")] long Other,
    [property: JsonPropertyName("performedBy")] string PerformedBy,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("lines")] IReadOnlyList<RefundLineV2Wire> Lines,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("bootstrap")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Bootstrap = null,
    [property: JsonPropertyName("odenmez")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<OdenmezRefundV2Wire>? Odenmez = null);

/// <summary>One <c>market.refund.completed.v2</c> Ödenmez leg (optional trailing field).</summary>
public sealed record OdenmezRefundV2Wire(
    [property: JsonPropertyName("odenmezKisiId")] string OdenmezKisiId,
    [property: JsonPropertyName("odenmezKisiAdi")] string OdenmezKisiAdi,
    [property: JsonPropertyName("amount")] long Amount);
