using System.Collections.Generic;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>QR code scope vocabulary. New writes persist explicit TABLE/TAKEAWAY/VENUE; reads keep the legacy
/// scope=NULL + table_id fallback so older rows are unchanged without durable back-fill.</summary>
internal static class QrScopes
{
    public const string Table = "TABLE";
    public const string Takeaway = "TAKEAWAY";
    public const string Venue = "VENUE";
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "table" counts as an unknown scope.
    /// </summary>
    public static readonly HashSet<string> All = new(["TABLE", "TAKEAWAY", "VENUE"], StringComparer.Ordinal);

    /// <summary>Effective read scope for legacy or explicit rows. A missing or unknown scope, or TAKEAWAY with a
    /// table, falls back on whether a table is set.</summary>
    public static string Effective(string? scope, string? tableId)
    {
        // Examples: (null,"t1") gives TABLE; ("TAKEAWAY","t1") gives TABLE; ("bogus",null) gives
        // TAKEAWAY. VENUE stays VENUE even when a table is set, matching SqlEffective.
        if (scope is null || !All.Contains(scope) || (scope == Takeaway && tableId is not null))
            return tableId is null ? Takeaway : Table;
        return scope;
    }

    /// <summary>SQL CASE producing the same effective vocabulary for the uniqueness index.</summary>
    public static string SqlEffective(string alias) =>
        $"CAST(CASE WHEN {alias}.scope IN ('TABLE','VENUE') THEN {alias}.scope "
        + $"WHEN {alias}.table_id IS NOT NULL THEN 'TABLE' ELSE 'TAKEAWAY' END AS TEXT)";
}
