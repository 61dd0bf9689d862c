using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// <c>POST v1/orders</c> gövdesi: sipariş kodu bu sürücünün verdiği koddur (<see cref="PlusPayOrderMapper.CodeFor"/>),
/// tutarlar TL cinsindendir.
/// </summary>
public sealed class PlusPayOrderRequest
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("serial_no")]
    public string SerialNo { get; set; } = string.Empty;

    [JsonPropertyName("total_amount")]
    public decimal TotalAmount { get; set; }

    [JsonPropertyName("products")]
    public List<PlusPayProduct> Products { get; set; } = new();
}

/// <summary>Siparişin bir satırı; tutar indirim sonrası satır toplamıdır.</summary>
public sealed class PlusPayProduct
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    /// <summary>KDV yüzdesi, tam sayı.</summary>
    [JsonPropertyName("vat_rate")]
    public int VatRate { get; set; }

    /// <summary>%0 KDV'li satırın muafiyet kodu; diğer satırlarda gönderilmez.</summary>
    [JsonPropertyName("vat_exemption_code")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VatExemptionCode { get; set; }

    [JsonPropertyName("total_amount")]
    public decimal TotalAmount { get; set; }

    /// <summary>Yalnız sürücü içi: satır toplamı, kuruş.</summary>
    [JsonIgnore]
    public long LineTotalMinor { get; set; }

    /// <summary>Yalnız sürücü içi: KDV oranı, baz puan.</summary>
    [JsonIgnore]
    public int VatBasisPoints { get; set; }
}

/// <summary><c>POST v1/payment/{code}/start</c> gövdesi: cihazda bir ödeme parçasını başlatır.</summary>
public sealed class PlusPayStartRequest
{
    [JsonPropertyName("serial_no")]
    public string SerialNo { get; set; } = string.Empty;

    [JsonPropertyName("total_amount")]
    public decimal TotalAmount { get; set; }

    [JsonPropertyName("payment_type")]
    public string PaymentType { get; set; } = string.Empty;

    [JsonPropertyName("payment_method")]
    public string PaymentMethod { get; set; } = string.Empty;

    [JsonPropertyName("is_partial")]
    public bool IsPartial { get; set; }

    [JsonPropertyName("partial_type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PartialType { get; set; }

    [JsonPropertyName("billing_information")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlusPayCustomer? BillingInformation { get; set; }
}

/// <summary>Faturalanacak müşteri: TCKN ya da VKN.</summary>
public sealed class PlusPayCustomer
{
    [JsonPropertyName("identity")]
    public string Identity { get; set; } = string.Empty;
}

/// <summary><c>POST v1/payment/{code}/cancel</c> gövdesi: bir tahsilatı iptal eder.</summary>
public sealed class PlusPayCancelRequest
{
    [JsonPropertyName("transaction_id")]
    public string TransactionId { get; set; } = string.Empty;

    [JsonPropertyName("serial_no")]
    public string SerialNo { get; set; } = string.Empty;

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
