namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// Renders <c>payment_type</c> enum values as operator-friendly Turkish.
/// </summary>
internal static class PaymentTypeNames
{
    /// <summary>
    /// Matching is case-sensitive. Unrecognized codes are shown as the raw code.
    /// </summary>
    public static string DisplayName(string code) => code switch
    {
        "CASH" => "Nakit",
        "CARD" => "Kart",
        "CREDIT" => "Veresiye",
        "GIFT" => "Hediye Çeki",
        "MEAL_CARD" => "Yemek Kartı",
        "IKRAM" => "Ödenmez",
        _ => code,
    };
}
