/*
 * Decides which printer profile a sale label is sent to for a given tenant and branch.
 * ResolveAsync first checks a configured printer through ExistsAsync, which counts active,
 * non-deleted rows in the receipt or label profile table depending on the kind. If that printer is
 * not found, ResolveAsync falls back to a default row in the label profile table.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Satış etiketi baskı kaynağının seçimi. <c>printer_profiles</c>
/// fiş profilleridir; <c>label_printer_profiles</c> etiket yazıcılarıdır.</summary>
public static class SaleLabelPrinterResolver
{
    public static async Task<bool> ExistsAsync(IDbConnection conn, string tenantId, string branchId,
        string? printerId, string printerKind, CancellationToken ct)
    {
        // Receipt profiles must match the branch exactly.
        const string sqlReceipt = @"SELECT COUNT(*) FROM printer_profiles
 WHERE id=@PrinterId AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND is_active=1";
        // A label profile with a null branch_id applies to every branch of the tenant.
        const string sqlLabel = @"SELECT COUNT(*) FROM label_printer_profiles
 WHERE id=@PrinterId AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId) AND deleted_at IS NULL AND is_active=1";
        // Any printerKind other than "RECEIPT" is checked against the label table.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            printerKind == "RECEIPT" ? sqlReceipt : sqlLabel,
            new { PrinterId = printerId, TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>Yapılandırılmış yazıcı mevcut ve etkinse o kullanılır; değilse LABEL kaynağındaki
    /// varsayılana düşülür. O da yoksa null.</summary>
    public static async Task<(string PrinterId, string PrinterKind)?> ResolveAsync(
        IDbConnection conn, string tenantId, string? branchId,
        string? configuredId, string? configuredKind, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(configuredId))
        {
            // The comparison is case-sensitive, so null, "label" or "receipt" all become LABEL.
            var kind = configuredKind is "RECEIPT" ? "RECEIPT" : "LABEL";
            // If branchId is null, @BranchId binds NULL and branch_id=@BranchId never matches in
            // SQL. A receipt profile is then never found, and only tenant-wide label profiles
            // match.
            if (await ExistsAsync(conn, tenantId, branchId!, configuredId, kind, ct)) return (configuredId, kind);
        }

        // The CASE gives branch-specific defaults 0 and tenant-wide ones 1, so a branch default
        // wins. Among equals the oldest created_at is chosen, and LIMIT 1 keeps a single id.
        const string sql = @"SELECT id FROM label_printer_profiles
 WHERE tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId)
   AND deleted_at IS NULL AND is_active=1 AND is_default=1
 ORDER BY CASE WHEN branch_id IS NULL THEN 1 ELSE 0 END, created_at
 LIMIT 1";
        var id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql,
            new { TenantId = tenantId, BranchId = branchId }, cancellationToken: ct));
        // The fallback result always carries the kind LABEL.
        return id is null ? null : (id, "LABEL");
    }
}
