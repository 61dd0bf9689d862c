using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// Models the Ödeal D2D issuing-API request body for a basket.
/// </summary>
public sealed class OdealBasketRequest
{
    /// <summary>Optional; left out of the body when null.</summary>
    [JsonPropertyName("receiptInfo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public OdealReceiptInfo? ReceiptInfo { get; set; }

    /// <summary>
    /// The same value comes from ReferenceFor, and the evaluator matches report rows against it
    /// ordinally.
    /// </summary>
    [JsonPropertyName("referenceCode")]
    public string ReferenceCode { get; set; } = string.Empty;

    [JsonPropertyName("externalDeviceKey")]
    public string ExternalDeviceKey { get; set; } = string.Empty;

    [JsonPropertyName("basketType")]
    public string BasketType { get; set; } = "SIMPLE";

    [JsonPropertyName("customer")]
    public OdealCustomer Customer { get; set; } = new();

    [JsonPropertyName("price")]
    public OdealPrice Price { get; set; } = new();

    [JsonPropertyName("items")]
    public List<OdealItem> Items { get; set; } = new();

    [JsonPropertyName("paymentOptions")]
    public List<OdealPaymentOption> PaymentOptions { get; set; } = new();

    /// <summary>Internal-only: not serialised; the payments' total in minor units.</summary>
    [JsonIgnore]
    public long PaymentAmount { get; set; }
}

/// <summary>
/// Both fields are dropped when null, so the receipt carries only the info that is set.
/// </summary>
public sealed class OdealReceiptInfo
{
    [JsonPropertyName("SiparisNo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SiparisNo { get; set; }

    [JsonPropertyName("Garson")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Garson { get; set; }
}

public sealed class OdealCustomer
{
    /// <summary>
    /// This is the placeholder consumer identity used when no real customer is given. The property
    /// defaults below repeat these literals, so keep them in step.
    /// </summary>
    public const string ConsumerName = "NİHAİ";
    public const string ConsumerSurname = "TÜKETİCİ";
    public const string ConsumerIdentityNumber = "11111111111";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "INDIVIDUAL";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "NİHAİ";

    [JsonPropertyName("surname")]
    public string Surname { get; set; } = "TÜKETİCİ";

    [JsonPropertyName("identityNumber")]
    public string IdentityNumber { get; set; } = "11111111111";

    [JsonPropertyName("city")]
    public string City { get; set; } = string.Empty;

    [JsonPropertyName("town")]
    public string Town { get; set; } = string.Empty;
}

/// <summary>Basket-level gross total (VAT included), in lira.</summary>
public sealed class OdealPrice
{
    /// <summary>
    /// This is in lira, not minor units. It is expected to equal the sum of the items' net amounts.
    /// </summary>
    [JsonPropertyName("grossPrice")]
    public decimal GrossPrice { get; set; }
}

/// <summary>
/// One sale line for Ödeal. <c>product.price.grossPrice</c> is the <b>UNIT</b> gross.
/// <see cref="LineTotalMinor"/> and <see cref="VatBasisPoints"/> are internal and feed VAT aggregation.
/// </summary>
public sealed class OdealItem
{
    /// <summary>
    /// This is always at least 1. Fractional or non-divisible lines are sent as 1 unit with the
    /// quantity written in the name.
    /// </summary>
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }

    [JsonPropertyName("product")]
    public OdealProduct Product { get; set; } = new();

    /// <summary>Internal-only: not serialised; feeds the VAT bucket gross.</summary>
    [JsonIgnore]
    public long LineTotalMinor { get; set; }

    /// <summary>Internal-only: not serialised; feeds VAT bucket grouping.</summary>
    [JsonIgnore]
    public int VatBasisPoints { get; set; }
}

public sealed class OdealProduct
{
    [JsonPropertyName("unitCode")]
    public string UnitCode { get; set; } = "C62";

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Line reference: "L1", "L2"…</summary>
    [JsonPropertyName("referenceCode")]
    public string ReferenceCode { get; set; } = string.Empty;

    [JsonPropertyName("price")]
    public OdealProductPrice Price { get; set; } = new();
}

public sealed class OdealProductPrice
{
    /// <summary>Unit gross price, in lira.</summary>
    [JsonPropertyName("grossPrice")]
    public decimal GrossPrice { get; set; }

    /// <summary>VAT percentage as a whole number.</summary>
    [JsonPropertyName("vatRatio")]
    public int VatRatio { get; set; }

    /// <summary>
    /// Always sent as 0 by the mapper.
    /// </summary>
    [JsonPropertyName("sctRatio")]
    public int SctRatio { get; set; }
}

/// <summary>One payment entry of a basket: amount and payment type.</summary>
public sealed class OdealPaymentOption
{
    /// <summary>
    /// This is in lira, as a decimal, not in minor units.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal Amount { get; set; }

    /// <summary>CASH / CREDITCARD / GIFT / OPEN_ACCOUNT / FOOD_CARD.</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;
}

/// <summary>Ödeal payment type values.</summary>
public static class OdealPaymentType
{
    public const string Cash = "CASH";
    public const string CreditCard = "CREDITCARD";
    public const string Gift = "GIFT";
    public const string OpenAccount = "OPEN_ACCOUNT";
    public const string FoodCard = "FOOD_CARD";

    /// <summary>
    /// Whether the tender is COLLECTED BY THE ÖDEAL DEVICE: card and food card.
    /// </summary>
    public static bool CollectedByDevice(string type) => type is CreditCard or FoodCard;
}
