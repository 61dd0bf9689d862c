using System.Text.Json;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>Bir satır kalemi — ProductId ürünün anahtarı. WeightGiven: kilolu ürün
/// için miktarın ağırlık olarak verildiğini belirtir.</summary>
public sealed record DraftLine(
    string       ProductId,
    string?      Name,
    long         Quantity,
    bool         WeightGiven,
    List<string> Notes);

// Bir sohbetin taslak siparişi; satırlar JSON kolonunda tutulur.
public sealed class WhatsAppDraftRow
{
    public string Id             { get; set; } = string.Empty;
    public string ConversationId { get; set; } = string.Empty;
    public string Status         { get; set; } = "BUILDING";
    public string? Fulfillment   { get; set; }
    public string? DeliveryZoneId { get; set; }
    public string? AddressText   { get; set; }
    public long AddressConfirmed { get; set; }
    public string? PaymentMethod { get; set; }
    public long? PickupMinutes   { get; set; }
    public string? QuoteHash     { get; set; }
    public long? QuoteTotal      { get; set; }
    public string? OnlineOrderId { get; set; }

    /// <summary>Taslak satırları (JSON) — liste olarak dışa açık; kolona yalnız
    /// yazımda serileşir.</summary>
    public string LinesJson      { get; set; } = "[]";
    /// <summary>
    /// Each get deserializes a fresh list, so changes to it are lost unless the list is assigned
    /// back. A blank value or JSON null yields an empty list.
    /// </summary>
    public List<DraftLine> Lines
    {
        get => JsonSerializer.Deserialize<List<DraftLine>>(
                string.IsNullOrWhiteSpace(LinesJson) ? "[]" : LinesJson, Json) ?? [];
        set => LinesJson = JsonSerializer.Serialize(value, Json);
    }

    public string UpdatedAt { get; set; } = string.Empty;

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. Existing LinesJson
    /// depends on these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
