/*
 * Turns sale channel codes into operator-facing labels. The two-argument overload handles
 * restaurant subtypes and otherwise falls back to the single-code overload.
 */
namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// Renders sale channel codes as operator-friendly strings.
/// </summary>
internal static class SaleChannelNames
{
    /// <summary>
    /// A restaurant with an unlisted subtype, such as "Bar", renders as "Masa / Adisyon — Bar". A
    /// null subtype falls through to the plain code label.
    /// </summary>
    public static string DisplayName(string code, string? subtype) => (code, subtype) switch
    {
        ("restaurant", "Table") => "Masa",
        ("restaurant", "Delivery") => "Paket Servis",
        ("restaurant", "Takeaway") => "Gel-Al",
        ("restaurant", _) when subtype is not null => DisplayName(code) + " — " + subtype,
        _ => DisplayName(code),
    };

    /// <summary>
    /// Online channels keep their suffix: "online:web" becomes "Online — web". Any other unknown
    /// code is returned as-is.
    /// </summary>
    public static string DisplayName(string code) => code switch
    {
        "pos" => "Kasa",
        "restaurant" => "Masa / Adisyon",
        "package" => "Paket Servis",
        "fieldsales" => "Saha Satış",
        "kiosk" => "Kiosk",
        _ when code.StartsWith("online:", StringComparison.Ordinal) => "Online — " + code["online:".Length..],
        _ => code,
    };
}
