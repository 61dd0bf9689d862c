using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Restaurant;

// Happy hour / időalapú ár-motor a restaurant_happy_hour_rules szabályai alapján.
public static class HappyHourPricing
{
    // scope_type all|product|category; discount_percent_bp: 3000 = 30% (basis points).
    // days_mask bit = DayOfWeek (0=vasárnap..6=szombat); a percek napnyitástól számítanak.
    // start==end = egész nap minden megjelölt napon. start<end = napon belüli ablak (end KIZÁRÓ).
    // start>end = éjfélen átnyúló ablak: [start..éjfél) a megjelölt napon, [napnyitás..end)
    // a következő napon, ha az előző nap meg van jelölve.
    public sealed record Rule(
        string id,
        string name,
        long discount_percent_bp,
        long days_mask,
        long start_minute,
        long end_minute,
        string scope_type,
        string? scope_id,
        long sort_order);

    /// <summary>
    /// Bp is in basis points, so 3000 means 30%.
    /// </summary>
    public sealed record Match(string RuleId, int Bp);

    // A tenant/fiók aktív, nem törölt szabályai sort_order szerint.
    public static async Task<IReadOnlyList<Rule>> LoadRulesAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, CancellationToken ct)
    {
        const string sql = @"SELECT id, name, discount_percent_bp, days_mask, start_minute, end_minute, scope_type, scope_id, sort_order
  FROM restaurant_happy_hour_rules
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_active = 1 AND deleted_at IS NULL
 ORDER BY sort_order, id";
        var rows = await conn.QueryAsync<Rule>(new CommandDefinition(sql, new { TenantId = tenantId, BranchId = branchId }, transaction: tx, cancellationToken: ct));
        // Materialised so callers can take Count and enumerate more than once.
        return rows.ToList();
    }

    // A megadott időzónába váltott helyi idő.
    public static DateTime ToLocal(DateTimeOffset now, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(now, timeZone).DateTime;

    // Igaz, ha a helyi időpont a szabály napjaira és időablakára esik.
    public static bool IsInWindow(long daysMask, long startMinute, long endMinute, DateTime local)
    {
        // Bit d stands for DayOfWeek d, so mask 62 (bits 1..5) means Monday to Friday.
        bool Day(int d) => (daysMask & (1L << d)) != 0;

        // Minute of the day, 0..1439. Seconds are ignored, so 21:59:59 still counts as minute
        // 1319.
        long min = local.Hour * 60 + local.Minute;
        int dow = (int)local.DayOfWeek; // Sun=0..Sat=6

        if (startMinute == endMinute)
            return Day(dow); // egész nap a megjelölt napon
        if (startMinute < endMinute)
            return Day(dow) && min >= startMinute && min < endMinute; // end KIZÁRÓ
        // Overnight window, for example start 1320 (22:00) and end 120 (02:00). Saturday 23:30
        // checks the Saturday bit.
        if (min >= startMinute)
            return Day(dow); // éjfél előtti rész a kezdő napon
        // Sunday 01:00 checks the Saturday bit, because (0+6)%7 = 6. Adding 6 avoids a negative
        // index.
        return min < endMinute && Day((dow + 6) % 7); // éjfél utáni rész az előző nap jelölésével
    }

    // Scope-szűrő: all/product/category.
    public static bool ScopeMatches(Rule rule, string productId, string? categoryId) =>
        rule.scope_type switch
        {
            "all" => true,
            "product" => string.Equals(rule.scope_id, productId, StringComparison.Ordinal),
            "category" => rule.scope_id != null && string.Equals(rule.scope_id, categoryId, StringComparison.Ordinal),
            _ => false,
        };

    // Az adott helyi időpillanatban aktív szabályok.
    public static IReadOnlyList<Rule> ActiveAt(IEnumerable<Rule> rules, DateTime local) =>
        rules.Where(r => IsInWindow(r.days_mask, r.start_minute, r.end_minute, local)).ToList();

    // Több illeszkedő szabály közül a LEGNAGYOBB kedvezmény nyer (egyenlőségnél az elsőként
    // érkező marad). Nincs illeszkedő → null (ár változatlan).
    public static Match? BestFor(IEnumerable<Rule> activeRules, string productId, string? categoryId)
    {
        Rule? best = null;
        foreach (var r in activeRules)
        {
            if (!ScopeMatches(r, productId, categoryId)) continue;
            // Strict > keeps the earlier rule on a tie. The input order comes from sort_order, id,
            // so the lower sort_order wins.
            if (best == null || r.discount_percent_bp > best.discount_percent_bp)
                best = r;
        }
        return best == null ? null : new Match(best.id, (int)best.discount_percent_bp);
    }

    // Betölti a szabályokat, és a termékre az adott pillanatban érvényes legjobb egyezést adja.
    public static async Task<Match?> ResolveAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string productId, string? categoryId, DateTimeOffset now, TimeZoneInfo timeZone, CancellationToken ct)
    {
        var candidates = await LoadRulesAsync(conn, tx, tenantId, branchId, ct);
        // With no rules, the time-zone conversion is skipped.
        if (candidates.Count == 0)
            return null;
        // ActiveAt filters by time, then BestFor filters by scope and picks the largest discount.
        return BestFor(ActiveAt(candidates, ToLocal(now, timeZone)), productId, categoryId);
    }

    // Pozitív bp esetén a kedvezménnyel csökkentett ár (egész osztás).
    public static long Apply(long price, int bp) =>
        bp > 0 ? price * (10000 - bp) / 10000L : price;

    // Egységár: kedvezményes alapár + módosító-delta (a delta nem kap kedvezményt).
    public static long UnitPrice(long basePrice, long modifierDelta, Match? match) =>
        Apply(basePrice, match?.Bp ?? 0) + modifierDelta;
}
