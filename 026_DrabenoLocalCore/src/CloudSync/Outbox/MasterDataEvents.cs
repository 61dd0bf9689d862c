/*
 * Writes master-data change events to the outbox. EmitAsync wraps a payload in an OutboxEnvelope
 * and passes it to OutboxWriter. RepublishBranchAsync forces a fresh branch event by bumping the
 * branch's row_version, then reading and emitting the branch.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>
/// Master-data entity-event konvansiyonu.
///
/// `AggregateVersion` mutatif tablonun `row_version` değeridir. Olay kimliği olay tipi,
/// sürüm ve aggregate kimliğinden türetilir.
///
/// Entity-event olayları IgnoreDuplicate:true ile yazılır; aynı olay ikinci kez sessizce atlanır.
/// </summary>
public static class MasterDataEvents
{
    /// <summary>Entity-event'i outbox'a yaz; aggregate_version=row_version.</summary>
    public static Task EmitAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId,
        string aggregateType, string aggregateId, string eventType,
        long aggregateVersion, object payload,
        DateTimeOffset occurredAt, CancellationToken ct, int schemaVersion = 1)
        => OutboxWriter.WriteAsync(
            conn, tx, dialect,
            new OutboxEnvelope(
                EventId: Ulid.Derive($"{eventType}:{aggregateVersion}", aggregateId),
                TenantId: tenantId, BranchId: branchId, TerminalId: terminalId,
                AggregateType: aggregateType, AggregateId: aggregateId,
                EventType: eventType, SchemaVersion: schemaVersion,
                AggregateVersion: aggregateVersion,
                PayloadJson: OutboxWriter.Serialize(payload),
                OccurredAt: occurredAt, CorrelationId: null,
                IgnoreDuplicate: true),
            ct);

    /// <summary>Branch güncellemesini yeniden-yayımla — GeneralSettingsService.SaveBranchGroupingAsync.</summary>
    public static async Task<bool> RepublishBranchAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        string tenantId, string branchId, string terminalId,
        DateTimeOffset now, CancellationToken ct)
    {
        // The version bump must come before the read. An unchanged row_version would feed the same
        // event type and version into Ulid.Derive, and the duplicate-ignoring write would skip the
        // republished event. With row_version 4, this yields 5, and the event id is derived from
        // "BranchUpserted:5" and the branch id.
        int updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE branches SET row_version=row_version+1, updated_at=@Now " +
            "WHERE id=@BranchId AND tenant_id=@TenantId",
            new { BranchId = branchId, TenantId = tenantId, Now = now }, tx, cancellationToken: ct));
        // No row for this tenant and branch id means there is nothing to republish.
        if (updated == 0) return false;
        var data = await MasterDataPayloads.BranchAsync(conn, tx, dialect, tenantId, branchId, ct);
        // Returning false here happens after the version bump has already run inside the
        // transaction, so the caller decides whether to roll back.
        if (data is null) return false;
        await EmitAsync(
            conn, tx, dialect, tenantId, branchId, terminalId,
            "Branch", branchId, "BranchUpserted",
            aggregateVersion: data.Value.Version, payload: data.Value.Payload,
            occurredAt: now, ct: ct);
        // True only when both the bump and the event write call went through.
        return true;
    }
}
