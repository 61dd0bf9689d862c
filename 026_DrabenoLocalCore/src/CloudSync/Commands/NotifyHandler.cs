/*
 * Logs a message sent as a cloud command. When a notification repository is supplied, the message
 * is also stored as a POS toast notification that expires after Lifetime. The handler never
 * returns a failure: a missing repository or an empty message still gives Applied, with
 * stored=false.
 */
namespace Drabeno.LocalCore.CloudSync.Commands;

using Drabeno.LocalCore.Notifications;

/// <summary>
/// Patrondan POS istemcilerine mesaj. Mesaj loga yazılır; bildirim deposu varsa
/// POS bildirim merkezine de düşer.
/// </summary>
public sealed class NotifyHandler : ICommandHandler
{
    /// <summary>Bildirimlerin geçerlilik süresi.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

    private readonly ILogger<NotifyHandler> _log;
    private readonly IPosNotificationRepository? _notifications;
    private readonly TimeProvider _clock;

    /// <param name="commandType">Bu instance'ın hedeflediği queue komutu.</param>
    /// <param name="notifications">null ise yalnızca log; dolu ise POS
    /// bildirim deposuna da yazılır.</param>
    public NotifyHandler(ILogger<NotifyHandler> log, string commandType = "Notify",
        IPosNotificationRepository? notifications = null, TimeProvider? clock = null)
    {
        _log = log;
        CommandType = commandType;
        _notifications = notifications;
        // Without a clock the system clock is used. The expiry is based on this clock, not on
        // ctx.Now.
        _clock = clock ?? TimeProvider.System;
    }

    public string CommandType { get; }

    public bool RequiresExpectedVersion => false;

    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // The trimmed message is logged even when it is empty or missing; in that case a
        // placeholder text is logged in its place.
        var message = CommandPayload.Str(ctx.Payload, "message")?.Trim();
        _log.LogInformation("Patron bildirimi (cloud komut {Id}): {Message}", ctx.Command.CommandId, message ?? "(boş)");

        if (_notifications is null || string.IsNullOrEmpty(message))
            return CommandOutcome.Applied(new { logged = true, stored = false });

        var now = _clock.GetUtcNow();
        // The notification id is built from the command id. The expiry is now plus seven days, so
        // a message handled at noon expires at noon seven days later.
        await _notifications.UpsertFromServerAsync(
        [
            new ServerNotificationItem(
                PosNotificationIds.Local("patron", ctx.Command.CommandId),
                "PATRON_MESSAGE", "TOAST", "INFO",
                Title: "Patron mesajı", Body: message, ActionUrl: null,
                ExpiresAtUtc: now + Lifetime,
                ShowOnce: false, RequireAcknowledgement: false, ActionsJson: null, StartsAtUtc: null),
        ], now, ct);

        return CommandOutcome.Applied(new { logged = true, stored = true });
    }
}
