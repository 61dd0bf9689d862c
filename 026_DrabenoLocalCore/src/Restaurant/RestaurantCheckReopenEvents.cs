/*
 * Loads one completed check reopen for a tenant, together with its check's number, type and
 * business date and the names of the tables it moved from and to. It maps that row into a
 * RestaurantCheckReopenedV1 payload and passes it to MasterDataEvents.EmitAsync. Both steps run on
 * the caller's connection and transaction. If no matching completed row exists, nothing is
 * emitted.
 */
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Payloads;

namespace Drabeno.LocalCore.Restaurant;

public static class RestaurantCheckReopenEvents
{
    public static async Task EmitAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
                                       string tenantId, string traceId, DateTimeOffset now, CancellationToken ct)
    {
        // The LEFT JOINs keep the reopen row even when its check or tables are missing, and those
        // columns then come back null. The dialect renders the timestamps as text, so they bind to
        // the string fields of TraceRow.
        var t = await conn.QuerySingleOrDefaultAsync<TraceRow>(new CommandDefinition(
            $@"SELECT x.id AS Id, x.branch_id AS BranchId, x.terminal_id AS TerminalId, x.check_id AS CheckId, c.check_no AS CheckNo,
       c.check_type AS CheckType, x.method AS Method, x.original_sale_id AS OriginalSaleId, x.original_total AS OriginalTotal,
       x.return_id AS ReturnId, x.fiscal_cancel_document_no AS FiscalCancelDocumentNo, x.new_check_id AS NewCheckId,
       x.reason_code AS ReasonCode, x.reason AS Reason, x.from_table_id AS FromTableId, ft.name AS FromTableName,
       x.to_table_id AS ToTableId, tt.name AS ToTableName, x.user_id AS UserId,
       {dialect.TimestampAsText("c.business_date")} AS BusinessDate,
       {dialect.TimestampAsText("x.original_closed_at")} AS ClosedAt,
       {dialect.TimestampAsText("x.completed_at")} AS CompletedAt
  FROM restaurant_check_reopens x
  LEFT JOIN restaurant_checks c ON c.id = x.check_id
  LEFT JOIN restaurant_tables ft ON ft.id = x.from_table_id
  LEFT JOIN restaurant_tables tt ON tt.id = x.to_table_id
 WHERE x.id=@Id AND x.tenant_id=@TenantId AND x.status='Completed'",
            new { Id = traceId, TenantId = tenantId }, transaction: tx, cancellationToken: ct));

        // A wrong id, another tenant, or a status other than 'Completed' ends here silently.
        if (t is null) return;
        // The user id "system" and an empty terminal id become null. BusinessDate keeps only its
        // first 10 characters, so a 19-character value is cut to 10, while shorter values and null
        // pass unchanged.
        var p = new RestaurantCheckReopenedV1
        {
            ReopenId = t.Id,
            CheckId = t.CheckId,
            CheckNo = t.CheckNo,
            CheckType = t.CheckType,
            Method = t.Method,
            OriginalSaleId = t.OriginalSaleId,
            OriginalTotalMinor = t.OriginalTotal,
            ReturnId = t.ReturnId,
            FiscalCancelDocumentNo = t.FiscalCancelDocumentNo,
            NewCheckId = t.NewCheckId,
            ReasonCode = t.ReasonCode,
            Reason = t.Reason,
            FromTableId = t.FromTableId,
            FromTableName = t.FromTableName,
            ToTableId = t.ToTableId,
            ToTableName = t.ToTableName,
            ActorUserId = t.UserId == "system" ? null! : t.UserId,
            TerminalId = string.IsNullOrEmpty(t.TerminalId) ? null! : t.TerminalId,
            BusinessDate = t.BusinessDate is { Length: >= 10 } bd ? bd[..10] : t.BusinessDate,
            ClosedAt = t.ClosedAt,
            ReopenedAt = t.CompletedAt,
        };

        // The terminal id follows the same empty-to-null rule. The reopen id serves as the entity
        // id, with event version 1.
        await MasterDataEvents.EmitAsync(conn, tx, dialect, tenantId, t.BranchId,
            string.IsNullOrEmpty(t.TerminalId) ? null! : t.TerminalId, "RestaurantCheckReopen", t.Id,
            "RestaurantCheckReopened", 1, p, now, ct);
    }

    /// <summary>
    /// Dapper fills this record by matching the SQL aliases, so renaming a parameter needs the same
    /// alias change. OriginalTotal is nullable.
    /// </summary>
    private sealed record TraceRow(string Id, string BranchId, string TerminalId, string CheckId, string CheckNo, string CheckType, string Method,
                                   string OriginalSaleId, long? OriginalTotal, string ReturnId, string FiscalCancelDocumentNo, string NewCheckId,
                                   string ReasonCode, string Reason, string FromTableId, string FromTableName, string ToTableId, string ToTableName,
                                   string UserId, string BusinessDate, string ClosedAt, string CompletedAt);
}
