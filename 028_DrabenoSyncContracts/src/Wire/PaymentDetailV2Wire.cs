using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Wire
{
    /// <summary>
    /// v2 tender entry with distinct ödemezKişi. Alan set:
    /// <list type="bullet">
    /// <item><description><see cref="Method"/> — canonical method
    /// (string). Örn: "CASH", "CARD", "CUSTOMER".</description></item>
    /// <item><description><see cref="Amount"/> — <b>integer kuruş</b>.</description></item>
    /// <item><description><see cref="ChangeGiven"/> — <b>integer kuruş</b>.</description></item>
    /// <item><description><see cref="Reference"/> — string opsiyonel referans.</description></item>
    /// <item><description><see cref="CustomerId"/> — customer FK (opsiyonel).</description></item>
    /// <item><description><see cref="OdenmezKisiId"/> — ödeyen kişi kartı Id'si (opsiyonel).</description></item>
    /// <item><description><see cref="OdenmezKisiAdi"/> — ödeyen kişi görünen
    /// adı (opsiyonel).</description></item>
    /// <item><description><see cref="ExternallyCollected"/> — satırın dışarıda
    /// tahsil edildiği işareti.</description></item>
    /// <item><description><see cref="PaymentMethodKod"/> — OPSIYONEL ödeme
    /// yöntemi kartı anahtarı. <see cref="Method"/> canonical değerdir.</description></item>
    /// <item><description><see cref="OkcDisi"/> — satırın ÖKC cihazı dışında
    /// tahsil edildiği işareti.</description></item>
    /// </list>
    /// </summary>
    public sealed record PaymentDetailV2Wire(
        [property: JsonPropertyName("method")] string Method,
        [property: JsonPropertyName("amount")] long Amount,
        [property: JsonPropertyName("changeGiven")] long ChangeGiven,
        [property: JsonPropertyName("reference")] string? Reference,
        [property: JsonPropertyName("customerId")] string? CustomerId,
        [property: JsonPropertyName("externallyCollected")] bool ExternallyCollected,
        [property: JsonPropertyName("odenmezKisiId")] string? OdenmezKisiId = null,
        [property: JsonPropertyName("odenmezKisiAdi")] string? OdenmezKisiAdi = null,
        [property: JsonPropertyName("paymentMethodKod")] string? PaymentMethodKod = null,
        [property: JsonPropertyName("okcDisi")] bool OkcDisi = false);
}
