/*
 * Writes one audit_logs row for each report export attempt, recording the caller's scope, the
 * filtered range, the format, success, file size and duration. LogAsync opens its own connection
 * and transaction from the factory rather than taking one from the caller. It serializes the
 * payload to JSON and binds it as jsonb on Postgres.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Export;

/// <summary>
/// Rapor export denetim kaydı (audit_logs).
///
/// <para>action = report.export. new_value JSON: { format, success, fileSizeBytes, durationMs,
/// fromUtc, toUtc, cashierId, shiftId }.</para>
/// </summary>
public static class ReportExportAuditLogger
{
    public static async Task LogAsync(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        string format,
        bool success,
        long? fileSizeBytes,
        long durationMs,
        string correlationId,
        TimeProvider clock,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        // One timestamp seeds the ULID id and fills created_at, so both agree.
        var now = clock.GetUtcNow();
        // The entity id is the range's two round-trip (O) timestamps joined by an underscore.
        var entityId = $"{filter.FromUtc:O}_{filter.ToUtc:O}";
        var payloadJson = JsonSerializer.Serialize(new
        {
            format,
            success,
            fileSizeBytes,
            durationMs,
            fromUtc = filter.FromUtc,
            toUtc = filter.ToUtc,
            cashierId = filter.CashierId,
            shiftId = filter.ShiftId
        });
        // Postgres needs the JSON text cast to jsonb for new_value, while other dialects take the
        // string unchanged.
        var paramRef = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO audit_logs
 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
  new_value, correlation_id, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'report.export', 'DetailedReport', @EntityId,
  " + paramRef + @", @CorrelationId, @Now)",
            new
            {
                Id = Drabeno.LocalCore.Domain.Ulid.NewUlid(now),
                scope.TenantId,
                scope.BranchId,
                scope.TerminalId,
                scope.UserId,
                EntityId = entityId,
                NewValue = payloadJson,
                CorrelationId = correlationId,
                Now = now
            },
            tx,
            cancellationToken: ct));
        // Without this commit, disposing the transaction at scope exit rolls the insert back.
        tx.Commit();
    }
}
