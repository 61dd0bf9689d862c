/*
 * Holds one order's PlusPay payment attempts, device identifiers and invoice details in a form
 * that System.Text.Json can write and read back. The JSON uses short property names, and enum
 * states are stored as their names. The derived flags are marked JsonIgnore, so they are
 * recomputed from State and Legs every time. Copy gives each caller an independent record, down to
 * every leg's list of prior transaction ids.
 */
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// Bir siparişin PlusPay tarafındaki ödeme ve fatura kaydı.
/// </summary>
public sealed class PlusPayOrderRecord
{
    /// <summary>
    /// These JsonPropertyName values are the serialized keys. Renaming one means JSON that was
    /// already written will no longer bind to its property.
    /// </summary>
    [JsonPropertyName("code")]
    public string OrderCode { get; set; } = string.Empty;

    [JsonPropertyName("tx")]
    public string DeviceTransactionId { get; set; } = string.Empty;

    [JsonPropertyName("sale")]
    public string SaleId { get; set; } = string.Empty;

    [JsonPropertyName("serial")]
    public string SerialNo { get; set; } = string.Empty;

    [JsonPropertyName("total")]
    public long TotalMinor { get; set; }

    [JsonPropertyName("identity")]
    public string? BillingIdentity { get; set; }

    [JsonPropertyName("legs")]
    public List<PlusPayLeg> Legs { get; set; } = new();

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("invoice")]
    public string? InvoiceNumber { get; set; }

    [JsonPropertyName("ettn")]
    public string? InvoiceEttn { get; set; }

    [JsonPropertyName("invoiceType")]
    public string? InvoiceType { get; set; }

    [JsonPropertyName("invoiceUrl")]
    public string? InvoiceUrl { get; set; }

    /// <summary>
    /// The enum is stored by member name, so JSON that was already written still reads correctly if
    /// the members are reordered but not if they are renamed.
    /// </summary>
    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PlusPayRecordState State { get; set; }

    [JsonPropertyName("created")]
    public DateTimeOffset CreatedUtc { get; set; }

    [JsonPropertyName("resolved")]
    public DateTimeOffset? ResolvedUtc { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    /// <summary>
    /// Only these three states count as unresolved. Every other state reads as false.
    /// </summary>
    [JsonIgnore]
    public bool IsUnresolved => State is PlusPayRecordState.Sending or PlusPayRecordState.OrderCreated or PlusPayRecordState.Collecting;

    /// <summary>
    /// Returns false when no leg has left Pending, and also when Legs is empty.
    /// </summary>
    [JsonIgnore]
    public bool AnyStartSent => Legs.Any(l => l.State != PlusPayLegState.Pending);

    /// <summary>
    /// CreatedUtc is used only when no leg has a StartedUtc. For example, with a record created at
    /// 10:00 and legs started at 10:01 and 10:05, the result is 10:05; if no leg has started, it is
    /// 10:00.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset LastActivityUtc => Legs.Where(l => l.StartedUtc.HasValue).Select(l => l.StartedUtc!.Value).DefaultIfEmpty(CreatedUtc).Max();

    public PlusPayOrderRecord Copy()
    {
        // MemberwiseClone copies fields shallowly. The strings and date values are safe to share,
        // but without the next line the clone would share the same Legs list and leg objects as
        // the original.
        var clone = (PlusPayOrderRecord)MemberwiseClone();
        clone.Legs = Legs.Select(l => l.Copy()).ToList();
        return clone;
    }
}

/// <summary>
/// Bir siparişin tek bir ödeme girişimi.
/// </summary>
public sealed class PlusPayLeg
{
    [JsonPropertyName("type")]
    public string PaymentType { get; set; } = string.Empty;

    [JsonPropertyName("method")]
    public string PaymentMethod { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    public long AmountMinor { get; set; }

    [JsonPropertyName("prior")]
    public List<string> PriorTransactionIds { get; set; } = new();

    [JsonPropertyName("tx")]
    public string? TransactionId { get; set; }

    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PlusPayLegState State { get; set; }

    [JsonPropertyName("started")]
    public DateTimeOffset? StartedUtc { get; set; }

    [JsonPropertyName("rrn")]
    public string? Rrn { get; set; }

    public PlusPayLeg Copy()
    {
        var clone = (PlusPayLeg)MemberwiseClone();
        // A fresh list keeps edits to the clone's prior ids from reaching the original leg.
        clone.PriorTransactionIds = PriorTransactionIds.ToList();
        return clone;
    }
}
