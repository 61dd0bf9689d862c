/*
 * Enriches QR menu products with tenant data: the modifier groups and options each product offers,
 * active happy-hour discounts, and which products are currently sold out. Each loader runs Dapper
 * queries on the caller's connection and optional transaction. Each returns a lookup keyed by
 * ordinal string ids, which the caller matches against its product rows. The happy-hour loader
 * hands rule loading, time matching and rule choice to HappyHourPricing. The loaders share no
 * state and may be called in any order.
 */
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Restaurant;

public static class QrMenuEnrichment
{
    public sealed record OptionView(string Id, string Name, long PriceDelta, bool IsDefault);

    /// <summary>
    /// MaxSelect is null exactly when the stored max_selection is null.
    /// </summary>
    public sealed record GroupView(
        string Id,
        string Name,
        string SelectionType,
        int MinSelect,
        int? MaxSelect,
        IReadOnlyList<OptionView> Options);

    /// <summary>
    /// Property names follow the selected column names so Dapper can map rows by name; integer and
    /// flag columns are read as long.
    /// </summary>
    private sealed record SoldOutRow(string id, string sold_out_until);

    private sealed record GroupRow(
        string id, string name, string selection_type, long min_selection,
        long? max_selection, long tier, long sort_order, long is_global);

    private sealed record OptionRow(
        string id, string group_id, string name, long price_delta, long is_default, long sort_order);

