/*
 * Connects the WhatsApp side process to the core in both directions. ProcessInboundAsync passes
 * sidecar events, in sequence order, to ConversationEngine under a scope built from the target,
 * and returns the last sequence number it handled. SendQueuedAsync lists the branch's sendable
 * outbound messages, claims each one, sends it through the sidecar client, and records it as sent,
 * failed or released. Claims older than StaleClaim count as abandoned, so a message claimed by a
 * sender that stopped becomes sendable again.
 */
using System.Globalization;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>Yan sürecin bağlı olduğu kiracı/şube/terminal.</summary>
public sealed record WhatsAppBridgeTarget(string TenantId, string BranchId, string TerminalId);

/// <summary>
/// Yan süreç ile çekirdek arasındaki köprü: gelen olayları konuşma motoruna verir, sıradaki giden mesajları
/// yan süreç istemcisiyle gönderir.
/// </summary>
public sealed class WhatsAppBridge
{
    /// <summary>Bu süreden eski gönderim sahiplenmesi bırakılmış sayılır.</summary>
    private static readonly TimeSpan StaleClaim = TimeSpan.FromMinutes(2);

    private readonly IDbConnectionFactory _factory;
    private readonly WhatsAppStore _store;
    private readonly ConversationEngine _engine;
    private readonly TimeProvider _clock;
    private readonly ILogger<WhatsAppBridge> _log;

    public WhatsAppBridge(IDbConnectionFactory factory, WhatsAppStore store, ConversationEngine engine, TimeProvider clock, ILogger<WhatsAppBridge> log)
    {
        _factory = factory;
        _store = store;
        _engine = engine;
        _clock = clock;
        _log = log;
    }

    /// <summary>Olayları sırayla işler; işlenen son sıra numarasını döner (hiçbiri işlenemediyse null).</summary>
    public async Task<long?> ProcessInboundAsync(WhatsAppBridgeTarget target, IReadOnlyList<WhatsAppSidecarEvent> events, CancellationToken ct)
    {
        var scope = new AuthenticatedScope(target.TenantId, target.BranchId, target.TerminalId, string.Empty, "whatsapp");
        long? done = null;
        // Events are handled in ascending Seq order whatever order the batch arrives in. done
        // tracks the last event that succeeded.
        foreach (var e in events.OrderBy(e => e.Seq))
        {
            try
            {
                // A SentAt that cannot be parsed becomes null instead of failing the event. Text
                // without an offset is read as UTC.
                var sentAt = DateTimeOffset.TryParse(e.SentAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : (DateTimeOffset?)null;
                // A null phone, display name or text is passed on as an empty string.
                await _engine.HandleInboundAsync(scope, new InboundMessage(e.ChatKey, e.Phone ?? string.Empty, e.DisplayName ?? string.Empty,
                    e.Text ?? string.Empty, e.WaMessageId, sentAt, e.Kind, e.FromMe), ct);
                done = e.Seq;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "WhatsApp olayı {Seq} işlenemedi.", e.Seq);
                // Handling stops at the first failure, so no later event is handled before it. For
                // example, Seq 5, 6 and 7 with 6 failing returns 5, and a failure on the first
                // event returns null. Cancellation propagates instead.
                break;
            }
        }
        return done;
    }

    /// <summary>Şubenin sıradaki giden mesajlarını (en çok max) gönderir; bağlantı yoksa tur biter, mesaj sırada kalır.</summary>
    public async Task SendQueuedAsync(WhatsAppBridgeTarget target, IWhatsAppSidecarClient client, CancellationToken ct, int max)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The stale cutoff is computed once per call and used for both listing and claiming.
        var stale = _clock.GetUtcNow() - StaleClaim;
        foreach (var item in await _store.ListSendableOutboundAsync(conn, target.TenantId, target.BranchId, stale, max, ct))
        {
            // When the claim fails the item is skipped, and the loop moves on to the next one.
            if (!await _store.TryClaimOutboundAsync(conn, item.Id, _clock.GetUtcNow(), stale, ct)) continue;
            // ClientMessageId falls back to the row Id, so the sidecar always receives an
            // identifier for the message.
            var result = await client.SendAsync(item.ClientMessageId ?? item.Id, item.ChatKey, item.Body ?? string.Empty, ct);
            switch (result.Outcome)
            {
                case WhatsAppSendOutcome.Sent:
                    await _store.MarkOutboundSentAsync(conn, item.Id, result.WaMessageId, _clock.GetUtcNow(), ct);
                    break;
                case WhatsAppSendOutcome.Rejected:
                    // A rejected message is marked failed with the returned error code, or
                    // "REJECTED" when none is given.
                    await _store.MarkOutboundFailedAsync(conn, item.Id, result.ErrorCode ?? "REJECTED", ct);
                    break;
                // Any other outcome releases the claim and ends the round, leaving this message
                // and the rest still queued.
                default:
                    await _store.ReleaseOutboundClaimAsync(conn, item.Id, ct);
                    return;
            }
        }
    }
}
