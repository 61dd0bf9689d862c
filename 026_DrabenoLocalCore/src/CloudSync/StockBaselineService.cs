/*
 * Captures a branch's per-warehouse stock levels from stock_snapshots as a baseline and publishes
 * it through the outbox. CaptureAsync takes an in-process gate, then reads the newest earlier
 * baseline and returns it unchanged unless force is set. Otherwise it splits the ordered lines
 * into chunks and writes one StockBaselineCaptured event per chunk, followed by the
 * stock_baselines row, all in one transaction. After the commit it signals the outbox worker.
 */
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>Alınan (ya da önceden alınmış) stok tabanının özeti.</summary>
public sealed record StockBaselineResult(string BaselineId, int LineCount, int ChunkCount, DateTimeOffset CapturedAt, bool AlreadyCaptured);

/// <summary>Aynı anda ikinci bir stok tabanı alınmak istendiğinde fırlar.</summary>
public sealed class StockBaselineBusyException : Exception
{
    public StockBaselineBusyException() : base("Stok tabanı şu anda alınıyor; biraz sonra yeniden deneyin.") { }
}

/// <summary>
/// Şubenin depo bazlı stok durumunu (stock_snapshots) bir kez taban olarak alır ve parça parça
/// StockBaselineCaptured olayları olarak outbox'a yazar. force olmadan ikinci çağrı önceki tabanı döner.
/// </summary>
public sealed class StockBaselineService
{
    /// <summary>
    /// Sets the number of lines per outbox event. For example, 1,201 lines make three chunks of
    /// 500, 500 and 201.
    /// </summary>
    public const int ChunkSize = 500;
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    /// <summary>
    /// There is one permit per service instance, so overlapping captures in this process are
    /// refused rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public StockBaselineService(IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
    }

    public async Task<StockBaselineResult> CaptureAsync(string tenantId, string branchId, string? terminalId, string source,
        string? commandId, string? userId, bool force, CancellationToken ct)
    {
        // A zero timeout makes WaitAsync return false at once when another capture holds the
        // permit, and that case surfaces as StockBaselineBusyException.
        if (!await _gate.WaitAsync(0, ct)) throw new StockBaselineBusyException();
        try
        {
            using var conn = _factory.Create();
            conn.Open();
            using var tx = conn.BeginTransaction();
            var prior = await conn.QueryFirstOrDefaultAsync<BaselineRow>(new CommandDefinition(
                @"SELECT id AS Id, line_count AS LineCount, chunk_count AS ChunkCount, captured_at AS CapturedAt
                  FROM stock_baselines WHERE tenant_id=@T AND branch_id=@B ORDER BY captured_at DESC LIMIT 1",
                new { T = tenantId, B = branchId }, tx, cancellationToken: ct));
            // Without force, the latest earlier baseline wins and nothing is written. The
            // transaction only read data before it is committed.
            if (prior is not null && !force)
            {
                tx.Commit();
                // captured_at is stored as round-trip "O" text by the insert below and is parsed
                // back with AssumeUniversal. The counts come back as long and are narrowed to int.
                return new StockBaselineResult(prior.Id, (int)prior.LineCount, (int)prior.ChunkCount,
                    DateTimeOffset.Parse(prior.CapturedAt, null, System.Globalization.DateTimeStyles.AssumeUniversal), true);
            }

            var now = _clock.GetUtcNow();
            // One id serves as both the baseline id and the aggregate id for every chunk event.
            var id = Ulid.NewUlid(now);
            // Sorting by warehouse, product and variant fixes which lines land in which chunk for
            // a given stock state.
            var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
                @"SELECT warehouse_id AS WarehouseId, product_id AS ProductId, variant_id AS VariantId,
                         quantity AS Quantity, avg_unit_cost AS AvgUnitCost
                  FROM stock_snapshots WHERE tenant_id=@T AND branch_id=@B
                  ORDER BY warehouse_id, product_id, variant_id",
                new { T = tenantId, B = branchId }, tx, cancellationToken: ct))).ToList();
            // With no stock rows there are no chunks and no events. The baseline row below is
            // still written, with zero lines and zero chunks.
            var chunks = lines.Chunk(ChunkSize).ToList();
            for (var i = 0; i < chunks.Count; i++)
            {
                // Event ids are derived from the chunk index and the baseline id. chunkNo and
                // AggregateVersion are 1-based, so a three-chunk baseline emits versions 1, 2 and
                // 3, each with chunkCount 3.
                await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                    EventId: Ulid.Derive($"BASELINE:{i}", id), TenantId: tenantId, BranchId: branchId, TerminalId: terminalId,
                    AggregateType: "StockBaseline", AggregateId: id, EventType: "StockBaselineCaptured",
                    SchemaVersion: 1, AggregateVersion: i + 1,
                    PayloadJson: JsonSerializer.Serialize(new { baselineId = id, chunkNo = i + 1, chunkCount = chunks.Count, capturedAt = now, lines = chunks[i] }),
                    OccurredAt: now, CausationId: commandId), ct);
            }
            // The baseline row is inserted in the same transaction as its events. A failure
            // therefore leaves neither the row nor any chunk behind, and a retry starts from
            // nothing.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO stock_baselines (id, tenant_id, branch_id, terminal_id, source, command_id, user_id, line_count, chunk_count, captured_at)
                  VALUES (@Id, @T, @B, @Terminal, @Source, @CommandId, @UserId, @Lines, @Chunks, @Now)",
                new { Id = id, T = tenantId, B = branchId, Terminal = terminalId, Source = source, CommandId = commandId, UserId = userId,
                      Lines = (long)lines.Count, Chunks = (long)chunks.Count, Now = now.ToString("O") }, tx, cancellationToken: ct));
            tx.Commit();
            // The signal is sent after the commit, so the woken worker finds the committed events.
            OutboxWakeSignal.Current.Signal();
            return new StockBaselineResult(id, lines.Count, chunks.Count, now, false);
        }
        finally { _gate.Release(); }
    }

    private sealed class BaselineRow { public string Id { get; set; } = ""; public long LineCount { get; set; } public long ChunkCount { get; set; } public string CapturedAt { get; set; } = ""; }
    private sealed class LineRow
    {
        public string WarehouseId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string VariantId { get; set; } = "";
        public long Quantity { get; set; }
        public long AvgUnitCost { get; set; }
    }
}
