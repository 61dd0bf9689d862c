/*
 * Handles the database side of queuing preparation labels, all on the caller's connection and
 * transaction. It picks a label printer from the product or category mode and reads whether the
 * branch has preparation tickets enabled. It also confirms that the target printer profile exists
 * and is active. It then inserts a pending job, and duplicates are dropped by the dedupe key. A
 * newly queued job is reported to PreparationLabelRuntime only when a row was actually inserted.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Labels.PreparationLabels;

/// <summary>
/// Now is written to both created_at and updated_at.
/// </summary>
internal sealed record PreparationLabelJobInsert(string Id, string TenantId, string BranchId,
    string TerminalId, string SaleId, string CheckId, string DedupeKey, string PrinterId,
    string PayloadJson, int LabelCount, bool IsReprint, DateTimeOffset Now);

internal static class PreparationLabelStore
{
    /// <summary>
    /// Resuelve la impresora de rótulos. <b>Modo</b>: <c>'printer'</c> usa la del producto;
    /// <c>'inherit'</c> usa la de la categoría; cualquier otro modo (<c>NULL</c> / vacío /
    /// desconocido) devuelve null. Un id vacío o en blanco también devuelve null.
    /// </summary>
    public static string? ResolveLabelPrinterId(string? mode, string? productLabelPrinterId, string? categoryLabelPrinterId)
        => mode switch
        {
            "printer" => Blank(productLabelPrinterId),
            "inherit" => Blank(categoryLabelPrinterId),
            _ => null
        };

    /// <summary>
    /// With no settings row for the branch, the subquery yields NULL and COALESCE returns 1, so
    /// preparation counts as enabled by default. BoolAsInt lets the stored flag be read as an
    /// integer whatever the dialect.
    /// </summary>
    public static async Task<bool> IsPreparationEnabledAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        string branchId, CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
            SELECT COALESCE(
                     (SELECT {dialect.BoolAsInt("preparation_ticket_enabled")}
                        FROM branch_restaurant_settings WHERE branch_id=@BranchId),
                     1)
            """,
            new { BranchId = branchId }, tx, cancellationToken: ct));
        return raw != 0;
    }

    /// <summary>A non-existent/inactive profile would produce a never-draining queue row,
    /// so the caller treats false as unavailable.</summary>
    public static async Task<bool> PrinterAvailableAsync(IDbConnection conn, IDbTransaction tx, string tenantId,
        string branchId, string printerId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM label_printer_profiles
             WHERE id=@PrinterId AND tenant_id=@TenantId AND (branch_id IS NULL OR branch_id=@BranchId)
               AND deleted_at IS NULL AND is_active=1
            """,
            new { PrinterId = printerId, TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct)) > 0;

    /// <summary>
    /// Every new job starts as PENDING, with printed_count and attempts at 0. IsReprint is stored
    /// as 1 or 0. A second insert with the same tenant, dedupe key and printer affects no rows and
    /// returns false, instead of raising an error.
    /// </summary>
    public static async Task<bool> InsertAsync(IDbConnection conn, IDbTransaction tx, PreparationLabelJobInsert job,
        CancellationToken ct)
    {
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO preparation_label_jobs
             (id, tenant_id, branch_id, terminal_id, sale_id, check_id, dedupe_key, printer_profile_id, payload_json,
              label_count, printed_count, status, attempts, is_reprint, created_at, updated_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @SaleId, @CheckId, @DedupeKey, @PrinterId, @PayloadJson,
              @LabelCount, 0, 'PENDING', 0, @IsReprint, @Now, @Now)
            ON CONFLICT (tenant_id, dedupe_key, printer_profile_id) DO NOTHING
            """,
            new
            { job.Id, job.TenantId, job.BranchId, job.TerminalId, job.SaleId, job.CheckId, job.DedupeKey,
              job.PrinterId, job.PayloadJson, job.LabelCount, IsReprint = job.IsReprint ? 1 : 0, job.Now },
            tx, cancellationToken: ct));
        // NoteQueued is called only for a real insert, so a suppressed duplicate does not signal
        // new work.
        if (n > 0) PreparationLabelRuntime.NoteQueued();
        return n > 0; // el ON CONFLICT silencia dupes → 0
    }

    /// <summary>
    /// Treats null, empty and whitespace-only ids alike, so ResolveLabelPrinterId returns null for
    /// them.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