    /// <summary>
    /// ByProduct maps a product id to its ordered group ids, and products that end up with no
    /// groups are left out. Groups holds one view per group id, shared by every product that uses
    /// it.
    /// </summary>
    public static async Task<(Dictionary<string, List<string>> ByProduct,
        Dictionary<string, GroupView> Groups)> LoadModifierGroupsAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string tenantId, IReadOnlyList<QrMenuProductRow> products, CancellationToken ct)
    {
        var byProduct = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var groups = new Dictionary<string, GroupView>(StringComparer.Ordinal);
        // Empty products, or no active groups below, return the two empty dictionaries without
        // running the remaining queries.
        if (products.Count == 0) return (byProduct, groups);

        var groupRows = (await conn.QueryAsync<GroupRow>(new CommandDefinition(
            @"SELECT id, name, selection_type, min_selection, max_selection, tier, sort_order, is_global
  FROM restaurant_modifier_groups
 WHERE tenant_id=@TenantId AND is_active = 1 AND deleted_at IS NULL
 ORDER BY id",
            new { TenantId = tenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        if (groupRows.Count == 0) return (byProduct, groups);

        var opts = (await conn.QueryAsync<OptionRow>(new CommandDefinition(
            @"SELECT id, group_id, name, price_delta, is_default, sort_order
  FROM restaurant_modifier_options
 WHERE tenant_id=@TenantId AND is_active = 1 AND deleted_at IS NULL
 ORDER BY id",
            new { TenantId = tenantId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        // Options are sorted by sort_order, then name, then id, so ties still give a stable order.
        var optionsByGroup = opts.GroupBy(o => o.group_id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g
                .OrderBy(o => o.sort_order).ThenBy(o => o.name, StringComparer.Ordinal).ThenBy(o => o.id, StringComparer.Ordinal)
                .Select(o => new OptionView(o.id, o.name, o.price_delta, o.is_default != 0))
                .ToList(), StringComparer.Ordinal);

        var productIds = products.Select(p => p.id).ToArray();
        // A product with no settings row is treated as "inherit" further down.
        var settings = (await conn.QueryAsync<(string product_id, string groups_mode)>(new CommandDefinition(
            "SELECT product_id, groups_mode FROM restaurant_product_modifier_settings WHERE product_id IN @Ids",
            new { Ids = productIds }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .ToDictionary(s => s.product_id, s => s.groups_mode, StringComparer.Ordinal);
        var productLinks = (await conn.QueryAsync<(string product_id, string group_id)>(new CommandDefinition(
            "SELECT product_id, group_id FROM restaurant_product_modifier_groups WHERE tenant_id=@TenantId AND product_id IN @Ids",
            new { TenantId = tenantId, Ids = productIds }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .ToLookup(l => l.product_id, l => l.group_id, StringComparer.Ordinal);
        var catIds = products.Where(p => p.category_id is not null)
            .Select(p => p.category_id!).Distinct(StringComparer.Ordinal).ToArray();
        // When no product has a category, an empty lookup is used and the category query is
        // skipped.
        var catLinks = catIds.Length == 0
            ? Enumerable.Empty<(string category_id, string group_id)>().ToLookup(l => l.category_id, l => l.group_id, StringComparer.Ordinal)
            : (await conn.QueryAsync<(string category_id, string group_id)>(new CommandDefinition(
                "SELECT category_id, group_id FROM restaurant_category_modifier_groups WHERE tenant_id=@TenantId AND category_id IN @Ids",
                new { TenantId = tenantId, Ids = catIds }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
                .ToLookup(l => l.category_id, l => l.group_id, StringComparer.Ordinal);

        var groupById = groupRows.ToDictionary(g => g.id, StringComparer.Ordinal);
        var globalIds = groupRows.Where(g => g.is_global != 0).Select(g => g.id).ToList();

        foreach (var p in products)
        {
            var mode = settings.GetValueOrDefault(p.id, "inherit");
            // Global groups always start the candidate set. "custom" adds the product's own links,
            // "inherit" adds its category's links, and any other mode keeps only the globals. A
            // lookup returns an empty sequence for a missing key, so products without links add
            // nothing.
            var candidate = new HashSet<string>(globalIds, StringComparer.Ordinal);
            if (mode == "custom")
            {
                foreach (var id in productLinks[p.id]) candidate.Add(id);
            }
            else if (mode == "inherit" && p.category_id is not null)
            {
                foreach (var id in catLinks[p.category_id]) candidate.Add(id);
            }
            // Linked ids that are not among the loaded active groups are dropped. The rest are
            // ordered by tier, sort_order, name, then id. For example, a global g1 at tier 0 and a
            // linked g2 at tier 1 give [g1, g2].
            var chosen = candidate.Where(groupById.ContainsKey)
                .Select(id => groupById[id])
                .OrderBy(g => g.tier).ThenBy(g => g.sort_order).ThenBy(g => g.name, StringComparer.Ordinal)
                .ThenBy(g => g.id, StringComparer.Ordinal)
                .Select(g => g.id)
                .ToList();
            if (chosen.Count == 0) continue;
            byProduct[p.id] = chosen;
            foreach (var gid in chosen)
            {
                // The first product that uses a group builds its view, and later products reuse
                // that same entry.
                if (groups.ContainsKey(gid)) continue;
                var g = groupById[gid];
                groups[gid] = new GroupView(
                    g.id, g.name, g.selection_type, (int)g.min_selection,
                    g.max_selection == null ? null : (int)g.max_selection.Value,
                    optionsByGroup.GetValueOrDefault(gid, new List<OptionView>()));
            }
        }
        return (byProduct, groups);
    }

    /// <summary>
    /// Returns product id to the basis-point value of the best active rule for that product or its
    /// category. Products with no matching rule are absent.
    /// </summary>
    public static async Task<Dictionary<string, int>> LoadHappyHourAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string tenantId, string branchId,
        IReadOnlyList<QrMenuProductRow> products, DateTimeOffset now, TimeZoneInfo timeZone, CancellationToken ct)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        var rules = await HappyHourPricing.LoadRulesAsync(conn, tx, tenantId, branchId, ct);
        if (rules.Count == 0) return result;
        // Rules are matched against the current time converted to the given time zone, not against
        // UTC.
        var active = HappyHourPricing.ActiveAt(rules, HappyHourPricing.ToLocal(now, timeZone));
        if (active.Count == 0) return result;
        foreach (var p in products)
        {
            var m = HappyHourPricing.BestFor(active, p.id, p.category_id);
            if (m is not null) result[p.id] = m.Bp;
        }
        return result;
    }

    /// <summary>
    /// This passes straight through to HappyHourPricing.Apply.
    /// </summary>
    public static long ApplyHappyHour(long price, int bp) => HappyHourPricing.Apply(price, bp);

    public static async Task<HashSet<string>> LoadSoldOutAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        SqlDialect dialect, string tenantId, DateTimeOffset now, CancellationToken ct)
    {
        // The dialect renders the timestamp as text, so the code parses one text format whatever
        // the database stores.
        var rows = await conn.QueryAsync<SoldOutRow>(new CommandDefinition(
            "SELECT id, " + dialect.TimestampAsText("sold_out_until") +
            " AS sold_out_until FROM products WHERE tenant_id=@TenantId AND sold_out_until IS NOT NULL AND deleted_at IS NULL",
            new { TenantId = tenantId }, tx, cancellationToken: ct));
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            // Parsing uses the invariant culture and treats values without an offset as UTC.
            // Unparseable values, and times at or before now, leave the product off the sold-out
            // set.
            if (DateTimeOffset.TryParse(r.sold_out_until, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var until) && until > now)
                result.Add(r.id);
        }
        return result;
    }
}
