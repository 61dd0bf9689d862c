/*
 * Runs cloud purchase-order commands through the same core methods the local endpoints use, on the
 * command's own connection and transaction. Each handler resolves the order id, builds any request
 * from the JSON payload, and calls the core method with the tenant scope and the command clock. It
 * then passes the result to InventoryCommandMapping.Map along with a response projection and a
 * version selector. Create needs no expected version, while send and cancel declare one and
 * forward it.
 */
using System.Text.Json;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Warehouses;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>Satın alma siparişi oluşturma (<c>createOrderCoreAsync</c>); <c>idempotency = Command.CommandId</c>.</summary>
public sealed class CreatePurchaseOrderHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public CreatePurchaseOrderHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "CreatePurchaseOrder";
    /// <summary>
    /// A new order has no earlier version to compare against. The command id is passed as the
    /// idempotency key instead, and the core result's Duplicate flag is copied into the response.
    /// </summary>
    public bool RequiresExpectedVersion => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // The id is read from "orderId" or "id". If neither gives a usable id, the failure from
        // TryAggregateId is returned unchanged before anything is written.
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "orderId", "id")) return failure!;
        var payload = ctx.Payload;
        // The supplier is read from "supplierCariId", with "supplierId" as the fallback. A line
        // without a quantity is sent with 0, while a missing unitCost stays null.
        var request = new CreatePurchaseOrderRequest(
            CommandPayload.Str(payload, "warehouseId"),
            CommandPayload.Str(payload, "supplierCariId") ?? CommandPayload.Str(payload, "supplierId"),
            CommandPayload.Str(payload, "expectedAt"),
            CommandPayload.Str(payload, "note"),
            CommandPayload.Objects(payload, "lines")
                .Select(l => new CreatePurchaseOrderLineRequest(
                    CommandPayload.Str(l, "productId"),
                    CommandPayload.Str(l, "variantId"),
                    CommandPayload.Long(l, "quantity").GetValueOrDefault(),
                    CommandPayload.Long(l, "unitCost")))
                .ToList());
        var result = await PurchaseOrderEndpointRouteBuilderExtensions.CreateOrderCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, ctx.Command.CommandId, request, ctx.Now, ct);
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, documentNo = v.DocumentNo, status = v.Status, duplicate = v.Duplicate },
            v => v.Version);
    }
}

/// <summary>Satın alma siparişi gönderme (<c>sendOrderCoreAsync</c>).</summary>
public sealed class SendPurchaseOrderHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public SendPurchaseOrderHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "SendPurchaseOrder";
    /// <summary>
    /// Send changes an existing order, so ctx.ExpectedVersion is forwarded for the core method to
    /// compare against the stored version.
    /// </summary>
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "orderId", "id")) return failure!;
        var result = await PurchaseOrderEndpointRouteBuilderExtensions.SendOrderCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, ctx.ExpectedVersion, ctx.Now, ct);
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status },
            v => v.Version);
    }
}

/// <summary>Satın alma siparişi iptal etme (<c>cancelOrderCoreAsync</c>); <c>reason</c> payload'dan.</summary>
public sealed class CancelPurchaseOrderHandler : ICommandHandler
{
    private readonly SqlDialect _dialect;
    public CancelPurchaseOrderHandler(SqlDialect dialect) => _dialect = dialect;

    public string CommandType => "CancelPurchaseOrder";
    public bool RequiresExpectedVersion => true;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        if (!InventoryCommandMapping.TryAggregateId(ctx, out var id, out var failure, "orderId", "id")) return failure!;
        // The reason is read straight from the payload and is null when absent.
        var result = await PurchaseOrderEndpointRouteBuilderExtensions.CancelOrderCoreAsync(
            ctx.Connection, ctx.Tx, _dialect, ctx.Scope, id!, CommandPayload.Str(ctx.Payload, "reason"), ctx.ExpectedVersion, ctx.Now, ct);
        return InventoryCommandMapping.Map(result,
            v => new { id = v.Id, status = v.Status },
            v => v.Version);
    }
}
