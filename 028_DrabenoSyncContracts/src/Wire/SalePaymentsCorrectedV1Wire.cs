using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Wire
{
    /// <summary>
    /// SalePaymentsCorrected v1 Contracts wire mirror.
    /// </summary>
    public sealed record SalePaymentsCorrectedV1Wire(
        [property: JsonPropertyName("saleId")] string SaleId,
        [property: JsonPropertyName("correctionId")] string CorrectionId,
        [property: JsonPropertyName("correctionSeq")] long CorrectionSeq,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("occurredAtUtc")] string OccurredAtUtc,
        [property: JsonPropertyName("payments")] IReadOnlyList<SalePaymentCorrectedLegV1Wire> Payments,
        [property: JsonPropertyName("restaurantCheckId")] string? RestaurantCheckId,
        [property: JsonPropertyName("restaurantCheckPayments")] IReadOnlyList<RestaurantCheckPaymentCorrectedLegV1Wire>? RestaurantCheckPayments)
    {
        /// <summary>
        /// Reason değeri: alternatif tamamlama.
        /// </summary>
        public const string ReasonAlternativeCompletion = "ALTERNATIVE_COMPLETION";

        /// <summary>
        /// Reason değeri: alternatif tamamlamanın geri alınması.
        /// </summary>
        public const string ReasonAlternativeCompletionReverted = "ALTERNATIVE_COMPLETION_REVERTED";
    }

    /// <summary>
    /// SalePaymentsCorrected v1 Sale ödeme girdisi (wire-true).
    /// </summary>
    public sealed record SalePaymentCorrectedLegV1Wire(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("method")] string Method,
        [property: JsonPropertyName("amountMinor")] long AmountMinor,
        [property: JsonPropertyName("changeGivenMinor")] long ChangeGivenMinor,
        [property: JsonPropertyName("externallyCollected")] bool ExternallyCollected,
        [property: JsonPropertyName("paymentMethodKod")] string? PaymentMethodKod,
        [property: JsonPropertyName("fiscalTenderOverride")] string? FiscalTenderOverride,
        [property: JsonPropertyName("reference")] string? Reference,
        [property: JsonPropertyName("customerId")] string? CustomerId,
        [property: JsonPropertyName("odenmezKisiId")] string? OdenmezKisiId,
        [property: JsonPropertyName("odenmezKisiAdi")] string? OdenmezKisiAdi,
        [property: JsonPropertyName("okcDisi")] bool OkcDisi = false);
}
