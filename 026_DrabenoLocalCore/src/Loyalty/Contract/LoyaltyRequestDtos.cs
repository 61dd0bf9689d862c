/*
 * Defines the JSON contracts for the loyalty flow. They cover a quote snapshot of a sale with its
 * lines, a free-form reward preview, linking an app member by token, a point reservation and its
 * cancellation. Every money field is a long count of kuruş, so amounts stay integral. Points
 * arrive as strings, exactly as the platform sends them.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Loyalty.Contract;

/// <summary>Sadakat platformuna gönderilen satış anlık görüntüsü (quote isteği).</summary>
public class QuoteRequestDto
{
    [JsonPropertyName("externalSaleId")]
    public string? ExternalSaleId { get; set; }

    [JsonPropertyName("memberId")]
    public string? MemberId { get; set; }

    [JsonPropertyName("branchId")]
    public string? BranchId { get; set; }

    [JsonPropertyName("terminalId")]
    public string? TerminalId { get; set; }

    [JsonPropertyName("industryType")]
    public string? IndustryType { get; set; }

    [JsonPropertyName("salesChannel")]
    public string? SalesChannel { get; set; }

    [JsonPropertyName("timestamp")]
    public string? Timestamp { get; set; }

    [JsonPropertyName("currency")]
    public string? Currency { get; set; }

    /// <summary>
    /// Integer kuruş: 12.50 TL is 1250. The totals are sent as the caller fills them, and nothing
    /// here checks that gross minus discount equals net.
    /// </summary>
    [JsonPropertyName("grossTotalKurus")]
    public long GrossTotalKurus { get; set; }

    [JsonPropertyName("discountTotalKurus")]
    public long DiscountTotalKurus { get; set; }

    [JsonPropertyName("netTotalKurus")]
    public long NetTotalKurus { get; set; }

    [JsonPropertyName("taxTotalKurus")]
    public long TaxTotalKurus { get; set; }

    /// <summary>
    /// Carried separately from DiscountTotalKurus, and this class derives neither value from the
    /// other.
    /// </summary>
    [JsonPropertyName("loyaltyDiscountKurus")]
    public long LoyaltyDiscountKurus { get; set; }

    /// <summary>
    /// Starts as an empty list, so a snapshot with no lines serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("lines")]
    public List<SaleLineSnapshotDoc> Lines { get; set; } = new();
}

/// <summary>Anlık görüntüdeki tek satış satırı.</summary>
public class SaleLineSnapshotDoc
{
    [JsonPropertyName("externalLineId")]
    public string? ExternalLineId { get; set; }

    [JsonPropertyName("sku")]
    public string? Sku { get; set; }

    [JsonPropertyName("productName")]
    public string? ProductName { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    /// <summary>
    /// Whole-number quantity, with the unit sent separately as a string.
    /// </summary>
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    [JsonPropertyName("unitPriceKurus")]
    public long UnitPriceKurus { get; set; }

    [JsonPropertyName("grossKurus")]
    public long GrossKurus { get; set; }

    [JsonPropertyName("discountKurus")]
    public long DiscountKurus { get; set; }

    [JsonPropertyName("netKurus")]
    public long NetKurus { get; set; }

    /// <summary>
    /// Basis points: 2000 is 20% and 100 is 1%.
    /// </summary>
    [JsonPropertyName("taxRateBp")]
    public int TaxRateBp { get; set; }
}

/// <summary>Quote yanıtındaki ödül önizlemesi; alanlar olduğu gibi taşınır.</summary>
public class RewardPreviewDto
{
    /// <summary>
    /// JsonExtensionData collects every property of the preview into this dictionary, so it passes
    /// through without a fixed schema. Values deserialize as JsonElement.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, object>? AdditionalProperties { get; set; }
}

/// <summary>Uygulama üyesini karekod jetonuyla eşleme isteği.</summary>
public class LinkAppMemberDto
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("externalId")]
    public string? ExternalId { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }
}

/// <summary>Eşlenen üyenin özeti.</summary>
public class LinkAppMemberResponse
{
    /// <summary>
    /// Empty-string defaults mean a property missing from the reply reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("memberId")]
    public string MemberId { get; set; } = "";

    [JsonPropertyName("fullName")]
    public string FullName { get; set; } = "";

    [JsonPropertyName("membershipNumber")]
    public string MembershipNumber { get; set; } = "";

    /// <summary>
    /// Kept as text, like ReservedPoints.
    /// </summary>
    [JsonPropertyName("points")]
    public string Points { get; set; } = "";

    [JsonPropertyName("linked")]
    public bool Linked { get; set; }

    [JsonPropertyName("externalIds")]
    public List<string>? ExternalIds { get; set; }
}

/// <summary>Puan ayırma yanıtı.</summary>
public class ReservationResponse
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("reservedPoints")]
    public string ReservedPoints { get; set; } = "";

    /// <summary>
    /// The discount granted for the reserved points, in kuruş.
    /// </summary>
    [JsonPropertyName("discountKurus")]
    public long DiscountKurus { get; set; }
}

/// <summary>Puan ayırma iptali isteği.</summary>
public class CancelReservationDto
{
    [JsonPropertyName("externalSaleId")]
    public string? ExternalSaleId { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
