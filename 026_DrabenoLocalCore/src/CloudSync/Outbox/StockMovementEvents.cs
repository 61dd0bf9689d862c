/*
 * Writes one StockMovementCreated outbox event per stock movement. EmitAsync serializes every
 * Movement field together with tenant, branch, terminal and occurrence time into a payload. It
 * wraps the payload in an OutboxEnvelope with aggregate type StockMovement and schema version 1,
 * and writes it through OutboxWriter on the caller's connection and transaction. The event id is
 * derived from a STOCKMOVE prefix and the movement id, and ignoreDuplicate is forwarded unchanged
 * to the envelope.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.CloudSync.Outbox;

/// <summary>
/// <c>StockMovementCreated</c> schema v1 envelope for a stock movement. The payload keeps
/// int64 minor units and a scaled quantity, never floating point.
/// </summary>
public static class StockMovementEvents
{
    /// <summary>
    /// Both constants are placed in every envelope that EmitAsync writes.
    /// </summary>
    public const string EventType = "StockMovementCreated";
    public const int SchemaVersion = 1;

    /// <summary>
    /// Writes the movement event to the outbox on the given connection and transaction.
    /// <paramref name="ignoreDuplicate"/> is passed on to the envelope; default false.
    /// </summary>
    public static Task EmitAsync(
        IDbConnection conn,
        IDbTransaction? tx,
        SqlDialect dialect,
        string tenantId,
        string branchId,
        string terminalId,
        Movement m,
        DateTimeOffset occurredAt,
        CancellationToken ct,
        bool ignoreDuplicate = false)
    {
        // Quantity and cost fields go into the payload as long integers. occurredAt appears both
        // here and on the envelope.
        var payload = OutboxWriter.Serialize(new
        {
            m.MovementId,
            tenantId,
            branchId,
            terminalId,
            m.WarehouseId,
            m.ProductId,
            m.VariantId,
            m.ProductName,
            m.MovementType,
            m.QuantityScaled,
            m.Unit,
            m.UnitCostMinor,
            m.TotalCostMinor,
            m.DocumentId,
            m.DocumentType,
            m.LotNo,
            m.SourceSaleId,
            m.SourceSaleLineId,
            m.ReversalOfMovementId,
            m.SourceEventId,
            m.SupplierId,
            m.ReasonCode,
            m.Note,
            m.UserId,
            occurredAt,
        });
        // The movement id serves as the aggregate id, and through Ulid.Derive it is also the
        // source of the event id.
        return OutboxWriter.WriteAsync(
            conn,
            tx,
            dialect,
            new OutboxEnvelope(
                Ulid.Derive("STOCKMOVE", m.MovementId),
                tenantId,
                branchId,
                terminalId,
                "StockMovement",
                m.MovementId,
                EventType,
                SchemaVersion,
                null,
                payload,
                occurredAt,
                null,
                null,
                ignoreDuplicate),
            ct);
    }

    /// <summary>
    /// Required fields come first. The optional ones default to null, so callers name only those
    /// they have, and they are serialized as null when absent.
    /// </summary>
    public sealed record Movement(
        string MovementId,
        string WarehouseId,
        string ProductId,
        string VariantId,
        string ProductName,
        string MovementType,
        long QuantityScaled,
        string Unit,
        long UnitCostMinor,
        long TotalCostMinor,
        string DocumentId,
        string DocumentType,
        string? LotNo = null,
        string? SourceSaleId = null,
        string? SourceSaleLineId = null,
        string? ReversalOfMovementId = null,
        string? SourceEventId = null,
        string? SupplierId = null,
        string? ReasonCode = null,
        string? Note = null,
        string? UserId = null);
}
