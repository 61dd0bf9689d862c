/*
 * Finds which active modifier groups apply to one product in the caller's tenant with a single
 * query, returning their ids ordered by tier, sort order and name.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Shared fallback resolver (global + category + per-product opt-out) used by
/// ModifierPricing.
/// </summary>
public static class ModifierResolver
{
    /// <summary>
    /// Fallback with per-product opt-out.
    ///   mode='inherit'/default: global + (if category_id not null) category join.
    ///   mode='custom': global + explicit per-product join only.
    /// </summary>
    public static async Task<List<string>> EffectiveGroupIdsAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        AuthenticatedScope scope,
        string productId,
        CancellationToken ct)
    {
        var ids = await conn.QueryAsync<string>(new CommandDefinition(EffectiveGroupIdsSql,
            new { ProductId = productId, scope.TenantId, Active = true },
            transaction: tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return [.. ids];
    }

    /// <summary>
    /// The derived table pm holds the product's category and settings mode, which defaults to
    /// 'inherit' when no settings row exists. Global groups qualify in every mode. 'custom' adds
    /// only groups linked to the product directly, and 'inherit' adds groups linked to its category
    /// when it has one. Because pm is cross-joined, a product id missing from the tenant yields no
    /// rows, not even global groups.
    /// </summary>
    private const string EffectiveGroupIdsSql = """
        SELECT g.id
          FROM restaurant_modifier_groups g,
               (SELECT p.category_id AS category_id, COALESCE(s.groups_mode, 'inherit') AS mode
                  FROM products p
                  LEFT JOIN restaurant_product_modifier_settings s ON s.product_id = p.id
                 WHERE p.id = @ProductId AND p.tenant_id = @TenantId) pm
         WHERE g.tenant_id = @TenantId AND g.is_active = @Active AND g.deleted_at IS NULL
           AND (
                g.is_global = 1
             OR (pm.mode = 'custom'  AND EXISTS (
                    SELECT 1 FROM restaurant_product_modifier_groups pmg
                     WHERE pmg.group_id = g.id AND pmg.product_id = @ProductId AND pmg.tenant_id = @TenantId))
             OR (pm.mode = 'inherit' AND pm.category_id IS NOT NULL AND EXISTS (
                    SELECT 1 FROM restaurant_category_modifier_groups cmg
                     WHERE cmg.group_id = g.id AND cmg.category_id = pm.category_id AND cmg.tenant_id = @TenantId))
           )
         ORDER BY g.tier, g.sort_order, g.name
        """;
}
