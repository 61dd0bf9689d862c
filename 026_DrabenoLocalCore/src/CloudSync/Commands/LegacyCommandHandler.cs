/*
 * Runs a legacy command type through StoreCommandExecutor and reduces its string outcome to a
 * CommandOutcome. The executor gets the raw PayloadJson rather than the parsed payload, along with
 * the scope and command id; the context's connection and transaction are not used.
 */
namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Eski <see cref="StoreCommandExecutor"/> gövdesini aynen çalıştırıp
/// <see cref="ICommandHandler"/> üzerinden sunan sarmalayıcı. APPLIED dışındaki durumlar
/// <c>LEGACY_</c> önekiyle başarısız sayılır.
/// </summary>
public sealed class LegacyCommandHandler : ICommandHandler
{
    /// <summary>
    /// Each instance serves the single type given to its constructor.
    /// </summary>
    public static readonly string[] LegacyTypes = { "price_change", "bulk_price_change", "stock_entry" };

    private readonly StoreCommandExecutor _executor;

    public LegacyCommandHandler(StoreCommandExecutor executor, string commandType)
    {
        _executor = executor;
        CommandType = commandType;
    }

    public string CommandType { get; }

    public bool RequiresExpectedVersion => false;

    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        var result = await _executor.ExecuteAsync(
            CommandType, ctx.Command.PayloadJson, ctx.Scope, ct, ctx.Command.CommandId);

        // Only the exact outcome APPLIED succeeds. Any other outcome X becomes LEGACY_X, and the
        // executor's message is kept.
        return result.Outcome == "APPLIED"
            ? CommandOutcome.Applied(new { detail = result.Message })
            : CommandOutcome.Failed("LEGACY_" + result.Outcome, result.Message);
    }
}
