/*
 * Prices one product's chosen modifier options and checks them against the rules of the modifier
 * groups that apply to it, reading only from the database. ResolveAsync gets the applicable group
 * ids from ModifierResolver and loads those groups and their options for the tenant. It then
 * checks each chosen id, the per-group selection counts and the price-delta sum in that order. A
 * failed check returns an error Result with delta 0 and no options.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Pure modifier pricing + selection validation. No side effects beyond
/// DB reads; 100% SQLite/PostgreSQL.
/// </summary>
public static class ModifierPricing
{
    public sealed record ResolvedModifierOption(string OptionId, string Name, long PriceDelta);

    public sealed record Result(
        string? ErrorCode,
        string? ErrorMessage,
        long Delta,
        List<ResolvedModifierOption> Options)
    {
        public bool IsError => ErrorCode != null;
    }

    // Group-selection rule
    private sealed record GroupRuleRow(
        string id,
        string name,
        long min_selection,
        long? max_selection,
        string selection_type);

    // Option with price_delta
    private sealed record OptionRuleRow(
        string id,
        string group_id,
        string name,
        long price_delta);

    /// <summary>
    /// Resolve price_delta sum + validate ONE product's selections.
    /// </summary>
    public static async Task<Result> ResolveAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        string productId,
        IReadOnlyList<string>? optionIds,
        CancellationToken ct)
    {
        // A null list means no selection. Duplicate ids are kept, so an option chosen twice counts
        // twice toward its group and adds its delta twice.
        var selectedIds = optionIds?.ToList() ?? [];

        var effectiveGroupIds = await ModifierResolver.EffectiveGroupIdsAsync(conn, tx, scope, productId, ct);
        // If options were chosen but no group applies, the option map below is empty and the first
        // chosen id fails as INVALID_MODIFIER.
        if (effectiveGroupIds.Count == 0 && selectedIds.Count == 0)
            return new Result(null, null, 0, []);

        var groups = effectiveGroupIds.Count == 0
            ? new List<GroupRuleRow>()
            : await conn.QueryListSafeAsync<GroupRuleRow>(new CommandDefinition(
                @"SELECT g.id, g.name, g.min_selection, g.max_selection, g.selection_type
  FROM restaurant_modifier_groups g
 WHERE g.id IN @GroupIds AND g.tenant_id=@TenantId
   AND g.is_active=@Active AND g.deleted_at IS NULL",
                new { GroupIds = effectiveGroupIds, scope.TenantId, Active = true },
                transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        var options = effectiveGroupIds.Count == 0
            ? new List<OptionRuleRow>()
            : await conn.QueryListSafeAsync<OptionRuleRow>(new CommandDefinition(
                @"SELECT o.id, o.group_id, o.name, o.price_delta
  FROM restaurant_modifier_options o
 WHERE o.group_id IN @GroupIds AND o.tenant_id=@TenantId
   AND o.is_active=@Active AND o.deleted_at IS NULL",
                new { GroupIds = effectiveGroupIds, scope.TenantId, Active = true },
                transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));

        var optionById = options.ToDictionary(o => o.id, StringComparer.Ordinal);

        var resolvedOptions = new List<ResolvedModifierOption>();
        foreach (var sid in selectedIds)
        {
            if (!optionById.TryGetValue(sid, out var opt))
                return new Result("INVALID_MODIFIER", "Geçersiz modifiye seçimi (opsiyon bu ürüne ait değil veya pasif).", 0, []);
            resolvedOptions.Add(new ResolvedModifierOption(opt.id, opt.name, opt.price_delta));
        }

        // This runs only after every chosen id was found above, so the optionById indexer cannot
        // miss here.
        var selectedPerGroup = selectedIds
            .Select(sid => optionById[sid].group_id)
            .GroupBy(g => g, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        foreach (var grp in groups)
        {
            // A group with nothing chosen is absent from the map and cnt stays 0, so a group with
            // min_selection 1 fails here.
            selectedPerGroup.TryGetValue(grp.id, out var cnt);

            if (cnt < grp.min_selection)
                return new Result("MODIFIER_MIN_SELECTION",
                    $"'{grp.name}' için en az {grp.min_selection} seçim zorunludur.", 0, []);

            // With no explicit maximum, a 'single' group allows one choice and other types are
            // unbounded. For example, two picks in a single group with null max_selection give cnt
            // 2 > 1, which is MODIFIER_MAX_SELECTION.
            var effMax = grp.max_selection ?? (grp.selection_type == "single" ? 1 : int.MaxValue);
            if (cnt > effMax)
                return new Result("MODIFIER_MAX_SELECTION",
                    $"'{grp.name}' için en fazla {effMax} seçim yapılabilir.", 0, []);
        }

        // For example, deltas of 150 and -50 give a delta of 100.
        var delta = resolvedOptions.Sum(m => m.PriceDelta);
        return new Result(null, null, delta, resolvedOptions);
    }
}
