/*
 * Handles online-order outbox items for the WhatsApp channel, split into two paths. Store pause
 * and open commands that carry a branch update the branch's ordering-paused state, with an
 * optional end time. Order commands are first turned into reply text by `MessageFor`. The order is
 * then traced to its WhatsApp conversation through the draft table, and the text is queued as a
 * BOT message inside one transaction. Every path that finishes without an exception returns true,
 * so the outbox treats the item as handled.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Online;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>Online sipariş outbox komutlarını WhatsApp konuşmasına BOT yanıtı olarak kuyruğa alır;
/// STORE_PAUSE/STORE_OPEN komutlarıyla şubenin WhatsApp üzerinden sipariş almasını duraklatır ya da açar.</summary>
public sealed class WhatsAppOrderNotifier
{
    private readonly IDbConnectionFactory _factory;
    private readonly WhatsAppStore _store;
    /// <summary>
    /// Supplies both the pause deadline and the timestamp on queued messages.
    /// </summary>
    private readonly System.TimeProvider _clock;

    public WhatsAppOrderNotifier(IDbConnectionFactory factory, WhatsAppStore store, System.TimeProvider clock)
    {
        _factory = factory;
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// Returns true for handled, skipped and unmatched items alike. Only exceptions leave an item
    /// unfinished.
    /// </summary>
    public async Task<bool> HandleAsync(OnlineOutboxItem item, System.Threading.CancellationToken ct)
    {
        // When `BranchId` is null, a store command falls through to `MessageFor`, which does not
        // know it, so it is skipped as handled.
        if (item.Command is "STORE_PAUSE" or "STORE_OPEN" && item.BranchId != null)
        {
            var minutes = (int?)null;
            // An empty payload is parsed as `{}`, so `minutes` stays null.
            using (var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(item.PayloadJson) ? "{}" : item.PayloadJson))
            {
                if (doc.RootElement.TryGetProperty("pauseMinutes", out var pause) && pause.ValueKind == System.Text.Json.JsonValueKind.Number)
                    minutes = pause.GetInt32();
            }

            var nowUtc = _clock.GetUtcNow();
            using var storeConn = _factory.Create();
            storeConn.Open();
            var paused = item.Command == "STORE_PAUSE";
            // The deadline is set only when pausing with positive minutes. For example, 30 minutes
            // at 12:00 UTC gives 12:30. Opening, or pausing without minutes, passes null.
            await _store.SetOrderingPausedAsync(
                storeConn,
                null,
                item.TenantId,
                item.BranchId,
                paused,
                paused && minutes is > 0 ? nowUtc.AddMinutes(minutes.Value) : null,
                nowUtc,
                ct);
            return true;
        }

        // `known` separates unsupported commands (such as `ITEM_AVAILABILITY`) from supported ones
        // whose payload produced no text.
        var text = MessageFor(item.Command, item.PayloadJson, out var known);
        // Commands with no order have no conversation to reply to.
        if (!known || item.OrderId is null)
        {
            // Bilinmeyen komut ya da sipariş yok: iletilmiş sayılır — aksi halde
            // sonsuza dek yeniden denenen bir outbox doğar.
            return true;
        }

        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();

        // The join relies on `Normalize` storing the draft id as `provider_order_id`. The tenant
        // and provider code filters keep another provider's order with the same id from matching.
        var link = await conn.QuerySingleOrDefaultAsync<OrderLink>(new CommandDefinition(
            """
            SELECT d.conversation_id, o.order_type
              FROM online_marketplace_orders o
              JOIN whatsapp_order_drafts d ON d.id = o.provider_order_id AND d.tenant_id = o.tenant_id
             WHERE o.id=@OrderId AND o.tenant_id=@TenantId AND o.provider_code=@Code
            """,
            new { OrderId = item.OrderId, TenantId = item.TenantId, Code = WhatsAppMarketplaceProvider.Code },
            transaction: tx, cancellationToken: ct));

        // The order is not a WhatsApp order, or its draft is gone, so nothing is sent.
        if (link is null)
        {
            tx.Rollback();
            return true;
        }

        // A known command whose payload gave no text, such as `PREP_TIME` with 0 minutes or an
        // unlisted `ORDER_READY` status.
        if (text is null)
        {
            tx.Rollback();
            return true;
        }

        // READY specialization: for PICKUP orders ready means stand-by, not courier
        if (item.Command == "ORDER_READY" && link.order_type == "PICKUP" && text.StartsWith("🛵", StringComparison.Ordinal))
            text = "✅ Siparişiniz hazır, gelip alabilirsiniz.";

        // The key is built from the outbox item id, so a retry of the same item carries the same
        // key.
        await _store.EnqueueOutboundAsync(
            conn, tx,
            item.TenantId, link.conversation_id, "BOT", text,
            "wa-cmd-" + item.Id, _clock.GetUtcNow(), ct);

        tx.Commit();
        return true;
    }

    /// <summary>Komut turu + payload → HAM oto-yanit govdesi, bilinmeyen komut icin known=false.</summary>
    internal static string? MessageFor(string command, string payloadJson, out bool known)
    {
        // `known` depends only on the command name, so a known command can still return null text.
        known = command is "ORDER_ACCEPT" or "ORDER_REJECT" or "PREP_TIME" or "ORDER_READY";
        using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
        var root = doc.RootElement;

        // Switch arms run in order, so the CANCELLED guard on `ORDER_REJECT` must stay above the
        // unguarded arm.
        return command switch
        {
            "ORDER_ACCEPT" => RootInt(root, "prepMinutes") is { } p and > 0
                ? $"✅ Siparişiniz onaylandı. Tahmini hazırlanma süresi {p} dakika."
                : "✅ Siparişiniz onaylandı, hazırlanıyor.",
            "ORDER_REJECT" when RootString(root, "status") == "CANCELLED"
                => "Siparişiniz restoran tarafından iptal edildi. Ayrıntı için lütfen restoranı arayın.",
            "ORDER_REJECT"
                => "Üzgünüz, siparişinizi şu an kabul edemiyoruz. Ayrıntı için lütfen restoranı arayın.",
            "PREP_TIME" => RootInt(root, "minutes") is { } m and > 0
                ? $"Siparişinizin hazırlanma süresi güncellendi: yaklaşık {m} dakika."
                : null,
            "ORDER_READY" => RootString(root, "status") switch
            {
                "READY" or "READY_FOR_PICKUP" => "🛵 Siparişiniz hazır.",
                "PICKED_UP" or "COURIER_ASSIGNED" => "🛵 Siparişiniz yola çıktı.",
                "DELIVERED" or "COMPLETED" => "Siparişiniz teslim edildi. Afiyet olsun!",
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// A missing property or one of another JSON kind returns null rather than throwing.
    /// </summary>
    private static string? RootString(System.Text.Json.JsonElement root, string name)
        => root.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : null;

    private static int? RootInt(System.Text.Json.JsonElement root, string name)
        => root.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number ? p.GetInt32() : null;

    /// <summary>
    /// The property names match the SQL column names so Dapper can map the row by name.
    /// </summary>
    private sealed record OrderLink(string conversation_id, string order_type);
}
