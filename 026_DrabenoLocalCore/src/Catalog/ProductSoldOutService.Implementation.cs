/*
 * Marks a product sold out or available again and pushes that state to each marketplace platform
 * connected to the branch, using an outbox table as the hand-off. SetAsync updates the product and
 * enqueues one availability command per mapped, enabled and capable platform in one serializable
 * transaction; after commit, commands for hub-routed platforms are sent at once through
 * SendNowAsync, and the rest are signalled to a background worker. Hub replies, worker replies and
 * platform failure events all go through FromHubResponse or ApplyPlatformFailureAsync, which can
 * dead-letter outbox rows, write audit rows and publish operator alerts. ListAsync reads the
 * sold-out products back, together with platform problems taken from recent outbox rows.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Online.Providers;
using Drabeno.LocalCore.Restaurant;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// "Ürünü Tükenmiş İşaretle": ürünün yerel durumu ve aynı şubedeki etkin pazar yeri bağlantıları.
/// İşaret yerel DB'ye yazılır, eşlenmiş her platform için outbox'a bir aç/kapa komutu konur;
/// hub üzerinden giden platformlar hemen gönderilir, kalanlar worker'a bırakılır.
/// </summary>
public sealed class ProductSoldOutService
{
    // Hub'a anlık gönderimde beklenecek en uzun süre; sonrasında kayıt worker'a kalır.
    private static readonly TimeSpan HubSendTimeout = TimeSpan.FromSeconds(8);

    // Platform sorunları listelenirken geriye bakılan outbox penceresi.
    internal static readonly TimeSpan PlatformIssueWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// Hub and bus are optional: with no hub every immediate send reports PENDING and is left to
    /// the worker, and with no bus PublishFailure does nothing.
    /// </summary>
    public ProductSoldOutService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        OnlineMarketplaceRepository online,
        ProviderRegistry providers,
        OnlineQueueSignal signal,
        ILogger<ProductSoldOutService> log,
        OnlineHubChannelsClient? hub = null,
        OnlineOrderEventBus? bus = null)
    {
        _factory = factory;
        _dialect = dialect;
        _clock = clock;
        _online = online;
        _providers = providers;
        _signal = signal;
        _log = log;
        _hub = hub;
        _bus = bus;
    }

    /// <summary>
    /// The string values accepted by UntilFor and thus by SetAsync; any other mode is rejected
    /// before the database is touched.
    /// </summary>
    public static class Modes
    {
        public const string Today = "today";
        public const string Minutes = "minutes";
        public const string Indefinite = "indefinite";
        public const string Clear = "clear";
    }

    public const string AvailabilityFailedPrefix = "PRODUCT_AVAILABILITY_FAILED";
    public const string PlatformFailedError = "PLATFORM_FAILED";
    /// <summary>
    /// The event type is used on every alert published by PublishFailure; the audit action is
    /// shared by every audit write here and by the duplicate-event check in
    /// ApplyPlatformFailureAsync.
    /// </summary>
    public const string AvailabilityFailedEventType = "online.product.availability_failed";
    public const string AvailabilityFailedAuditAction = "ITEM_AVAILABILITY_FAILED";
    /// <summary>
    /// Limit for alert and issue texts: PublishFailure cuts to 199 characters plus an ellipsis,
    /// IssueMessage cuts to exactly 200.
    /// </summary>
    internal const int AlertMessageMaxLength = 200;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly TimeProvider _clock;
    private readonly OnlineMarketplaceRepository _online;
    private readonly ProviderRegistry _providers;
    private readonly OnlineQueueSignal _signal;
    private readonly ILogger<ProductSoldOutService> _log;
    private readonly OnlineHubChannelsClient? _hub;
    private readonly OnlineOrderEventBus? _bus;

    /// <summary>
    /// Mod → bitiş anı. "clear" için null; geçersiz mod ArgumentException fırlatır.
    /// "today": iş gününün sonu; "minutes": şimdi + N dk (1–1440);
    /// "indefinite": açık uçlu (ProductAvailability.Indefinite).
    /// </summary>
    public static DateTimeOffset? UntilFor(string mode, int? minutes, DateTimeOffset now) => mode switch
    {
        Modes.Today => ProductAvailability.EndOfBusinessDay(now),
        Modes.Minutes when minutes is > 0 and <= 1440 => now.AddMinutes(minutes.Value),
        Modes.Indefinite => ProductAvailability.Indefinite,
        Modes.Clear => null,
        _ => throw new ArgumentException("mode: today | minutes (1–1440) | indefinite | clear"),
    };

    public async Task<SoldOutResult?> SetAsync(AuthenticatedScope scope, string productId,
        string mode, int? minutes, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        DateTimeOffset? until = UntilFor(mode, minutes, now); // geçersiz mod → ArgumentException → 400
        var unmapped = new List<string>();
        var results = new List<SoldOutPlatformResult>();
        var queued = new List<(string ProviderCode, string Key, bool HubNative)>();
        // The connection list is read once, outside the retried transaction, so every retry works
        // on the same snapshot.
        var snapshot = await _online.ListConnectionsAsync(scope.TenantId, scope.BranchId, ct);
        // Aynı sağlayıcı için birden çok bağlantı varsa tek temsilci: etkin (enabled) olan tercih edilir.
        List<OnlineConnectionRow> connections = snapshot
            .GroupBy(c => c.ProviderCode, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(c => c.IsEnabled).First())
            .ToList();
        // The lambda may run more than once, so the shared lists are emptied at its start; without
        // that a retry would add duplicate results and queued keys.
        bool found = await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            unmapped.Clear();
            results.Clear();
            queued.Clear();
            using IDbConnection conn = _factory.Create();
            conn.Open();
            using IDbTransaction tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Deleted products and products of other tenants match no row, so n is 0 for them
                // as well as for unknown ids.
                int n = await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE products SET sold_out_until=@Until, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
                    new { Until = until, Now = now, Id = productId, scope.TenantId }, tx, cancellationToken: ct));
                if (n == 0)
                {
                    tx.Rollback();
                    return false; // ürün yok → rollback, controller 404
                }
                // Runs on the same connection and transaction, so it commits or rolls back
                // together with the product update.
                await QrMenuPublishRequests.MarkDirtyAsync(conn, tx, scope.TenantId, null, now, ct);
                // A case-insensitive lookup by provider code; indexing it with a code that has no
                // mappings yields an empty sequence rather than throwing.
                var maps = (await conn.QueryAsync<(string ProviderCode, string ProviderItemId)>(new CommandDefinition(
                    "SELECT provider_code, provider_item_id FROM online_marketplace_product_mappings WHERE tenant_id=@TenantId AND product_id=@Id",
                    new { scope.TenantId, Id = productId }, tx, cancellationToken: ct)))
                    .ToLookup(m => m.ProviderCode, m => m.ProviderItemId, StringComparer.OrdinalIgnoreCase);
                // Per connection the checks run in order: unknown provider, disabled connection,
                // no availability capability, no mapping; only a connection passing all four gets
                // an outbox command.
                foreach (var c in connections)
                {
                    IOnlineMarketplaceProvider? provider = _providers.Resolve(c.ProviderCode);
                    if (provider is null) continue; // tanımsız kod — sessiz
                    // Duplicate provider item ids for the same product are collapsed so the
                    // command lists each one once.
                    var mappedIds = maps[c.ProviderCode].Distinct(StringComparer.Ordinal).ToList();
                    if (!c.IsEnabled)
                    {
                        // Disabled or unsupported platforms are reported only when the product is
                        // mapped there, so unrelated platforms do not show up in the result.
                        if (mappedIds.Count > 0) results.Add(new(c.ProviderCode, "CONNECTION_DISABLED", null));
                        continue;
                    }
                    if (!provider.GetCapabilities().ItemAvailability)
                    {
                        if (mappedIds.Count > 0) results.Add(new(c.ProviderCode, "NOT_SUPPORTED", null));
                        continue;
                    }
                    if (mappedIds.Count == 0)
                    {
                        unmapped.Add(c.ProviderCode); // enabled ama bu ürün eşlenmemiş → kuyruğa koyma (UNMAPPED)
                        results.Add(new(c.ProviderCode, "UNMAPPED", null));
                        continue;
                    }
                    // The available flag is true unless until lies after now: clear gives until
                    // null, so available is true; "minutes" with 30 gives now+30 min, so available
                    // is false. The Indefinite marker is sent as a null until, meaning closed with
                    // no end time.
                    ProviderCommand cmd = provider.BuildItemAvailability(
                        mappedIds, !(until is not null && until > now),
                        until == ProductAvailability.Indefinite ? null : until, productId);
                    // Older Pending or Failed commands for this product and platform are
                    // superseded before the new row is added, so the worker never sends an
                    // outdated state after the new one.
                    await SupersedePendingAsync(conn, tx, scope.TenantId, c.ProviderCode, productId, ct);
                    // Example key: OMO-AVAIL-X-p1-<ulid>; the ULID part keeps each call's key
                    // distinct, and the key is later used to find the row id again outside this
                    // transaction.
                    string key = $"OMO-AVAIL-{c.ProviderCode}-{productId}-{Ulid.NewUlid(now)}";
                    await _online.EnqueueOutboxAsync(conn, tx, scope.TenantId, scope.BranchId, null, c.ProviderCode,
                        cmd.Command, cmd.PayloadJson, key, now, ct, null);
                    queued.Add((c.ProviderCode, key, HubNative: provider is HubCanonicalProvider));
                }
                tx.Commit();
                return true;
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct, null, 20);
        // Null tells the caller the product does not exist; an empty platform list still returns a
        // result.
        if (!found) return null;
        // Hub üzerinden giden platformlar hemen gönderilir; kalanlar worker'a sinyallenir.
        var leftForWorker = new List<string>();
        foreach (var q in queued)
        {
            // Immediate sends happen only after commit, so the outbox row is visible to
            // SendNowAsync's own connection and to the worker.
            SoldOutPlatformResult? quick = q.HubNative ? await SendNowAsync(scope.TenantId, q.ProviderCode, q.Key, productId, ct) : null;
            // Non-hub platforms and hub sends that ended PENDING (not claimed, timed out,
            // retryable error) go to the worker; SENT, REJECTED, FAILED and NOT_SUPPORTED do not.
            if (quick is null || quick.Status is "PENDING") leftForWorker.Add(q.Key);
            results.Add(quick ?? new(q.ProviderCode, "PENDING", null));
        }
        await SignalAsync(leftForWorker, scope.TenantId, ct);
        // Only SENT and PENDING count as enqueued; UNMAPPED, disabled, unsupported, rejected and
        // failed platforms stay visible only in results.
        var enqueued = results.Where(r => r.Status is "SENT" or "PENDING").Select(r => r.ProviderCode).ToList();
        _log.LogInformation("Ürün {ProductId} tükendi={SoldOut} until={Until} platformlar={Platforms}",
            productId, until is not null, until, string.Join(",", results.Select(r => $"{r.ProviderCode}:{r.Status}")));
        return new SoldOutResult(productId, until is not null, until, enqueued, unmapped, results);
    }

    /// <summary>
    /// Outbox kaydını hub'a hemen gönderir. Hub yapılandırılmamışsa ya da kayıt başka bir işlemce
    /// alındıysa PENDING döner. Hub yanıtı ret/başarısızlık ise kayıt kalıcı hata olarak işaretlenir
    /// ve denetime yazılır; aksi halde gönderildi sayılır. Hub hatasında 4xx (408/429 hariç) ya da
    /// tükenen deneme hakkı kaydı terminale düşürür, diğerleri yeniden denenir.
    /// </summary>
    private async Task<SoldOutPlatformResult> SendNowAsync(string tenantId, string providerCode,
        string key, string posProductId, CancellationToken ct)
    {
        // Every early PENDING return leaves the row untouched so the worker can still pick it up.
        if (_hub is null || !_hub.Configured) return new(providerCode, "PENDING", null);
        string? id;
        using (IDbConnection conn = _factory.Create())
        {
            conn.Open();
            // The row id is looked up by idempotency key on a fresh connection, because the
            // enqueue call does not hand it back here.
            id = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT id FROM online_marketplace_outbox WHERE tenant_id=@TenantId AND idempotency_key=@Key",
                new { TenantId = tenantId, Key = key }, cancellationToken: ct));
        }
        if (id is null) return new(providerCode, "PENDING", null); // başka çağrı/worker işledi
        // Claiming guards against sending a row twice; null means another process holds or already
        // finished it.
        OnlineOutboxItem? item = await _online.ClaimOutboxAsync(id, ct);
        if (item is null) return new(providerCode, "PENDING", null);
        OnlineHubCommandResult sent;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The linked source ends the hub call after HubSendTimeout while still honouring the
            // caller's cancellation.
            timeout.CancelAfter(HubSendTimeout);
            try
            {
                // A null payload is sent as an empty object; the root element is cloned because
                // the document is disposed at the end of this block.
                using var payload = JsonDocument.Parse(item.PayloadJson ?? "{}");
                sent = await _hub.SendCommandAsync(payload.RootElement.Clone(), timeout.Token, item.HubBrandId);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Zaman aşımında istek kapanır; komut kuyrukta kalır ve yeniden denenir.
                sent = new(false, 0, "Hub zaman aşımı; komut kuyrukta, yeniden denenecek.", null);
            }
        }
        // Ok means the hub answered; its body can still report a rejection, which is why it is
        // parsed before the row is marked sent.
        if (sent.Ok)
        {
            var parsed = ReadCommand(item.PayloadJson);
            SoldOutPlatformResult result = FromHubResponse(providerCode, sent.Body, parsed.ProductIds);
            if (result.Status is "REJECTED" or "FAILED")
            {
                // A platform-level rejection is terminal (true), so the row is not retried.
                await _online.MarkOutboxFailedAsync(id, PlatformFailureText(result.Message), true, ct);
                await AuditFailureAsync(tenantId, item.BranchId, providerCode, posProductId, result.Message, null, ct);
            }
            else
            {
                await _online.MarkOutboxSentAsync(id, ct);
            }
            return result;
        }
        // 4xx (408/429 hariç) kalıcı hatadır; deneme hakkı bittiyse de kayıt terminale düşer.
        bool dead = sent.StatusCode is >= 400 and < 500 and not 408 and not 429 || item.AttemptCount >= item.MaxAttempts;
        string error = $"Hub {sent.StatusCode}: {sent.Error}";
        await _online.MarkOutboxFailedAsync(id, error, dead, ct);
        // A dead row reports FAILED with the hub error; otherwise PENDING, and the row stays for
        // the worker.
        return new(providerCode, dead ? "FAILED" : "PENDING", sent.Error);
    }

    /// <summary>
    /// Hub yanıt gövdesini platform sonucuna çevirir. Gövde dizi değilse SENT sayılır. Dizide bu
    /// platforma ait (providerCode'u yok ya da eşleşen) öğeler incelenir: hiç yoksa FAILED; hiçbiri
    /// supported değilse NOT_SUPPORTED; gönderilen ürünlere ait rejected öğesi varsa REJECTED;
    /// hiçbir öğe kuyruğa almadıysa (queued ≤ 0) FAILED; aksi halde SENT.
    /// </summary>
    internal static SoldOutPlatformResult FromHubResponse(string providerCode, JsonElement? body,
        IReadOnlyCollection<string>? sentProductIds = null)
    {
        // A null, object or other non-array body carries no per-platform detail and is taken as
        // success.
        if (body is not { ValueKind: JsonValueKind.Array })
            return new(providerCode, "SENT", null);
        // Objects without a string providerCode count as relevant to every platform; objects
        // naming a different provider are dropped.
        List<JsonElement> relevant = body.Value.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object &&
                        (!e.TryGetProperty("providerCode", out var r) || r.ValueKind != JsonValueKind.String ||
                         string.Equals(r.GetString(), providerCode, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Example: an array holding only {"providerCode":"other"} leaves nothing relevant, so the
        // result is FAILED.
        if (relevant.Count == 0) return new(providerCode, "FAILED", "Hub bu platform için sonuç döndürmedi.");
        var supported = relevant.Where(e => e.TryGetProperty("supported", out var s)
            && s.ValueKind == JsonValueKind.True).ToList();
        if (supported.Count == 0) return new(providerCode, "NOT_SUPPORTED", null);
        // Rejections are collected only from supported entries and only from "rejected" arrays;
        // non-object items inside are ignored.
        var rejections = supported.SelectMany(e =>
                e.TryGetProperty("rejected", out var r) && r.ValueKind == JsonValueKind.Array
                    ? r.EnumerateArray().ToList() : [])
            .Where(r => r.ValueKind == JsonValueKind.Object)
            .Where(r =>
            {
                // With no sent ids known every rejection counts; otherwise a rejection counts only
                // if its productId is one of the sent provider item ids.
                if (sentProductIds is null || sentProductIds.Count == 0) return true;
                string? providerId = Str(r, "productId");
                return providerId is not null && sentProductIds.Contains(providerId, StringComparer.Ordinal);
            })
            .ToList();
        if (rejections.Count > 0)
        {
            // The first non-blank message, falling back to code, becomes the result message.
            string? msg = rejections.Select(r => Str(r, "message") ?? Str(r, "code")).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
            return new(providerCode, "REJECTED", msg ?? "Hub ürünü platforma göndermedi.");
        }
        // A missing or non-numeric queued counts as queued; a number counts only if it parses as
        // an integer above zero, so {"supported":true,"queued":0} gives FAILED.
        bool queued = supported.Any(e => !e.TryGetProperty("queued", out var q)
            || q.ValueKind != JsonValueKind.Number || (q.TryGetInt64(out var n) && n > 0));
        if (!queued) return new(providerCode, "FAILED", "Hub ürünü platform kuyruğuna almadı.");
        return new(providerCode, "SENT", null);
    }

    /// <summary>
    /// Returns the named property only when the element is an object and the value is a JSON
    /// string; anything else gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>Outbox payload'ından ürün kimliklerini, POS ürün kimliğini, açık/kapalı bilgisini ve bitiş anını okur.</summary>
    internal static (IReadOnlyList<string> ProductIds, string? ProductId, bool? Available, DateTimeOffset? Until) ReadCommand(string? payloadJson)
    {
        // Blank, non-object and malformed payloads all yield the same empty tuple, so callers
        // never see a parse exception.
        if (string.IsNullOrWhiteSpace(payloadJson)) return (Array.Empty<string>(), null, null, null);
        try
        {
            using JsonDocument doc = JsonDocument.Parse(payloadJson);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (Array.Empty<string>(), null, null, null);
            // Non-string entries in productIds are skipped.
            List<string> productIds = root.TryGetProperty("productIds", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                : new List<string>();
            bool? available = root.TryGetProperty("available", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? a.GetBoolean()
                : null;
            // until is kept only when it is a string that parses as a DateTimeOffset; otherwise it
            // is null.
            DateTimeOffset? until = root.TryGetProperty("until", out var u) && u.ValueKind == JsonValueKind.String && u.TryGetDateTimeOffset(out var parsed)
                ? parsed
                : null;
            return (productIds, Str(root, "posProductId"), available, until);
        }
        catch (JsonException)
        {
            return (Array.Empty<string>(), null, null, null);
        }
    }

    /// <summary>
    /// Example: a blank message gives "PLATFORM_FAILED: platform hatası"; IssueMessage strips this
    /// prefix again when listing issues.
    /// </summary>
    private static string PlatformFailureText(string? message) =>
        $"{PlatformFailedError}: {(string.IsNullOrWhiteSpace(message) ? "platform hatası" : message.Trim())}";

    /// <summary>
    /// Worker'ın hub'a gönderdiği aç/kapa komutunun yanıtını değerlendirir. Ret ya da başarısızlıkta
    /// outbox kaydı kalıcı hataya çekilir, denetime yazılır ve operatöre uyarı yayınlanır.
    /// </summary>
    public async Task<bool> RecordWorkerHubResponseAsync(OnlineOutboxItem item, JsonElement? body, CancellationToken ct)
    {
        // Returning false means the response was not a failure of an availability command, so the
        // caller keeps its own handling.
        if (item.Command != "ITEM_AVAILABILITY") return false;
        var command = ReadCommand(item.PayloadJson);
        SoldOutPlatformResult result = FromHubResponse(item.ProviderCode, body, command.ProductIds);
        if (result.Status is not ("REJECTED" or "FAILED")) return false;
        // The failure is marked terminal before auditing, so a later audit or lookup error cannot
        // leave the row retryable.
        await _online.MarkOutboxFailedAsync(item.Id, PlatformFailureText(result.Message), true, ct);
        // Audit and alert need the POS product id from the payload; without it only the outbox row
        // and the log record the failure.
        if (command.ProductId is not null)
        {
            await AuditFailureAsync(item.TenantId, item.BranchId, item.ProviderCode, command.ProductId, result.Message, null, ct);
            string? productName;
            using (IDbConnection conn = _factory.Create())
            {
                conn.Open();
                productName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT name FROM products WHERE tenant_id=@TenantId AND id=@Id",
                    new { item.TenantId, Id = command.ProductId }, cancellationToken: ct));
            }
            // The alert's available flag comes from the command; a payload without it is reported
            // as a sold-out attempt.
            PublishFailure(item.TenantId, item.BranchId, item.ProviderCode, command.ProductId, productName, result.Message, command.Available ?? false);
        }
        _log.LogWarning("Ürün {ProductId} {Provider} aç/kapa komutu Hub'da reddedildi: {Message}",
            command.ProductId, item.ProviderCode, result.Message);
        return true;
    }

    /// <summary>
    /// Hub'dan gelen platform aç/kapa hata olayını işler. Aynı olay daha önce denetime yazıldıysa
    /// Duplicate; eşlenen ürün yoksa ProductUnknown döner. Her eşleşen ürün için en son aç/kapa komutu
    /// incelenir: daha yeni ters komut varsa olay atlanır; en son komut Sent ise DeadLetter'a çekilir.
    /// Etkilenen ürünler denetime yazılır ve işlem tamamlandıktan sonra operatöre uyarı yayınlanır.
    /// </summary>
    public async Task<PlatformFailureOutcome> ApplyPlatformFailureAsync(string tenantId, string? branchId, string providerCode,
        HubStoreEvent ev, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // ProductId is tried before SentProductId; blanks and an identical second id are dropped.
        string[] keys = new[] { ev.ProductId, ev.SentProductId }
            .Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k!).Distinct(StringComparer.Ordinal).ToArray();
        // Message falls back to the reason code, then to a fixed text.
        string message = !string.IsNullOrWhiteSpace(ev.Message) ? ev.Message.Trim() : ev.ReasonCode ?? "platform hatası";
        var alerts = new List<(string ProductId, string Name, bool Available)>();
        // With no ids there is nothing to match, so no connection is opened.
        if (keys.Length == 0) return PlatformFailureOutcome.ProductUnknown;
        using (IDbConnection conn = _factory.Create())
        {
            conn.Open();
            using IDbTransaction tx = conn.BeginTransaction();
            try
            {
                // An event id already present as old_value on an audit row with this action means
                // the event was handled before; events without an id are never treated as
                // duplicates.
                if (!string.IsNullOrEmpty(ev.EventId) && await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        """
                        SELECT COUNT(*) FROM online_marketplace_audit_logs
                         WHERE tenant_id=@TenantId AND order_id IS NULL AND action=@Action AND old_value=@EventId
                        """,
                        new { TenantId = tenantId, Action = AvailabilityFailedAuditAction, EventId = ev.EventId }, tx, cancellationToken: ct)) > 0)
                {
                    tx.Commit();
                    return PlatformFailureOutcome.Duplicate;
                }
                var matches = new List<(string ProductId, string Name)>();
                // Keys are tried in order and the first key with matches wins; matches is
                // reassigned on each pass, so earlier empty results do not accumulate.
                foreach (string key in keys)
                {
                    matches = (await conn.QueryAsync<(string ProductId, string Name)>(new CommandDefinition(
                        """
                        SELECT DISTINCT m.product_id, p.name
                          FROM online_marketplace_product_mappings m
                          JOIN products p ON p.id = m.product_id AND p.tenant_id = m.tenant_id
                         WHERE m.tenant_id=@TenantId AND m.provider_code=@ProviderCode AND m.provider_item_id=@Key
                        """,
                        new { TenantId = tenantId, ProviderCode = providerCode, Key = key }, tx, cancellationToken: ct))).ToList();
                    if (matches.Count > 0) break;
                }
                // Read-only outcomes still commit, which just ends the transaction.
                if (matches.Count == 0)
                {
                    tx.Commit();
                    return PlatformFailureOutcome.ProductUnknown;
                }
                foreach (var match in matches)
                {
                    // Finds the newest non-superseded availability command for this product and
                    // platform; a null branchId matches every branch. With no such row all three
                    // values are null and ReadCommand yields empties.
                    var latest = await conn.QueryFirstOrDefaultAsync<(string? Id, string? Status, string? PayloadJson)>(new CommandDefinition(
                        """
                        SELECT id, status, payload_json FROM online_marketplace_outbox
                         WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND command='ITEM_AVAILABILITY' AND status <> 'Superseded'
                           AND (@BranchId IS NULL OR branch_id=@BranchId OR branch_id IS NULL)
                           AND payload_json LIKE @Marker
                         ORDER BY created_at DESC, id DESC
                         LIMIT 1
                        """,
                        new { TenantId = tenantId, ProviderCode = providerCode, BranchId = branchId, Marker = $"%\"posProductId\":\"{match.ProductId}\"%" },
                        tx, cancellationToken: ct));
                    var latestCommand = ReadCommand(latest.PayloadJson);
                    bool? latestAvailable = latestCommand.Available;
                    // Süresi dolmuş bir kapatmanın ardından gelen açma hatası: kapanış kendiliğinden sona erdi.
                    if (latest.Id is not null && ev.Available == true && latestAvailable == false
                        && latestCommand.Until is DateTimeOffset closedUntil
                        && ((ev.OccurredAt is DateTimeOffset occurredAt && occurredAt >= closedUntil) || closedUntil <= now))
                    {
                        await _online.AppendAuditAsync(conn, tx, tenantId, branchId, null, providerCode,
                            AvailabilityFailedAuditAction, ev.EventId, match.ProductId + ": " + message, "PROVIDER",
                            null, null, now, ct);
                        alerts.Add((match.ProductId, match.Name, true));
                        continue;
                    }
                    // A failure for the opposite state of the newest command belongs to an older
                    // command and is skipped with no audit and no alert.
                    if (latest.Id is not null && ev.Available is bool failedAvailable
                        && latestAvailable is bool currentAvailable && failedAvailable != currentAvailable)
                    {
                        _log.LogInformation("Ürün {ProductId} {Provider} eski aç/kapa hatası atlandı: daha yeni ters komut var.",
                            match.ProductId, providerCode);
                        continue;
                    }
                    // Only a Sent row is moved to DeadLetter; the status condition in the WHERE
                    // keeps a row changed meanwhile from being overwritten.
                    if (latest.Id is not null && latest.Status == "Sent")
                    {
                        await conn.ExecuteAsync(new CommandDefinition(
                            "UPDATE online_marketplace_outbox SET status='DeadLetter', last_error=@Error WHERE id=@Id AND status='Sent'",
                            new { Id = latest.Id, Error = PlatformFailureText(message) }, tx, cancellationToken: ct));
                    }
                    await _online.AppendAuditAsync(conn, tx, tenantId, branchId, null, providerCode,
                        AvailabilityFailedAuditAction, ev.EventId, match.ProductId + ": " + message, "PROVIDER",
                        null, null, now, ct);
                    // The alert state prefers the event's flag, then the latest command's, then
                    // false.
                    alerts.Add((match.ProductId, match.Name, ev.Available ?? latestAvailable ?? false));
                }
                tx.Commit();
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }
        // Stale means every match was skipped as outdated; alerts go out only after commit, so a
        // rolled-back transaction never produces one.
        if (alerts.Count == 0) return PlatformFailureOutcome.Stale;
        foreach (var alert in alerts)
        {
            _log.LogWarning("Ürün {ProductId} ({Name}) {Provider} üzerinde {State} yapılamadı: {Message}",
                alert.ProductId, alert.Name, providerCode, alert.Available ? "satışa açık" : "tükendi", message);
            PublishFailure(tenantId, branchId, providerCode, alert.ProductId, alert.Name, message, alert.Available);
        }
        return PlatformFailureOutcome.Applied;
    }

    /// <summary>
    /// Uses its own connection without a transaction, and swallows every error except cancellation,
    /// so an audit failure never undoes the outbox status already written.
    /// </summary>
    private async Task AuditFailureAsync(string tenantId, string? branchId, string providerCode,
        string productId, string? message, string? eventId, CancellationToken ct)
    {
        try
        {
            using IDbConnection conn = _factory.Create();
            conn.Open();
            await _online.AppendAuditAsync(conn, null, tenantId, branchId, null, providerCode,
                AvailabilityFailedAuditAction, eventId, productId + ": " + message, "PROVIDER",
                null, null, _clock.GetUtcNow(), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Ürün {ProductId} platform hatası denetim kaydına yazılamadı.", productId);
        }
    }

    /// <summary>
    /// Example: a 250-character message becomes its first 199 characters plus "…", 200 in all;
    /// messages of up to 200 pass unchanged.
    /// </summary>
    private void PublishFailure(string tenantId, string? branchId, string providerCode,
        string productId, string? productName, string? message, bool available)
        => _bus?.Publish(new OnlineOrderEventDto(
            AvailabilityFailedEventType, tenantId, branchId ?? string.Empty, string.Empty, providerCode,
            string.Empty, string.Empty, 0, HasUnmappedItems: false, productId, productName,
            message is { Length: > AlertMessageMaxLength } ? message[..(AlertMessageMaxLength - 1)] + "…" : message,
            available));

    public async Task<IReadOnlyList<SoldOutProduct>> ListAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        using IDbConnection conn = _factory.Create();
        conn.Open();
        // The timestamp is read as text through the dialect and parsed in code; rows whose until
        // has already passed are filtered out here rather than in SQL.
        var soldOut = (await conn.QueryAsync<(string Id, string Name, string? Until)>(new CommandDefinition(
                "SELECT id, name, " + _dialect.TimestampAsText("sold_out_until") + " FROM products WHERE tenant_id=@TenantId" +
                " AND deleted_at IS NULL AND sold_out_until IS NOT NULL ORDER BY name",
                new { scope.TenantId },
                cancellationToken: ct)))
            .Select(r => (r.Id, r.Name, Until: ProductAvailability.ParseUntil(r.Until)))
            .Where(r => ProductAvailability.IsSoldOut(r.Until, now))
            .ToList();
        // Platform durumu yalnız tükenmiş ürün varken sorgulanır.
        Dictionary<string, List<SoldOutPlatformIssue>> issues = soldOut.Count == 0
            ? new Dictionary<string, List<SoldOutPlatformIssue>>()
            : await PlatformIssuesAsync(conn, scope, ct);
        // Each product is flagged open-ended when its until is within one year of the Indefinite
        // marker; products without issues get an empty list.
        return soldOut.Select(r => new SoldOutProduct(r.Id, r.Name, r.Until!.Value,
                r.Until!.Value >= ProductAvailability.Indefinite.AddYears(-1),
                issues.TryGetValue(r.Id, out var list) ? list : []))
            .ToList();
    }

    /// <summary>
    /// Son 30 gündeki aç/kapa outbox kayıtlarından her ürün/platform çifti için en son olanı alır;
    /// en son kaydı DeadLetter olan ve açma komutu olmayanları platform sorunu olarak döndürür.
    /// </summary>
    private async Task<Dictionary<string, List<SoldOutPlatformIssue>>> PlatformIssuesAsync(
        IDbConnection conn, AuthenticatedScope scope, CancellationToken ct)
    {
        // Rows come oldest first, so in the loop below a later row overwrites an earlier one for
        // the same product and platform.
        var outbox = await conn.QueryAsync<(string ProviderCode, string Status, string? PayloadJson, string? LastError)>(new CommandDefinition(
            """
            SELECT provider_code, status, payload_json, last_error FROM online_marketplace_outbox
             WHERE tenant_id=@TenantId AND (branch_id=@BranchId OR branch_id IS NULL) AND command='ITEM_AVAILABILITY' AND status <> 'Superseded'
               AND created_at >= @Since
             ORDER BY created_at, id
            """,
            new { scope.TenantId, scope.BranchId, Since = _clock.GetUtcNow() - PlatformIssueWindow },
            cancellationToken: ct));
        // Keyed by POS product id and provider code; rows whose payload has no posProductId are
        // ignored.
        var latest = new Dictionary<(string Product, string Provider), (string Status, bool? Available, string? LastError)>();
        foreach (var (provider, status, payloadJson, lastError) in outbox)
        {
            var command = ReadCommand(payloadJson);
            if (command.ProductId is not null)
                latest[(command.ProductId, provider)] = (status, command.Available, lastError);
        }
        var issues = new Dictionary<string, List<SoldOutPlatformIssue>>(StringComparer.Ordinal);
        foreach (var ((productId, provider), (status, available, lastError)) in latest)
        {
            // An issue needs the newest row to be DeadLetter and not an opening command; a missing
            // available flag still counts as an issue.
            if (status != "DeadLetter" || available == true) continue;
            if (!issues.TryGetValue(productId, out var list)) issues[productId] = list = [];
            list.Add(new SoldOutPlatformIssue(provider, IssueMessage(lastError)));
        }
        return issues;
    }

    /// <summary>Platform ön eki atılır ve mesaj 200 karakterle sınırlanır.</summary>
    private static string? IssueMessage(string? lastError)
    {
        // Example: "PLATFORM_FAILED: timeout" becomes "timeout"; other texts are kept whole, and
        // texts over 200 characters are cut without an ellipsis.
        if (string.IsNullOrWhiteSpace(lastError)) return null;
        string text = lastError.StartsWith(PlatformFailedError + ":", StringComparison.Ordinal)
            ? lastError[(PlatformFailedError.Length + 1)..].Trim() : lastError;
        return text.Length <= AlertMessageMaxLength ? text : text[..AlertMessageMaxLength];
    }

    /// <summary>
    /// Only Pending and Failed rows are superseded; Sent and dead rows stay for
    /// ApplyPlatformFailureAsync and the issue list. Rows are matched by the posProductId text
    /// inside the payload.
    /// </summary>
    private static Task<int> SupersedePendingAsync(IDbConnection conn, System.Data.IDbTransaction tx,
        string tenantId, string providerCode, string productId, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE online_marketplace_outbox SET status='Superseded', last_error='SUPERSEDED: daha yeni ürün durumu'
             WHERE tenant_id=@TenantId AND provider_code=@ProviderCode AND command='ITEM_AVAILABILITY' AND status IN ('Pending','Failed')
               AND payload_json LIKE @Marker
            """,
            new { TenantId = tenantId, ProviderCode = providerCode, Marker = $"%\"posProductId\":\"{productId}\"%" },
            tx, cancellationToken: ct));

    private async Task SignalAsync(IReadOnlyList<string> keys, string tenantId, CancellationToken ct)
    {
        // Nothing to signal when every command was settled by the hub or none was queued.
        if (keys.Count == 0) return;
        try
        {
            using IDbConnection conn = _factory.Create();
            conn.Open();
            IEnumerable<string> ids = await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM online_marketplace_outbox WHERE tenant_id=@TenantId AND idempotency_key IN @Keys",
                new { TenantId = tenantId, Keys = keys.ToArray() },
                cancellationToken: ct));
            // Each row id is written to the worker's channel so it can pick the row up without
            // waiting; a signalling error is only logged and never fails SetAsync.
            foreach (string id in ids) await _signal.OutboxWriter.WriteAsync(id, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug(ex, "Outbox sinyali verilemedi; periyodik tarama gönderecek.");
        }
    }
}
