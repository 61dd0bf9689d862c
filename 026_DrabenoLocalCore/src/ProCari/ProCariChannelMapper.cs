/*
 * Translates sale-channel strings, restaurant check attributes and online provider names into
 * fixed channel codes, and checks codes against ProCariChannels.All. FromSaleChannel and FromCheck
 * both hand provider names to FromOnlineProvider. Normalize lets callers replace any code not in
 * that set with a fallback.
 */
namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// Maps <c>SaleSource</c>, restaurant check and <c>Sale.Channel</c> values
/// onto the fixed <see cref="ProCariChannels"/> vocabulary. Unknown sale
/// channels fall back to <c>POS</c>.
/// </summary>
public static class ProCariChannelMapper
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Restaurant" falls through to POS. For
    /// "online:Getir Yemek" the prefix is cut and "Getir Yemek" goes to FromOnlineProvider, giving
    /// ONLINE_GETIR; a bare "online:" yields ONLINE_OTHER.
    /// </summary>
    public static string FromSaleChannel(string? saleChannel) => saleChannel switch
    {
        null or "" => "POS",
        "restaurant" => "RESTAURANT_TABLE",
        "package" => "DELIVERY",
        "fieldsales" => "FIELD_SALES",
        "kiosk" => "KIOSK",
        _ when saleChannel.StartsWith("online:", StringComparison.Ordinal)
            => FromOnlineProvider(saleChannel["online:".Length..]),
        _ => "POS"
    };

    /// <summary>
    /// Priority runs from a non-blank onlineProvider, to orderSource, to checkType. A null or
    /// unrecognized checkType yields RESTAURANT_TABLE.
    /// </summary>
    public static string FromCheck(string? checkType, string? orderSource, string? onlineProvider = null)
    {
        if (!string.IsNullOrWhiteSpace(onlineProvider))
        {
            return FromOnlineProvider(onlineProvider);
        }

        if (orderSource is "QR")
        {
            return "QR";
        }

        if (orderSource is "ThirdParty" or "Online")
        {
            return "ONLINE_OTHER";
        }

        return checkType switch
        {
            "Takeaway" => "TAKEAWAY",
            "Delivery" => "DELIVERY",
            _ => "RESTAURANT_TABLE"
        };
    }

    /// <summary>
    /// Substring tests run in this order, so a name containing both "trendyol" and "getir" maps to
    /// ONLINE_TRENDYOL. Matching ignores case and surrounding spaces.
    /// </summary>
    public static string FromOnlineProvider(string provider)
    {
        var p = provider.Trim().ToLowerInvariant();
        if (p.Contains("yemeksepeti", StringComparison.Ordinal))
        {
            return "ONLINE_YEMEKSEPETI";
        }

        if (p.Contains("trendyol", StringComparison.Ordinal))
        {
            return "ONLINE_TRENDYOL";
        }

        if (p.Contains("getir", StringComparison.Ordinal))
        {
            return "ONLINE_GETIR";
        }

        if (p.Contains("migros", StringComparison.Ordinal))
        {
            return "ONLINE_MIGROS";
        }

        return "ONLINE_OTHER";
    }

    public static string Normalize(string? channel, string fallback) =>
        channel is not null && ProCariChannels.All.Contains(channel) ? channel : fallback;
}
