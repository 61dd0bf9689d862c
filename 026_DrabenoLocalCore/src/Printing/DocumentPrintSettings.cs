/*
 * Reads and writes per-tenant, per-branch switches that turn printing of a document type on or
 * off, stored in document_print_settings keyed by document code. A code counts as enabled unless a
 * row for it has enabled=0. Catalog entries marked Locked are reported enabled without any query.
 * EnsureEnabledAsync turns a disabled answer into DocumentPrintDisabledException,
 * LoadDisabledAsync returns the whole disabled set, and SaveAsync upserts one row per code.
 */
namespace Drabeno.LocalCore.Printing;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Data;

/// <summary>Şube-bazlı belge yazdırma ayarlarını uygulayan servis. Bir belge için kapalı kayıt yoksa
/// AÇIK kabul edilir; kilitli belgeler (MALI_FIS) her zaman açıktır. Kapatılmış bir belge istenirse
/// <see cref="DocumentPrintDisabledException"/> fırlatılır.</summary>
public static class DocumentPrintSettings
{
    /// <summary>
    /// Codes unknown to the catalog are not treated as locked, so they are still checked against
    /// the table.
    /// </summary>
    public static async Task<bool> IsEnabledAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        string branchId, string code, CancellationToken ct)
    {
        var def = DocumentPrintCatalog.Find(code);
        if (def is { Locked: true }) return true;

        // Counting rows instead of reading a single flag means any disabled row is enough. No row,
        // or only rows with enabled=1, leaves the document on.
        var disabledCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM document_print_settings
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND document_code=@Code AND enabled=0",
            new { TenantId = tenantId, BranchId = branchId, Code = code }, tx, cancellationToken: ct));

        return disabledCount == 0;
    }

    /// <summary>Kendi bağlantısını açıp kapatan okuma yardımcısı.</summary>
    public static async Task<bool> IsEnabledAsync(IDbConnectionFactory factory, string tenantId, string branchId,
        string code, CancellationToken ct)
    {
        // The connection is disposed when the method returns, and no transaction is used, so
        // uncommitted changes on another connection may not be visible.
        using var conn = factory.Create();
        conn.Open();
        return await IsEnabledAsync(conn, null, tenantId, branchId, code, ct);
    }

    /// <summary>Basım akışının BAŞINDA çağrılır — izinli değilse basım başlamadan durur.</summary>
    public static async Task EnsureEnabledAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        string branchId, string code, CancellationToken ct)
    {
        // Throws only after the lookup has finished, so the exception's message is built from the
        // catalog label of the given code.
        if (!await IsEnabledAsync(conn, tx, tenantId, branchId, code, ct))
            throw new DocumentPrintDisabledException(code);
    }

    public static async Task<IReadOnlySet<string>> LoadDisabledAsync(IDbConnection conn, string tenantId,
        string branchId, CancellationToken ct, IDbTransaction? tx = null)
    {
        // Yalnız katalogda bilinen ve kilitsiz kodlar döner.
        var rows = await conn.QueryAsync<string>(new CommandDefinition(
            @"SELECT document_code FROM document_print_settings
 WHERE tenant_id=@TenantId AND branch_id=@BranchId AND enabled=0",
            new { TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
        // Dropping locked and unknown codes keeps this set consistent with IsEnabledAsync. A
        // stored disabled row for MALI_FIS or for an unlisted code never appears here.
        return rows.Where(c => DocumentPrintCatalog.Find(c) is { Locked: false }).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// An empty dictionary writes nothing. Codes are not checked against the catalog here, but a
    /// locked code saved as disabled still reads as enabled.
    /// </summary>
    public static async Task SaveAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId,
        IReadOnlyDictionary<string, bool> values, string? userId, DateTimeOffset now, CancellationToken ct)
    {
        // Runs one statement per entry, awaited in sequence. Passing a transaction makes the batch
        // commit or roll back together; otherwise earlier rows stay written if a later one fails.
        foreach (var (code, enabled) in values)
        {
            // The ON CONFLICT clause needs a unique key over tenant_id, branch_id and
            // document_code. An existing row has its flag, time and user overwritten, and enabled
            // is stored as 1 or 0.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO document_print_settings (tenant_id, branch_id, document_code, enabled, updated_at, updated_by_user_id)
VALUES (@TenantId, @BranchId, @Code, @Enabled, @Now, @UserId)
ON CONFLICT (tenant_id, branch_id, document_code) DO UPDATE SET
    enabled=excluded.enabled, updated_at=excluded.updated_at, updated_by_user_id=excluded.updated_by_user_id",
                new { TenantId = tenantId, BranchId = branchId, Code = code, Enabled = enabled ? 1 : 0, Now = now, UserId = userId }, tx, cancellationToken: ct));
        }
    }
}
