using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Guided online-menu mapping: one list of every provider item seen on the Hub's menu or in our staged orders, each with its current link,
/// its pending order count, and match suggestions for the unlinked ones, then bulk-apply. It's a view over provider items + orders + the link
/// table + the catalog; nothing here moves stock itself. Applying just writes links and then re-sweeps the open orders for the provider.
/// </summary>
public sealed class OnlineMappingWizardService {
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly OnlineMarketplaceRepository _repo;
    private readonly OnlineMarketplaceService _online;
    private readonly OnlineHubChannelsClient _hub;

    public OnlineMappingWizardService(IDbConnectionFactory factory, SqlDialect dialect, OnlineMarketplaceRepository repo, OnlineMarketplaceService online, OnlineHubChannelsClient hub) {
        _factory = factory; _dialect = dialect; _repo = repo; _online = online; _hub = hub;
    }

    public async Task<MappingWizardResult> GetAsync(AuthenticatedScope scope, string providerCode, CancellationToken ct) {
        // 1) the hub's items for this provider, normalized into display items
        var mLoaded = false; string? mErr = null; var items = new Dictionary<string, Seen>(StringComparer.Ordinal);
        // Without a Hub, the list comes only from staged orders, menuLoaded stays false and the
        // error stays null.
        if (_hub.Configured) {
            var (json, err) = await _hub.GetProviderItemsAsync(providerCode, ct);
            // A string menuError in the payload replaces the transport error.
            mErr = err;
            if (json is { } j) {
                // The menu counts as loaded only when menuLoaded is literally JSON true.
                if (j.TryGetProperty("menuLoaded", out var ml) && ml.ValueKind == JsonValueKind.True) mLoaded = true;
                if (j.TryGetProperty("menuError", out var me) && me.ValueKind == JsonValueKind.String) mErr = me.GetString();
                // The items array and each item's kind, name, seenCount and inMenu are required;
                // GetProperty throws if one is absent.
                foreach (var it in j.GetProperty("items").EnumerateArray()) {
                    if (it.GetProperty("kind").GetString() != "product") continue;     // skip the Hub's own delivery/service rows
                    // Empty keys are dropped. If the Hub repeats a key, the later row replaces the
                    // earlier one.
                    var key = it.GetProperty("itemKey").GetString(); if (string.IsNullOrEmpty(key)) continue;
                    items[key] = new Seen(key!, it.GetProperty("name").GetString() ?? key!,
                        it.TryGetProperty("lastPriceMinor", out var pv) && pv.ValueKind == JsonValueKind.Number ? pv.GetInt64() : null,
                        it.GetProperty("seenCount").GetInt32(), it.GetProperty("inMenu").GetBoolean(),
                        it.TryGetProperty("available", out var av) && av.ValueKind is JsonValueKind.True or JsonValueKind.False ? av.GetBoolean() : null);
                }
            }
        }
        // 2) merge the items our own staged orders reference
        using var conn = _factory.Create(); conn.Open();
        foreach (var grp in (await conn.QueryAsync<(string ProviderItemId, string? ProviderName, long UnitPriceMinor)>(new CommandDefinition(
            @"SELECT i.provider_item_id, i.provider_name, i.unit_price_minor
  FROM online_marketplace_order_items i JOIN online_marketplace_orders o ON o.id = i.order_id
 WHERE o.tenant_id=@TenantId AND o.provider_code=@ProviderCode AND i.provider_item_id IS NOT NULL",
            new { TenantId = scope.TenantId, ProviderCode = providerCode }, cancellationToken: ct))).GroupBy(l => l.ProviderItemId, StringComparer.Ordinal)) {
            // The Hub's row keeps its name, price and menu flags; only the count is raised to the
            // number of staged order lines when that is larger. For example, seenCount 4 with 6
            // order lines gives 6.
            if (items.TryGetValue(grp.Key, out var exist)) { items[grp.Key] = exist with { Count = Math.Max(exist.Count, grp.Count()) }; continue; }
            // Name and price for an order-only item come from the last line returned in the group.
            var last = grp.Last();
            // An item known only from orders is marked as not in the menu, and its availability is
            // left unknown (null).
            items[grp.Key] = new Seen(grp.Key, last.ProviderName!, last.UnitPriceMinor, grp.Count(), false, null);
        }
        // pending (staged-but-not-yet-applied, awaiting review) order count per unmapped item
        var pending = (await conn.QueryAsync<(string ProviderItemId, long Cnt)>(new CommandDefinition(
            @"SELECT i.provider_item_id, COUNT(DISTINCT o.id)
  FROM online_marketplace_order_items i JOIN online_marketplace_orders o ON o.id = i.order_id
 WHERE o.tenant_id=@TenantId AND o.provider_code=@ProviderCode AND o.has_unmapped_items=1
   AND i.mapped_product_id IS NULL AND i.provider_item_id IS NOT NULL
   AND o.normalized_status NOT IN ('REJECTED','CANCELLED','DELIVERED','COMPLETED','DELIVERY_FAILED')
 GROUP BY i.provider_item_id",
            new { TenantId = scope.TenantId, ProviderCode = providerCode }, cancellationToken: ct))).ToDictionary(p => p.ProviderItemId, p => (int)p.Cnt, StringComparer.Ordinal);
        // 3) existing links (and the catalog product each points at, so the UI shows the name even when the suggestion list doesn't include it)
        var mapped = (await conn.QueryAsync<(string ProviderItemId, string ProductId, string? Name)>(new CommandDefinition(
            @"SELECT m.provider_item_id, m.product_id, p.name
  FROM online_marketplace_product_mappings m LEFT JOIN products p ON p.id = m.product_id
 WHERE m.tenant_id=@TenantId AND m.provider_code=@ProviderCode",
            new { TenantId = scope.TenantId, ProviderCode = providerCode }, cancellationToken: ct)))
            .ToDictionary(m => m.ProviderItemId, m => new MappingWizardMapped(m.ProductId, m.Name), StringComparer.Ordinal);
        // 4) the catalog (our own active sale products, priced for this branch)
        var products = (await conn.QueryAsync<(string ProductId, string Name, string? StockCode, long BranchPriceMinor)>(new CommandDefinition(
            $@"SELECT p.id, p.name, p.stock_code, {_dialect.Coalesce}(bp.sale_price, p.sale_price)
  FROM products p
  LEFT JOIN branch_prices bp ON bp.product_id = p.id AND bp.branch_id = @BranchId AND bp.deleted_at IS NULL
 WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active=1 AND p.product_role='SALE'",
            new { TenantId = scope.TenantId, BranchId = scope.BranchId }, cancellationToken: ct))).Select(c => new MappingCandidate(c.ProductId, c.Name, c.StockCode, c.BranchPriceMinor)).ToList();
        // 5) assemble: unmapped items get suggestions; mapped ones don't need them
        var list = items.Values.Select(s => {
            // Linked items skip the suggestion engine; unlinked ones get at most 3 suggestions
            // from the branch-priced catalog.
            var alreadyMapped = mapped.TryGetValue(s.Key, out var m);
            // Items with no open unmapped orders get 0. The count is of distinct orders, so an
            // order listing the item twice counts once.
            var mw = pending.GetValueOrDefault(s.Key);
            return new MappingWizardItem(s.Key, s.Name, s.PriceMinor, s.Count, mw, s.InMenu, s.Available, alreadyMapped ? m : null,
                alreadyMapped ? Array.Empty<MappingSuggestion>() : MappingSuggestionEngine.Suggest(s.Key, s.Name, s.PriceMinor, products, 3));
        })
            // most pending orders first, then unmapped before already-mapped
            .OrderByDescending(i => i.PendingOrders).ThenBy(i => i.Mapped is null ? 0 : 1).ThenByDescending(i => i.SeenCount).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return new MappingWizardResult(providerCode, _hub.Configured, mLoaded, mErr, list);
    }

    /// <summary>Records links (one per provider item) and re-sweeps the open orders for the provider so they fold into ordinary stock sales.</summary>
    public async Task<(int Applied, int Resolved, int Failed)> ApplyAsync(AuthenticatedScope scope, string providerCode, IReadOnlyList<MappingApplyItem> items, CancellationToken ct) {
        var count = 0;
        // Entries with a blank item id or product id are skipped. Ids are trimmed before writing.
        // A repeated item id is upserted again, so the later product wins, and each write counts
        // toward Applied.
        foreach (var it in items.Where(i => !string.IsNullOrWhiteSpace(i.ProviderItemId) && !string.IsNullOrWhiteSpace(i.ProductId))) {
            await _repo.UpsertProductMapAsync(scope.TenantId, providerCode, it.ProviderItemId.Trim(), it.ProductId.Trim(), ct);
            count++;
        }
        // The open orders are re-swept only when at least one link was written; otherwise Resolved
        // and Failed are both 0.
        var (resolved, failed) = count > 0 ? await _online.RemapAndBridgeAsync(scope, providerCode, ct) : (0, 0);
        return (count, resolved, failed);
    }

    private sealed record Seen(string Key, string Name, long? PriceMinor, int Count, bool InMenu, bool? Available);
}
