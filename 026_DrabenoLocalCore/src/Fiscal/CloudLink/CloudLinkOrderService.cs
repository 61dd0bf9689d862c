/*
 * Lists the open restaurant checks and open package orders in the local database for a fiscal
 * device profile, and returns a single order's lines shaped as a receipt. The profile's channel
 * decides which sources may be read. Each order id sent out carries a prefix naming its source,
 * and an incoming id is decoded and checked against the channel before any query runs. Every
 * header query filters by the profile's tenant, and also by branch when the branch id is non-null.
 * Amounts stored in minor units leave as two-decimal strings.
 */
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal.CloudLink;

/// <summary>
/// Reads local open restaurant checks / package orders for the cloud-link transaction channels.
/// </summary>
public sealed class CloudLinkOrderService
{
    /// <summary>
    /// These prefixes mark the source inside public order ids, and TryDecode strips them again, so
    /// "R:42" decodes to source Restaurant with raw id "42".
    /// </summary>
    public const string RestaurantPrefix = "R:";
    public const string PackagePrefix = "P:";

    private readonly IDbConnectionFactory _factory;

    public CloudLinkOrderService(IDbConnectionFactory factory) => _factory = factory;

    // ── order listing ─────────────────────────────────────────────────────────

    /// <summary>Sources a channel's order pickers may use.</summary>
    private static IReadOnlyList<CloudLinkOrderSource> SourcesFor(string? channel) => channel switch
    {
        "restaurant" => new[] { CloudLinkOrderSource.Restaurant },
        "package" => new[] { CloudLinkOrderSource.Package },
        "retail" => new[] { CloudLinkOrderSource.Package },
        _ => Array.Empty<CloudLinkOrderSource>()
    };

