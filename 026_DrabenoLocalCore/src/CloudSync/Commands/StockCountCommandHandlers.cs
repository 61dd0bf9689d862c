/*
 * Maps cloud commands to the stock-count lifecycle: create, freeze, approve and apply. Each stage
 * calls the matching core method of StockCountEndpointRouteBuilderExtensions on the command's
 * connection and transaction. Every handler here lists StockCountModules as required, so these
 * commands depend on those modules being enabled. The id comes from "countId" or "id", and a
 * missing id ends the command with the failure that TryAggregateId supplies. Results go through
 * InventoryCommandMapping.Map, which takes a per-stage projection and the new version.
 */
using System.Text.Json;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Warehouses;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>Stok sayımı oluşturma (<c>createCountCoreAsync</c>) — <c>StockCountModules</c> zorunlu; <c>idempotency = Command.CommandId</c>.</summary>
public sealed class CreateStockCountHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public CreateStockCountHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "CreateStockCount";
    /// <summary>
    /// The same module list is repeated on all four handlers. A new stock-count handler should
    /// declare it too, to stay gated the same way.
    /// </summary>
    public IReadOnlyList<string> RequiredModules => InventoryCommandMapping.StockCountModules;
    /// <summary>
    /// Creation has no prior version. Instead, the command id is handed to the core method as the
    /// idempotency key, and the result's Duplicate flag is echoed back.
    /// </summary>
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "countId", "id")) return failure!;
        var payload = ctx.Payload;
        // Product ids are taken from "productIds" or "productId" through StrList. Either a list or
        // a single value ends up as a List for the request.
        var request = new CreateStockCountRequest(
            CommandPayload.Str(payload, "warehouseId"),
            CommandPayload.Str(payload, "scopeKind"),
            CommandPayload.Str(payload, "scopeRef"),
            CommandPayload.StrList(payload, "productIds", "productId").ToList(),
            CommandPayload.Str(payload, "note"));
        var result = await StockCountEndpointRouteBuilderExtensions.CreateCountCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, ctx.Command.CommandId, request, ctx.Now, ct);
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, documentNo = v.DocumentNo, status = v.Status, duplicate = v.Duplicate },
            v => v.Version);
    }
}

/// <summary>Stok sayımı dondurma (<c>freezeCountCoreAsync</c>) — <c>StockCountModules</c> zorunlu.</summary>
public sealed class FreezeStockCountHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public FreezeStockCountHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "FreezeStockCount";
    public IReadOnlyList<string> RequiredModules => InventoryCommandMapping.StockCountModules;
    /// <summary>
    /// Freeze, approve and apply all act on an existing count. They declare an expected version and
    /// forward ctx.ExpectedVersion to the core method.
    /// </summary>
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "countId", "id")) return failure!;
        var result = await StockCountEndpointRouteBuilderExtensions.FreezeCountCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, ctx.ExpectedVersion, ctx.Now, ct);
        // Unlike approve, the freeze response also carries the count lines from the core result.
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status, lines = v.Lines },
            v => v.Version);
    }
}

/// <summary>Stok sayımı onaylama (<c>approveCountCoreAsync</c>) — <c>StockCountModules</c> zorunlu.</summary>
public sealed class ApproveStockCountHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public ApproveStockCountHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "ApproveStockCount";
    public IReadOnlyList<string> RequiredModules => InventoryCommandMapping.StockCountModules;
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "countId", "id")) return failure!;
        var result = await StockCountEndpointRouteBuilderExtensions.ApproveCountCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, ctx.ExpectedVersion, ctx.Now, ct);
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status },
            v => v.Version);
    }
}

/// <summary>
/// Stok sayımını stoğa uygulama (<c>applyCountCoreAsync</c>) — <c>StockCountModules</c> zorunlu.
/// </summary>
public sealed class ApplyStockCountHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public ApplyStockCountHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "ApplyStockCount";
    public IReadOnlyList<string> RequiredModules => InventoryCommandMapping.StockCountModules;
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "countId", "id")) return failure!;
        var result = await StockCountEndpointRouteBuilderExtensions.ApplyCountCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, ctx.ExpectedVersion, ctx.Now, ct);
        // Apply returns the most detail of the four stages. This includes the adjusted lines, the
        // total variance cost and the ids of the stock movements the core method produced.
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status, lines = v.Lines, adjustedLines = v.AdjustedLines, totalVarianceCost = v.TotalVarianceCost, movementIds = v.MovementIds },
            v => v.Version);
    }
}
