namespace Drabeno.LocalCore.Printing;

/// <summary>Mutfak/hazırlık çıktısının neden tetiklendiği.</summary>
public enum KitchenTriggerReason
{
    PaymentSettled,
}
