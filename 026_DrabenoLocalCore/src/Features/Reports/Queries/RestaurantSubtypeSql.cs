namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// One definition of a restaurant sale's sub-type: a check's own <c>check_type</c> or, for a
/// partial-check payment, the originating check's type.
/// </summary>
internal static class RestaurantSubtypeSql
{
    /// <summary>The coalesced check-type expression; requires the joins from <see cref="Joins"/>.</summary>
    public const string Expr = "COALESCE(rc.check_type, prc.check_type, '')";

    /// <summary>
    /// LEFT JOINs that resolve both check-type sources onto the sale alias,
    /// gated on the restaurant channel so a non-restaurant sale can never pick up a lookalike row.
    /// </summary>
    public static string Joins(string saleAlias) => $"""
        LEFT JOIN restaurant_checks rc
               ON rc.sale_id = {saleAlias}.id AND rc.tenant_id = {saleAlias}.tenant_id AND {saleAlias}.sale_channel = '{"restaurant"}'
        LEFT JOIN restaurant_check_partial_sales rps
               ON rps.sale_id = {saleAlias}.id AND rps.tenant_id = {saleAlias}.tenant_id AND {saleAlias}.sale_channel = '{"restaurant"}'
        LEFT JOIN restaurant_checks prc ON prc.id = rps.check_id AND prc.tenant_id = {saleAlias}.tenant_id
        """;

    /// <summary>Null for every non-restaurant sale and for an empty sub-type.</summary>
    public static string? Normalize(string channelCode, string subtype)
    {
        // The channel is checked here as well because the caller may pass a sub-type for any sale.
        // The '' fallback from Expr becomes null, so it ranks last in Order.
        if (channelCode != "restaurant" || string.IsNullOrEmpty(subtype))
        {
            return null;
        }

        return subtype;
    }

    /// <summary>Display sort rank: Table, Delivery, Takeaway, any other, then none.</summary>
    public static int Order(string? subtype) => subtype switch
    {
        "Table" => 0,
        "Delivery" => 1,
        "Takeaway" => 2,
        null => 9,
        _ => 3,
    };
}
