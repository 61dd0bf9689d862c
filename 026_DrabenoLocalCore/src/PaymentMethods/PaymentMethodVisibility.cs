namespace Drabeno.LocalCore.PaymentMethods;

/// <summary>
/// Bir ödeme yönteminin davranışı, etiketi, etkinliği ve hangi ekranlarda gösterildiği.
/// </summary>
public sealed record PaymentMethodVisibility(
    string Behavior,
    string Label,
    bool Active,
    bool PosVisible,
    bool IadeVisible,
    bool GiderVisible,
    bool CariVisible);
