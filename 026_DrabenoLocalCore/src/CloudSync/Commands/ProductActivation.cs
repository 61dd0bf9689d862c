/*
 * Handles the two product activation sync commands. Both handlers call the shared
 * ProductActivation.SetAsync and differ only in the isActive flag they pass. SetAsync rejects a
 * blank product id and hands the command's connection, transaction, tenant scope, expected version
 * and clock to SetProductActiveCoreAsync. It then maps the catalog result through
 * ChangeProductPriceHandler.Map.
 */
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Scale.PriceLabel;
using static Drabeno.LocalCore.CatalogEndpointRouteBuilderExtensions;

namespace Drabeno.LocalCore.CloudSync.Commands;

public sealed class DeactivateProductHandler(SqlDialect dialect) : ICommandHandler
{
    private readonly SqlDialect _dialect = dialect;

    public string CommandType => "DeactivateProduct";
    public bool RequiresExpectedVersion => true;

    public Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct) =>
        ProductActivation.SetAsync(ctx, _dialect, false, ct);
}

public sealed class ActivateProductHandler(SqlDialect dialect) : ICommandHandler
{
    private readonly SqlDialect _dialect = dialect;

    public string CommandType => "ActivateProduct";
    public bool RequiresExpectedVersion => true;

    public Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct) =>
        ProductActivation.SetAsync(ctx, _dialect, true, ct);
}

internal static class ProductActivation
{
    public static async Task<CommandOutcome> SetAsync(
        CommandContext ctx,
        SqlDialect dialect,
        bool isActive,
        CancellationToken ct
    )
    {
        // The id is read from "productId" first, then "id"; UpdateProductHandler checks the same
        // two keys in the opposite order.
        string productId = ctx.AggregateId("productId", "id");
        if (string.IsNullOrWhiteSpace(productId))
        {
            return CommandOutcome.Failed("INVALID_PAYLOAD", "productId zorunlu.", false);
        }

        // ExpectedVersion is unwrapped with the null-forgiving operator, which depends on both
        // handlers returning true from RequiresExpectedVersion.
        CatalogCoreOutcome outcome = await SetProductActiveCoreAsync(
            ctx.Connection,
            ctx.Tx,
            dialect,
            ctx.Scope,
            productId,
            isActive,
            ctx.ExpectedVersion!.Value,
            ctx.Now,
            ct
        );
        return ChangeProductPriceHandler.Map(outcome, new { productId, isActive });
    }
}
