/*
 * Writes unified-report audit events (generate, print, reprint, failed print, export) into
 * audit_logs without any transaction. SafeLogAsync opens its own connection, stamps tenant,
 * branch, terminal and user from the scope and the time from the clock, and stores the serialized
 * details as the new value. It logs any write failure instead of throwing, so the report action
 * goes on.
 */
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Denetim olayı adları: her üretim/yazdırma/dışa aktarma
/// olayı bir denetim kaydına düşer. <c>report.unified.print_failed</c> başarısız
/// yazdırmanın izidir.
/// </summary>
public static class UnifiedReportAudit
{
    public const string Generate = "report.unified.generate";
    public const string Print = "report.unified.print";
    public const string Reprint = "report.unified.reprint";
    public const string PrintFailed = "report.unified.print_failed";
    public const string Export = "report.unified.export";

    /// <summary>
    /// TX dışında denetim (yazdırma/dışa aktarma TX açmaz).
    /// Denetim yazılamazsa hata günlüğe düşer, aksiyon yine sürer.
    /// </summary>
    public static async Task SafeLogAsync(IDbConnectionFactory factory, SqlDialect dialect,
        AuthenticatedScope scope, string action, string referenceNo, object? details, string correlationId,
        TimeProvider clock, ILogger logger, CancellationToken ct)
    {
        try
        {
            // Each call opens and disposes its own connection, separate from any connection or
            // transaction the caller holds.
            using var conn = factory.Create();
            conn.Open();
            var now = clock.GetUtcNow();
            // Postgres gets the JSON string cast to jsonb; other dialects receive the plain string
            // parameter.
            var newValueExpr = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
            // The id is a ULID built from the same timestamp stored in created_at. entity_type is
            // fixed to 'UnifiedReport', and entity_id holds the report reference number.
            await conn.ExecuteAsync(new Dapper.CommandDefinition(
                "INSERT INTO audit_logs\r\n" +
                "  (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, correlation_id, created_at)\r\n" +
                "VALUES\r\n" +
                "  (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, 'UnifiedReport', @EntityId, " + newValueExpr + ", @CorrelationId, @Now)", new
                {
                    Id = Domain.Ulid.NewUlid(now),
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    scope.UserId,
                    Action = action,
                    EntityId = referenceNo,
                    NewValue = System.Text.Json.JsonSerializer.Serialize(details, UnifiedReportJson.Options),
                    CorrelationId = correlationId,
                    Now = now,
                }, cancellationToken: ct));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception filter lets OperationCanceledException through to the caller, so only
            // other errors are logged here.
            logger.LogError(ex, "Birleşik rapor denetim kaydı yazılamadı. Action={Action} Reference={Reference}",
                action, referenceNo);
        }
    }
}
