/*
 * Describes one sale request as an immutable record that System.Text.Json turns into a JSON
 * object. Each constructor parameter becomes a property, and its attribute pins the JSON key, so
 * renaming a C# parameter leaves the wire format unchanged. Amounts use decimal, so values such as
 * 12.10 stay exact when written out rather than picking up binary floating-point error.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Required parameters come first and defaulted ones last, as C# demands, so callers may omit the
/// last eight or set them by name. Reordering parameters breaks positional constructor calls and
/// deconstruction but not the JSON. Record equality compares lists with their own Equals, which for
/// List&lt;T&gt; means the same instance.
/// </summary>
public sealed record PavoSaleRequest(
    [property: JsonPropertyName("IntegrationSaleType")] int IntegrationSaleType,
    [property: JsonPropertyName("MainDocumentType")] int MainDocumentType,
    [property: JsonPropertyName("RefererApp")] string RefererApp,
    [property: JsonPropertyName("RefererAppVersion")] string RefererAppVersion,
    [property: JsonPropertyName("OrderNo")] string OrderNo,
    [property: JsonPropertyName("GrossPrice")] decimal GrossPrice,
    [property: JsonPropertyName("TotalPrice")] decimal TotalPrice,
    [property: JsonPropertyName("AddedSaleItems")] IReadOnlyList<PavoSaleItem> AddedSaleItems,
    [property: JsonPropertyName("PaymentInformations")] IReadOnlyList<PavoPaymentInformation> PaymentInformations,
    [property: JsonPropertyName("PriceEffect")] PavoPriceEffect PriceEffect,
    [property: JsonPropertyName("ReceiptInformation")] PavoReceiptInformation ReceiptInformation,
    [property: JsonPropertyName("ExternalPayments")] IReadOnlyList<PavoExternalPayment> ExternalPayments,
    [property: JsonPropertyName("AllowedPaymentMediators")] IReadOnlyList<PavoAllowedMediator> AllowedPaymentMediators,
    [property: JsonPropertyName("CardReadTimeout")] int? CardReadTimeout,
    [property: JsonPropertyName("ShowCreditCardMenu")] bool ShowCreditCardMenu,
    [property: JsonPropertyName("TryAgainOnPaymentFailure")] bool TryAgainOnPaymentFailure,
    [property: JsonPropertyName("ReferOtherMediatorsToRetryPayment")] bool ReferOtherMediatorsToRetryPayment,
    [property: JsonPropertyName("SkipAmountCash")] bool SkipAmountCash,
    [property: JsonPropertyName("AbandonOptions")] PavoAbandonOptions AbandonOptions,
    [property: JsonPropertyName("CurrencyCode")] string CurrencyCode = "TRY",
    [property: JsonPropertyName("ExchangeRate")] decimal ExchangeRate = 1m,
    [property: JsonPropertyName("AllowDismissCardRead")] bool? AllowDismissCardRead = null,
    [property: JsonPropertyName("SelectedSlots")] IReadOnlyList<string>? SelectedSlots = null,
    [property: JsonPropertyName("ContinuePaymentWithCardInserted")] bool? ContinuePaymentWithCardInserted = null,
    [property: JsonPropertyName("IsSilentMode")] bool IsSilentMode = true,
    [property: JsonPropertyName("SendResponseBeforePrint")] bool SendResponseBeforePrint = false,
    [property: JsonPropertyName("CustomerParty")] PavoCustomerParty? CustomerParty = null);
