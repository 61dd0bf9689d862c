/*
 * Maps cloud commands for shipping, receiving and cancelling a stock transfer onto the core
 * methods of StockTransferEndpointRouteBuilderExtensions, on the command's connection and
 * transaction. All three act on an existing transfer, so each declares an expected version and
 * forwards ctx.ExpectedVersion. The transfer id comes from "transferId" or "id". If it is missing,
 * the handler returns the failure from TryAggregateId before any core call. Results go through
 * InventoryCommandMapping.Map, which takes a per-command projection and the new version.
 */
using System.Text.Json;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Warehouses;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>Stok transferi sevk (<c>shipTransferCoreAsync</c>).</summary>
public sealed class ShipStockTransferHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public ShipStockTransferHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "ShipStockTransfer";
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // Shipping takes no payload fields, only the id and the expected version. Its response
        // includes the stock movement ids the core method returned.
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "transferId", "id")) return failure!;
        var result = await StockTransferEndpointRouteBuilderExtensions.ShipTransferCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, ctx.ExpectedVersion, ctx.Now, ct);
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status, lines = v.Lines, movementIds = v.MovementIds },
            v => v.Version);
    }
}

/// <summary>Stok transferi teslim alma (<c>receiveTransferCoreAsync</c>).</summary>
public sealed class ReceiveStockTransferHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public ReceiveStockTransferHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "ReceiveStockTransfer";
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "transferId", "id")) return failure!;
        var payload = ctx.Payload;
        // Each received line names its transfer line by "lineId". A missing receivedQuantity stays
        // null rather than becoming 0, unlike the purchase-order line quantity.
        var request = new ReceiveStockTransferRequest(
            CommandPayload.Objects(payload, "lines")
                .Select(l => new ReceiveStockTransferLineRequest(CommandPayload.Str(l, "lineId"), CommandPayload.Long(l, "receivedQuantity")))
                .ToList(),
            CommandPayload.Str(payload, "note"));
        var result = await StockTransferEndpointRouteBuilderExtensions.ReceiveTransferCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, request, ctx.ExpectedVersion, ctx.Now, ct);
        // Shortfall lines from the core result are passed through, so the caller can see lines
        // that were received short.
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status, lines = v.Lines, shortfallLines = v.ShortfallLines, movementIds = v.MovementIds },
            v => v.Version);
    }
}

/// <summary>Stok transferini iptal etme (<c>cancelTransferCoreAsync</c>).</summary>
public sealed class CancelStockTransferHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public CancelStockTransferHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "CancelStockTransfer";
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "transferId", "id")) return failure!;
        // The reason may be null when the payload has none. It is wrapped in the request as is.
        var request = new CancelStockTransferRequest(CommandPayload.Str(ctx.Payload, "reason"));
        var result = await StockTransferEndpointRouteBuilderExtensions.CancelTransferCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, request, ctx.ExpectedVersion, ctx.Now, ct);
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status, movementIds = v.MovementIds },
            v => v.Version);
    }
}
