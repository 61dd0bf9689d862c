/*
 * Immutable records for payment methods: a short option, a full response with a row version, and
 * create and update request shapes.
 */
namespace Drabeno.LocalCore.PaymentMethods;
public sealed record PaymentMethodOption(string Kod, string Label, string Behavior, long Sira, bool OkcDisi = false);
public sealed record PaymentMethodResponse(string Id, string Kod, string Ad, bool SistemTanimli, string DavranisSinifi, bool Aktif, int Sira, bool PosVisible, bool IadeVisible, bool GiderVisible, bool CariVisible, long RowVersion, bool OkcDisi = false);
public sealed record CreatePaymentMethodRequest(string Kod, string Ad, string DavranisSinifi, bool PosVisible, bool IadeVisible, bool GiderVisible, bool CariVisible, bool OkcDisi = false);
/// <summary>
/// Kod and DavranisSinifi cannot be sent in an update. OkcDisi is nullable here and defaults to
/// null, while the create and response records default it to false.
/// </summary>
public sealed record UpdatePaymentMethodRequest(string Ad, bool PosVisible, bool IadeVisible, bool GiderVisible, bool CariVisible, long RowVersion, bool? OkcDisi = null);
