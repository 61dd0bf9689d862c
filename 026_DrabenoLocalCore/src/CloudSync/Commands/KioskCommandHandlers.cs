using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Kiosk;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// Kiosk terminali servis dışı bırakma (<c>KioskSetOutOfService</c>).
/// <see cref="KioskAdminService.SetOutOfServiceAsync"/> ile hedef terminale uygulanır.
/// <c>RequiresSerializableTransaction</c> false.
/// </summary>
public sealed class KioskSetOutOfServiceHandler : ICommandHandler
{
    private readonly KioskAdminService _admin;
    private readonly ILogger<KioskSetOutOfServiceHandler> _log;

    public KioskSetOutOfServiceHandler(KioskAdminService admin, ILogger<KioskSetOutOfServiceHandler> log)
    {
        _admin = admin;
        _log = log;
    }

    public string CommandType => "KioskSetOutOfService";
    public bool RequiresExpectedVersion => false;
    /// <summary>
    /// Neither kiosk handler touches ctx.Connection or ctx.Tx, so no serializable transaction is
    /// requested.
    /// </summary>
    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // Varsayılan: forced=true.
        var forced = CommandPayload.Bool(ctx.Payload, "forced") ?? true;
        var scope = ScopeFor(ctx);

        // "cloud_command" is passed as the source of the change.
        await _admin.SetOutOfServiceAsync(scope, forced, "cloud_command", ct);
        _log.LogInformation("Kiosk servis dışı komutu uygulandı (cloud {Id}): terminal={TerminalId} forced={Forced}",
            ctx.Command.CommandId, scope.TerminalId, forced);
        return CommandOutcome.Applied(new { terminalId = scope.TerminalId, forced });
    }

    /// <summary>
    /// Hedef terminal komutun <c>terminalId</c> aggregate kimliğinden alınır.
    /// Eksikse istemcinin kendi terminaline düşülür.
    /// </summary>
    internal static AuthenticatedScope ScopeFor(CommandContext ctx)
    {
        // With no "terminalId" aggregate id, the command acts on the caller's own terminal.
        var target = ctx.AggregateId("terminalId") ?? ctx.Scope.TerminalId;
        // The with expression copies the scope and swaps only the terminal, so tenant and other
        // fields stay as authenticated and ctx.Scope itself is left unchanged.
        return ctx.Scope with { TerminalId = target };
    }
}

/// <summary>
/// Kiosk programını yeniden başlatma (<c>KioskRestart</c>) — hedef terminal için
/// <c>restart</c> kabuk eylemi istenir.
/// </summary>
public sealed class KioskRestartHandler : ICommandHandler
{
    private readonly KioskAdminService _admin;

    public KioskRestartHandler(KioskAdminService admin) => _admin = admin;

    public string CommandType => "KioskRestart";
    public bool RequiresExpectedVersion => false;
    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // SetOutOfService ile aynı hedef-terminal semantiği: komuttaki TerminalId, yoksa istemcinin
        // kendi terminali.
        var scope = KioskSetOutOfServiceHandler.ScopeFor(ctx);
        // Only the "restart" shell action is requested, and the outcome reports it as applied.
        await _admin.RequestShellActionAsync(scope, "restart", "cloud_command", ct);
        return CommandOutcome.Applied(new { terminalId = scope.TerminalId, action = "restart" });
    }
}
