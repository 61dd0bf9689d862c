using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Enrutado de los INFO-POINTS de un producto al momento de cobro: consultas de las impresoras
/// destino y decisión pura de la agrupación por impresora.
/// </summary>
internal static class PreparationInfoRouting
{
    internal sealed record Line(string LineId, string ProductId, string? PrimaryPrinterId);

    /// <summary>Indica si la sucursal tiene activados los info-points de preparación.</summary>
    internal static async Task<bool> IsEnabledAsync(IDbConnection conn, IDbTransaction? tx,
        SqlDialect dialect, string branchId, CancellationToken ct)
    {
        var on = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT " + dialect.BoolAsInt("preparation_info_points_enabled") +
            " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        // A branch with no settings row yields null, so it counts as disabled, like 0.
        return on == 1;
    }

    /// <summary>
    /// Impresoras de INFO-POINTS por producto: los custom se usan tal cual y los inherit
    /// resuelven a SU categoría. Filtra impresoras vivas de la sucursal (active ∧ ¬deleted) con
    /// la misma definición de "elegible".
    /// </summary>
    internal static async Task<Dictionary<string, List<string>>> LoadInfoPrintersAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        IEnumerable<string> productIds, CancellationToken ct)
    {
        // Duplicate ids are dropped before the IN list; with no ids the query is skipped.
        var ids = productIds.Distinct(StringComparer.Ordinal).ToList();
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (ids.Count == 0) return result;
        // A custom product uses its own info points and an inherit product uses its category's. A
        // product in any other mode gets no printers.
        var sql = $"""
            SELECT p.id AS ProductId, ip.printer_profile_id AS PrinterId
              FROM products p
              JOIN product_preparation_info_points ip ON ip.product_id=p.id
              JOIN printer_profiles pp ON pp.id=ip.printer_profile_id
             WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.preparation_info_mode='custom'
               AND pp.branch_id=@BranchId AND pp.is_active AND pp.deleted_at IS NULL
               AND {PreparationPrintingEndpointExtensions.PreparationEligibleSql("pp")}
            UNION ALL
            SELECT p.id AS ProductId, cp.printer_profile_id AS PrinterId
              FROM products p
              JOIN category_preparation_info_points cp ON cp.category_id=p.category_id
              JOIN printer_profiles pp ON pp.id=cp.printer_profile_id
             WHERE p.tenant_id=@TenantId AND p.id IN @Ids AND p.preparation_info_mode='inherit'
               AND pp.branch_id=@BranchId AND pp.is_active AND pp.deleted_at IS NULL
               AND {PreparationPrintingEndpointExtensions.PreparationEligibleSql("pp")}
            """;
        var rows = await conn.QueryListSafeAsync<InfoPointRow>(new CommandDefinition(sql,
            new { TenantId = tenantId, BranchId = branchId, Ids = ids }, tx, cancellationToken: ct));
        foreach (var r in rows)
        {
            if (!result.TryGetValue(r.ProductId, out var list))
                result[r.ProductId] = list = [];
            // Each product's printer list is kept free of repeats, in first-seen order.
            if (!list.Contains(r.PrinterId, StringComparer.Ordinal)) list.Add(r.PrinterId);
        }
        return result;
    }

    /// <summary>
    /// DECISIÓN PURA del enrutado. Por cada línea, sus impresoras info-point = las del producto
    /// menos la propia de la línea, y solo hacia impresoras que ya reciben comanda en este ticket.
    /// La agrupación resultante es POR IMPRESORA y solo con líneas que de verdad llevan info hacia
    /// esa impresora.
    /// </summary>
    internal static Dictionary<string, List<string>> Place(
        IReadOnlyList<Line> lines, IReadOnlyDictionary<string, List<string>> infoPrintersByProduct)
    {
        var plan = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (infoPrintersByProduct.Count == 0) return plan;
        // Eligible printers are those some line in this ticket already prints to. A line with a
        // null primary printer adds none here, but its own info can still be routed.
        var eligible = lines.Where(l => l.PrimaryPrinterId is not null)
            .Select(l => l.PrimaryPrinterId!).ToHashSet(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            if (!infoPrintersByProduct.TryGetValue(line.ProductId, out var infos)) continue;
            // Example: line A (primary K1, info K1,K2,K3) and line B (primary K2) give eligible
            // {K1,K2}. A goes to K2 only, since K1 is its own and K3 has no ticket. The plan is
            // {K2:[A]}.
            foreach (var p in infos)
            {
                if (string.Equals(p, line.PrimaryPrinterId, StringComparison.Ordinal)) continue; // ya es
                if (!eligible.Contains(p)) continue; // sin comanda en el ticket → no
                if (!plan.TryGetValue(p, out var l)) plan[p] = l = [];
                l.Add(line.LineId);
            }
        }
        return plan;
    }

    /// <summary>Nombres de las impresoras de destino.</summary>
    internal static async Task<Dictionary<string, string>> LoadPrinterNamesAsync(
        IDbConnection conn, IDbTransaction? tx, IEnumerable<string> printerIds, CancellationToken ct)
    {
        var ids = printerIds.Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) return new Dictionary<string, string>(StringComparer.Ordinal);
        var rows = await conn.QueryListSafeAsync<PrinterNameRow>(new CommandDefinition(
            "SELECT id AS Id, name AS Name FROM printer_profiles WHERE id IN @Ids",
            new { Ids = ids }, tx, cancellationToken: ct));
        // Ids with no printer_profiles row are missing from the result, so callers must handle a
        // missing name.
        return rows.ToDictionary(r => r.Id, r => r.Name, StringComparer.Ordinal);
    }

    private sealed record InfoPointRow(string ProductId, string PrinterId);

    private sealed record PrinterNameRow(string Id, string Name);
}
