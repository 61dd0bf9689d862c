using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// Dosyaya yazılan tek bir sepet kaydı.
/// </summary>
public sealed class OdealBasketRecord
{
    /// <summary>Sepet referans kodu.</summary>
    [JsonPropertyName("ref")]
    public string ReferenceCode { get; set; } = string.Empty;

    /// <summary>Sepet toplamı, kuruş cinsinden tamsayı.</summary>
    [JsonPropertyName("total")]
    public long TotalMinor { get; set; }

    /// <summary>Sepetin durumu.</summary>
    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public OdealBasketState State { get; set; }

    /// <summary>Cihaz işlem kodu.</summary>
    [JsonPropertyName("tx")]
    public string DeviceTransactionId { get; set; } = string.Empty;

    /// <summary>Satış kimliği.</summary>
    [JsonPropertyName("sale")]
    public string SaleId { get; set; } = string.Empty;

    /// <summary>Harici cihaz anahtarı.</summary>
    [JsonPropertyName("device")]
    public string ExternalDeviceKey { get; set; } = string.Empty;

    /// <summary>
    /// ODEAL'ın bu sepet için döndürdüğü kimlik (<c>basket</c> → <c>result.id</c>).
    /// </summary>
    [JsonPropertyName("basketId")]
    public long? BasketId { get; set; }

    /// <summary>Ödeme kimliği.</summary>
    [JsonPropertyName("paymentId")]
    public string? PaymentId { get; set; }

    /// <summary>Ödeme türleri.</summary>
    [JsonPropertyName("payments")]
    public List<string> PaymentTypes { get; set; } = [];

    /// <summary>Fatura numarası.</summary>
    [JsonPropertyName("invoice")]
    public string? InvoiceNumber { get; set; }

    /// <summary>Durumu açıklayan ek bilgi.</summary>
    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    /// <summary>Sepetin henüz sonuçlanmadığını gösterir.</summary>
    [JsonIgnore]
    public bool IsUnresolved => State is OdealBasketState.Posting
        or OdealBasketState.Posted
        or OdealBasketState.PostUncertain;

    /// <summary>Sepetin gönderildiği an.</summary>
    [JsonPropertyName("posted")]
    public DateTimeOffset? PostedUtc { get; set; }

    /// <summary>Kaydın oluşturulduğu an.</summary>
    [JsonPropertyName("created")]
    public DateTimeOffset CreatedUtc { get; set; }

    /// <summary>Sepetin sonuçlandığı an.</summary>
    [JsonPropertyName("resolved")]
    public DateTimeOffset? ResolvedUtc { get; set; }

    /// <summary>Ödeme türleri arasında cihazca tahsil edilen bir tür olup olmadığını gösterir.</summary>
    [JsonIgnore]
    public bool HasDeviceCollectedLeg =>
        PaymentTypes.Any(OdealPaymentType.CollectedByDevice);

    /// <summary>Kaydın yüzeysel bir kopyasını döndürür.</summary>
    public OdealBasketRecord Copy() => (OdealBasketRecord)MemberwiseClone();
}