    /// <summary>Resolves a prefixed order id and validates it belongs to <paramref name="channel"/>.</summary>
    public static bool TryResolveForChannel(string channel, string orderId,
        out CloudLinkOrderSource source, out string rawId)
    {
        // Both conditions must hold. The id must decode, and its source must be allowed for the
        // channel. "retail" accepts only package ids and an unknown channel accepts none, so "R:7"
        // fails on channel "package".
        if (TryDecode(orderId, out source, out rawId)
            && SourcesFor(channel).Contains(source))
            return true;
        // The out values are reset here because TryDecode may already have filled them before the
        // channel check rejected the source.
        source = CloudLinkOrderSource.Restaurant;
        rawId = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns an anonymous object whose "orders" list holds, per open order, a prefixed id, a
    /// display name and a total string. An unknown channel yields an empty list rather than an
    /// error.
    /// </summary>
    public async Task<object> ListOpenOrdersAsync(FiscalDeviceProfileRow profile, CancellationToken ct)
    {
        // Each call opens and disposes its own connection, so no connection state is shared
        // between calls.
        using var conn = _factory.Create();
        conn.Open();
        var orders = new List<object>();

        // Orders are appended source by source in the order SourcesFor gives, and each source is
        // sorted by its own open or creation time.
        foreach (var source in SourcesFor(profile.Channel))
        {
            if (source == CloudLinkOrderSource.Restaurant)
            {
                // A null BranchId makes the branch condition true, so the check lists every open
                // check of the tenant across branches.
                var rows = await conn.QueryAsync<RestaurantHeaderRow>(new CommandDefinition(
                    """
                    SELECT c.id AS id, c.check_no AS check_no, c.grand_total AS grand_total,
                           t.name AS table_name, c.customer_name_snapshot AS customer_name_snapshot
                      FROM restaurant_checks c
                      LEFT JOIN restaurant_tables t ON t.id = c.table_id
                     WHERE c.tenant_id=@TenantId AND (@BranchId IS NULL OR c.branch_id=@BranchId)
                       AND c.lifecycle_status='Open'
                     ORDER BY c.opened_at
                    """,
                    new { profile.TenantId, profile.BranchId }, cancellationToken: ct));
                foreach (var r in rows)
                    orders.Add(new { orderId = RestaurantPrefix + r.id, orderName = RestaurantName(r), grandTotal = Tl(r.grand_total) });
            }
            else
            {
                var rows = await conn.QueryAsync<PackageHeaderRow>(new CommandDefinition(
                    """
                    SELECT id AS id, note AS note, grand_total AS grand_total
                      FROM retail_package_orders
                     WHERE tenant_id=@TenantId AND (@BranchId IS NULL OR branch_id=@BranchId)
                       AND status='Open'
                     ORDER BY created_at
                    """,
                    new { profile.TenantId, profile.BranchId }, cancellationToken: ct));
                foreach (var r in rows)
                    orders.Add(new { orderId = PackagePrefix + r.id, orderName = PackageName(r), grandTotal = Tl(r.grand_total) });
            }
        }

        return new { orders };
    }

    /// <summary>
    /// Returns null for an id that does not decode, a source the channel does not allow, or a
    /// header that is missing, not open, or outside the profile's tenant or branch.
    /// </summary>
    public async Task<object?> GetOrderDetailAsync(FiscalDeviceProfileRow profile,
        string orderId, CancellationToken ct)
    {
        var allowed = SourcesFor(profile.Channel);
        if (!TryDecode(orderId, out var source, out var rawId))
            return null;
        if (!allowed.Contains(source))
            return null;

        using var conn = _factory.Create();
        conn.Open();
        if (source == CloudLinkOrderSource.Restaurant)
        {
            var header = await conn.QuerySingleOrDefaultAsync<RestaurantHeaderRow>(new CommandDefinition(
                """
                SELECT c.id AS id, c.check_no AS check_no, c.grand_total AS grand_total,
                       t.name AS table_name, c.customer_name_snapshot AS customer_name_snapshot
                  FROM restaurant_checks c
                  LEFT JOIN restaurant_tables t ON t.id = c.table_id
                 WHERE c.id=@Id AND c.tenant_id=@TenantId AND (@BranchId IS NULL OR c.branch_id=@BranchId)
                   AND c.lifecycle_status='Open'
                """,
                new { Id = rawId, profile.TenantId, profile.BranchId }, cancellationToken: ct));
            if (header is null) return null;
            // This lines query is keyed only by check id. Tenant and branch scoping come from the
            // header lookup above, which must match first. Voided lines are left out.
            var lines = await conn.QueryAsync<LineRow>(new CommandDefinition(
                """
                SELECT product_name AS product_name, quantity AS quantity, unit_price AS unit_price,
                       vat_rate_bp AS vat_rate_bp, line_total AS line_total
                  FROM restaurant_check_lines
                 WHERE check_id=@Id AND is_voided=0
                 ORDER BY line_no
                """,
                new { Id = rawId }, cancellationToken: ct));
            // The id is rebuilt from the header's own id with the prefix, in the same form the
            // listing hands out.
            return BuildDetail(RestaurantPrefix + header.id, RestaurantName(header), header.grand_total, lines);
        }
        else
        {
            var header = await conn.QuerySingleOrDefaultAsync<PackageHeaderRow>(new CommandDefinition(
                """
                SELECT id AS id, note AS note, grand_total AS grand_total
                  FROM retail_package_orders
                 WHERE id=@Id AND tenant_id=@TenantId AND (@BranchId IS NULL OR branch_id=@BranchId)
                   AND status='Open'
                """,
                new { Id = rawId, profile.TenantId, profile.BranchId }, cancellationToken: ct));
            if (header is null) return null;
            // Unlike the restaurant lines, this query has no voided-line filter, so every stored
            // line of the package order is returned.
            var lines = await conn.QueryAsync<LineRow>(new CommandDefinition(
                """
                SELECT product_name AS product_name, quantity AS quantity, unit_price AS unit_price,
                       vat_rate_bp AS vat_rate_bp, line_total AS line_total
                  FROM retail_package_order_lines
                 WHERE package_order_id=@Id
                 ORDER BY line_no
                """,
                new { Id = rawId }, cancellationToken: ct));
            return BuildDetail(PackagePrefix + header.id, PackageName(header), header.grand_total, lines);
        }
    }

    /// <summary>
    /// The payment amount comes from the header's grand total and is not summed from the lines.
    /// Each line's quantity and unit price are read but only its total and VAT rate are emitted.
    /// </summary>
    private static object BuildDetail(string orderId, string orderName, long grandTotal,
        IEnumerable<LineRow> lines) => new
    {
        orderId,
        orderName,
        receiptType = "RECEIPT",
        lines = lines.Select(l => new { description = l.product_name, amount = Tl(l.line_total), vatPercent = VatPercent(l.vat_rate_bp) }).ToList(),
        payment = new { paymentAmount = Tl(grandTotal) }
    };

    // ── helpers ───────────────────────────────────────────────────────────────

    private static bool TryDecode(string orderId, out CloudLinkOrderSource source, out string rawId)
    {
        source = CloudLinkOrderSource.Restaurant;
        rawId = string.Empty;
        // A null or empty id fails before any prefix test, and the outs keep their defaults.
        if (string.IsNullOrEmpty(orderId)) return false;
        // The comparison is ordinal and case-sensitive, so "r:5" matches neither prefix and is
        // rejected.
        if (orderId.StartsWith(RestaurantPrefix, StringComparison.Ordinal))
        {
            source = CloudLinkOrderSource.Restaurant;
            rawId = orderId[RestaurantPrefix.Length..];
        }
        else if (orderId.StartsWith(PackagePrefix, StringComparison.Ordinal))
        {
            source = CloudLinkOrderSource.Package;
            rawId = orderId[PackagePrefix.Length..];
        }
        else return false;
        // A bare prefix such as "P:" leaves rawId empty and is rejected here.
        return rawId.Length > 0;
    }

    /// <summary>
    /// The name falls back from table name to customer name to "Adisyon " plus the check number. A
    /// check with no table or customer and check_no "15" gets "Adisyon 15". A whitespace-only value
    /// counts as missing.
    /// </summary>
    private static string RestaurantName(RestaurantHeaderRow r)
        => string.IsNullOrWhiteSpace(r.table_name)
            ? (string.IsNullOrWhiteSpace(r.customer_name_snapshot) ? "Adisyon " + r.check_no : r.customer_name_snapshot!)
            : r.table_name!;

    /// <summary>
    /// A blank or whitespace note gets the fixed label. Otherwise the note is shown as stored.
    /// </summary>
    private static string PackageName(PackageHeaderRow r) =>
        string.IsNullOrWhiteSpace(r.note) ? "Paket sipariş" : r.note!;

    /// <summary>Minor units (cents) → decimal amount, 2 dp, "." separator.</summary>
    private static string Tl(long minor)
        => (minor / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Basis points → percent (1900 bp → 19).</summary>
    private static int VatPercent(long bp) => (int)(bp / 100L);

    // ── row shapes ────────────────────────────────────────────────────────────

    private sealed record RestaurantHeaderRow(string id, string check_no, long grand_total,
        string? table_name, string? customer_name_snapshot);

    /// <summary>
    /// The SQL column aliases match these constructor parameter names, so Dapper maps each row by
    /// name. Renaming a parameter requires the same change in every query alias.
    /// </summary>
    private sealed record PackageHeaderRow(string id, string? note, long grand_total);

    private sealed record LineRow(string product_name, long quantity, long unit_price,
        long vat_rate_bp, long line_total);
}
