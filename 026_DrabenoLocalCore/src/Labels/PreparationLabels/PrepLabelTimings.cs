namespace Drabeno.LocalCore.Labels.PreparationLabels;

/// <summary>Hazırlama etiketinin basılma zamanı (pos_terminal_settings.prep_label_timing).</summary>
public static class PrepLabelTimings
{
    public const string OnSend = "ON_SEND";
    public const string AfterPayment = "AFTER_PAYMENT";

    public static bool IsValid(string? value) => value is OnSend or AfterPayment;
}
