/*
 * Finds the happy hour discount in basis points for one item, using rules loaded through
 * HappyHourPricing for the authenticated tenant and branch. It returns 0 when no rule applies.
 */
using System.Data;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Restaurant;

// A happy hour szabályok betöltése a hitelesített scope-ra és a tételre érvényes bp feloldása.
public static class HappyHourResolver
{
    public static Task<IReadOnlyList<HappyHourPricing.Rule>> LoadActiveRulesAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, CancellationToken ct)
        => HappyHourPricing.LoadRulesAsync(conn, tx, scope.TenantId, scope.BranchId, ct);

    /// <summary>
    /// The category lookup is a callback so that it is awaited only if an active rule is
    /// category-scoped. Otherwise categoryId stays null.
    /// </summary>
    public static async Task<int> ResolveBpAsync(
        IReadOnlyList<HappyHourPricing.Rule> rules,
        string productId,
        Func<Task<string?>> categoryIdOf,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        if (rules.Count == 0) return 0;

        var active = HappyHourPricing.ActiveAt(rules, HappyHourPricing.ToLocal(now, timeZone));
        if (active.Count == 0) return 0;

        string? categoryId = active.Any(r => r.scope_type == "category")
            ? await categoryIdOf()
            : null;

        // The highest discount wins. For example, active matching rules of 2000 and 3000 yield
        // 3000.
        return HappyHourPricing.BestFor(active, productId, categoryId)?.Bp ?? 0;
    }
}
