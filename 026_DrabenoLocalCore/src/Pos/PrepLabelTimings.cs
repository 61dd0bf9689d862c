namespace Drabeno.LocalCore.Pos;

/// <summary>Hazırlama etiketinin basılma anı.</summary>
public static class PrepLabelTimings
{
    public const string OnSend = "ON_SEND";
    public const string AfterPayment = "AFTER_PAYMENT";

    public static bool IsValid(string value) => value == OnSend || value == AfterPayment;
}
