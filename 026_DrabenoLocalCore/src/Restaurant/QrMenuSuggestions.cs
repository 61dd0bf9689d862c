using System.Data;
using System.Text.Json;
using Dapper;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>The storefront-facing projection of the kiosk up-sell rules inside the default QR-menu snapshot — ranked
/// rules resolved server-side against the menu's own products; <c>null</c> (not an empty array) when no rule would
/// ever render, keeping rule-less tenants' payloads unchanged.</summary>
public static class QrMenuSuggestions
{
    /// <summary>Payload bound: at most this many ranked rules per storefront.</summary>
    public const int MaxRules = 12;

    /// <summary>…and at most this many resolved products per rule.</summary>
    public const int MaxProductsPerRule = 8;

    /// <summary>The storefront-relevant active rules of the tenant ∩ <paramref name="menuProductIds"/> (the menu's own
    /// items) → ranked payload, or <c>null</c> when none survive.</summary>
    public static async Task<IReadOnlyList<QrMenuSuggestion>?> LoadAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        string tenantId,
        string? branchId,
        IReadOnlyCollection<string> menuProductIds,
        CancellationToken ct)
    {
        // With no menu products, every rule would be filtered out, so the query is skipped.
        if (menuProductIds.Count == 0) return null;

        // Tenant-wide rules (branch_id NULL) and this branch's rules are mixed; the id tie-break
        // makes the ranking deterministic.
        var rows = (await conn.QueryAsync<RuleRow>(new CommandDefinition(
            "SELECT id AS \"Id\", trigger_type AS \"TriggerType\", trigger_ref AS \"TriggerRef\",\r\n"
            + "       suggested_product_ids_json AS \"IdsJson\", title AS \"Title\"\r\n"
            + "  FROM kiosk_upsell_rules\r\n"
            + " WHERE tenant_id=@TenantId AND deleted_at IS NULL AND is_active=1\r\n"
            + "   AND (branch_id IS NULL OR branch_id=@BranchId)\r\n"
            + " ORDER BY priority, created_at, id",
            new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct))).AsList();
        if (rows.Count == 0) return null;

        // A caller's HashSet is reused with its own comparer; any other collection is copied into
        // a set using the default string comparer.
        var menuSet = menuProductIds as HashSet<string>
            ?? [.. menuProductIds];
        var result = new List<QrMenuSuggestion>();
        foreach (var r in rows)
        {
            // Only PRODUCT rules need an anchor; they are skipped when the trigger product is
            // missing or not on this menu. Other trigger types pass straight through.
            if (r.TriggerType == "PRODUCT" && (r.TriggerRef is null || !menuSet.Contains(r.TriggerRef))) continue;   // dormant or dead anchor
            // JSON order is kept, then the list is filtered to the menu, deduplicated and capped;
            // for example ["a","x","a","b"] with menu {a,b} gives ["a","b"].
            var ids = ParseIds(r.IdsJson).Where(menuSet.Contains).Distinct(StringComparer.Ordinal).Take(MaxProductsPerRule).ToList();
            // A rule with no resolvable product is dropped and does not count toward MaxRules.
            if (ids.Count == 0) continue;
            var title = string.IsNullOrWhiteSpace(r.Title) ? null : r.Title.Trim();
            // The 80-character cap applies after trimming.
            if (title is not null && title.Length > 80) title = title[..80];   // bound it
            result.Add(new QrMenuSuggestion(r.Id, title, r.TriggerType, r.TriggerType == "ALWAYS" ? null : r.TriggerRef, ids));
            if (result.Count == MaxRules) break;
        }
        // This returns null rather than an empty list, so rule-less payloads stay unchanged.
        return result.Count == 0 ? null : result;
    }

    /// <summary>The default QR-menu payload's <c>suggestions</c> value — <c>null</c> when there are none.</summary>
    public static object? ToPayload(IReadOnlyList<QrMenuSuggestion>? suggestions)
        => suggestions?.Select(s => new { id = s.Id, title = s.Title, trigger = s.Trigger, @ref = s.Ref, productIds = s.ProductIds }).ToList();

    /// <summary>kiosk_upsell_rules row, mapped by column alias.</summary>
    private sealed class RuleRow
    {
        public string Id { get; set; } = "";
        public string TriggerType { get; set; } = "";
        public string? TriggerRef { get; set; }
        public string? IdsJson { get; set; }
        public string? Title { get; set; }
    }

    /// <summary>The <c>suggested_product_ids_json</c> array, order preserved; malformed JSON ⇒ empty.</summary>
    private static IReadOnlyList<string> ParseIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        // A JSON null literal yields null, which becomes []; non-string elements throw
        // JsonException and give [] as well.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; } catch (JsonException) { return []; }
    }
}
