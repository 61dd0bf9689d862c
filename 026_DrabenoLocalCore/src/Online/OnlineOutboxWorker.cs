/*
 * Background service that delivers queued online-order commands from outbox rows. ExecuteAsync
 * waits for the database, runs one sweep, then loops on an in-memory channel with a 15-second read
 * timeout. Each round handles one signalled id, or all pending ids for the "*pending*" marker, and
 * runs a full sweep whenever the interval has passed. ProcessOneAsync claims a row and routes it
 * by provider code: "mock" is marked sent, "whatsapp" goes to the notifier, hub-canonical
 * providers are posted through SendToHubAsync, and anything else is marked failed. Failures are
 * dead-lettered once attempts reach the maximum, or at once for non-retryable hub answers.
 */
using Drabeno.LocalCore.Catalog;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Online.Providers;
using Drabeno.LocalCore.WhatsApp;
using Drabeno.LocalCore.TerminalModes;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Giden online-sipariş komut worker'ı: kasadan merkezi Integration Gateway'e iletir.
/// Hibrit: Channel sinyali = anlık (satırı doğrudan çeker); periyodik tarama (15 sn) ve
/// açılış taraması = dayanıklılık ağı (tur kaçarsa / süreç yeniden başlarsa kuyruk beklemede kalır).
/// </summary>
public sealed class OnlineOutboxWorker(
    OnlineMarketplaceRepository repo,
    ProviderRegistry providers,
    OnlineQueueSignal signal,
    DegradedModeState degraded,
    ILogger<OnlineOutboxWorker> log,
    StartupState? startup = null,
    OnlineGatewayOptions? hub = null,
    IHttpClientFactory? http = null,
    OnlineWorkerOwnership? ownership = null,
    OnlineItemsChangeService? itemsChange = null,
    OnlineMarketplaceService? online = null,
    Drabeno.LocalCore.Infrastructure.DatabaseLinkMonitor? link = null,
    ProductSoldOutService? soldOut = null,
    WhatsAppOrderNotifier? whatsapp = null) : BackgroundService
{
    /// <summary>
    /// Serves both as the channel read timeout and as the spacing between full sweeps.
    /// </summary>
    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A false result ends the service without processing anything.
        if (!await WaitUntilDatabaseReadyAsync(stoppingToken)) return;

        // Açılış taraması: Channel bellek-içi — süreç yeniden başlarken uçan sinyaller
        // sadece DB'de Pending duruyor.
        try { if (await IsOwnerAsync(stoppingToken)) await SweepAsync(stoppingToken); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { log.LogError(ex, "Online outbox açılış taraması başarısız; canlı kuyruk işlemeye devam ediyor."); }

        // The first periodic sweep comes one interval after the startup sweep.
        var nextSweep = DateTimeOffset.UtcNow + SweepInterval;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Created fresh each round; it fires on shutdown or after 15 seconds, whichever comes
            // first.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            wait.CancelAfter(SweepInterval);
            string? id = null;
            // On timeout, id stays null and the round goes on to the sweep check. When
            // stoppingToken itself is cancelled, the loop breaks.
            try { id = await signal.OutboxReader.ReadAsync(wait.Token); }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested) { /* periyodik tarama */ }
            catch (OperationCanceledException) { break; }

            // Skipping drops a signal already read from the channel; only a later sweep can reach
            // that row. The sweep check is skipped in that round as well.
            if (DatabaseLinkGate.ShouldSkipRound(link, log, "Online outbox")) continue;
            // Tek sahip: yalnız sahip terminal işler
            if (!await IsOwnerAsync(stoppingToken)) continue;

            // The marker asks for every pending id; this passes true to GetPendingOutboxIdsAsync,
            // where the sweep passes false.
            if (id == "*pending*")
            {
                // Tüm beklemedekiler
                try { foreach (var pid in await repo.GetPendingOutboxIdsAsync(stoppingToken, true)) await ProcessOneAsync(pid, stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Online outbox (anlık) taraması başarısız."); }
            }
            else if (id is not null) await ProcessOneAsync(id, stoppingToken);

            // Checked after every round, so sweeps still happen while signals arrive steadily.
            if (DateTimeOffset.UtcNow >= nextSweep)
            {
                try { await SweepAsync(stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { log.LogError(ex, "Online outbox taraması başarısız."); }
                nextSweep = DateTimeOffset.UtcNow + SweepInterval;
            }
        }
    }

    /// <summary>
    /// Without an ownership service, every instance treats itself as owner.
    /// </summary>
    private async Task<bool> IsOwnerAsync(CancellationToken ct)
        => ownership is null || await ownership.IsOwnerAsync(ct);

    private Task<bool> WaitUntilDatabaseReadyAsync(CancellationToken ct)
        => StartupReadiness.WaitAsync(startup, degraded, log, "online outbox", ct);

    private async Task SweepAsync(CancellationToken ct)
    {
        // Ids are processed one at a time, in the order the repository returns them.
        foreach (var id in await repo.GetPendingOutboxIdsAsync(ct, false))
            await ProcessOneAsync(id, ct);
    }

    private async Task ProcessOneAsync(string id, CancellationToken ct)
    {
        try
        {
            // A null claim ends processing without marking the row.
            var item = await repo.ClaimOutboxAsync(id, ct);
            if (item is null) return;

            // Mock provider: gerçek dış sistem yok; komutu gönderilmiş sayıp geç.
            if (string.Equals(item.ProviderCode, "mock", StringComparison.OrdinalIgnoreCase))
            {
                await repo.MarkOutboxSentAsync(id, ct);
                log.LogInformation("Online outbox (mock) gönderildi: {Command} order={OrderId}", item.Command, item.OrderId);
                return;
            }

            // WhatsApp bildirimi: komut Hub'a gitmez; HandleAsync true dönerse gönderildi sayılır.
            if (whatsapp is not null && string.Equals(item.ProviderCode, "whatsapp", StringComparison.OrdinalIgnoreCase))
            {
                // When HandleAsync returns false, the claimed row is marked neither sent nor
                // failed.
                try { if (await whatsapp.HandleAsync(item, ct)) await repo.MarkOutboxSentAsync(id, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Dead-lettered once the attempt count has reached the limit: AttemptCount 5
                    // with MaxAttempts 5 is dead.
                    var deadWa = item.AttemptCount >= item.MaxAttempts;
                    await repo.MarkOutboxFailedAsync(id, "WhatsApp bildirimi yazılamadı: " + ex.Message, deadWa, ct);
                    log.LogWarning(ex, "WhatsApp outbox komutu işlenemedi: {Command} order={OrderId} dead={Dead}", item.Command, item.OrderId, deadWa);
                }
                return;
            }

            // Merkezi hub'a POST.
            if (providers.Resolve(item.ProviderCode) is HubCanonicalProvider && hub is { Enabled: true } && http is not null)
            {
                // Returns success, a non-retryable flag, an error text and the parsed response
                // body.
                var (ok, hubDead, error, responseBody) = await SendToHubAsync(item, ct);
                if (ok)
                {
                    // Hub yanıtı tükendi kaydına işlendiyse satırın durumunu o servis belirler.
                    if (soldOut is not null && await soldOut.RecordWorkerHubResponseAsync(item, responseBody, ct))
                        return;
                    await repo.MarkOutboxSentAsync(id, ct);
                    log.LogInformation("Online outbox Hub'a iletildi: {Command} order={OrderId}", item.Command, item.OrderId);
                }
                else
                {
                    // A 4xx-class answer or an unknown brand key dead-letters immediately,
                    // whatever the attempt count.
                    var dead = hubDead || item.AttemptCount >= item.MaxAttempts;
                    await repo.MarkOutboxFailedAsync(id, error ?? "Hub komutu başarısız.", dead, ct);
                    if (dead) log.LogWarning("Online outbox DeadLetter (Hub): {Command} order={OrderId} {Error}", item.Command, item.OrderId, error);
                    // ITEMS_CHANGE DeadLetter olursa panel beklemede kalmasın.
                    if (dead && item.Command == "ITEMS_CHANGE" && item.OrderId is not null && itemsChange is not null)
                        await itemsChange.MarkFailedAsync(item.TenantId, item.BranchId, item.OrderId, item.ProviderCode, error, ct);
                    // Red platforma iletilemediyse sipariş buna göre işaretlenir.
                    if (dead && item.Command == "ORDER_REJECT" && item.OrderId is not null && online is not null)
                        await online.MarkPlatformNotNotifiedAsync(item.TenantId, item.BranchId, item.OrderId, item.ProviderCode,
                            error is { Length: > 120 } e ? e[..120] : error, ct);
                }
                return;
            }

            var deadLetter = item.AttemptCount >= item.MaxAttempts;
            // Reached for providers that are neither mock nor WhatsApp nor a usable hub setup; the
            // row fails and dead-letters at the attempt limit.
            await repo.MarkOutboxFailedAsync(id, "Merkezi Integration Gateway yapılandırılmadı (Faz 4). Komut gönderilemedi.", deadLetter, ct);
            if (deadLetter) log.LogWarning("Online outbox DeadLetter (gateway yok): {Command} order={OrderId}", item.Command, item.OrderId);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is only logged; the row keeps whatever state
            // the claim or earlier marks gave it.
            log.LogError(ex, "Online outbox komutu işlenirken hata. id={Id}", id);
        }
    }

    private async Task<(bool ok, bool deadLetter, string? error, JsonElement? responseBody)> SendToHubAsync(OnlineOutboxItem item, CancellationToken ct)
    {
        // Kanal-başı anahtar: HubBrandId'ye göre markanın anahtarı seçilir.
        var key = hub!.KeyFor(item.HubBrandId);
        if (key is null)
        {
            // Siparişin markası bu kasada tanımlı değil: yeniden denemek anlamsız → DeadLetter.
            const string msg = "Bu siparişin markası kasada tanımlı değil (Teknik Servis › Online sipariş bağlantısı › Ek markalar).";
            // Returned as dead-letter because retrying cannot supply a missing key.
            return (false, true, msg, null);
        }
        try
        {
            var client = http!.CreateClient("OnlineGateway");
            // A trailing "/" on BaseUrl is trimmed so the path is not doubled.
            using var req = new HttpRequestMessage(HttpMethod.Post, hub.BaseUrl.TrimEnd('/') + "/api/store/commands");
            // A null payload is sent as an empty JSON object.
            req.Content = new StringContent(item.PayloadJson ?? "{}", Encoding.UTF8, "application/json");
            req.Headers.Add("X-Store-Key", key);
            using var res = await client.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            // Success does not depend on the body: an empty or non-JSON body gives a null element.
            if (res.IsSuccessStatusCode) return (true, false, null, ParseBody(body));
            var code = (int)res.StatusCode;
            // The error keeps at most the first 300 characters of the response body.
            var msg2 = body.Length > 300 ? body[..300] : body;
            // 4xx (408/429 hariç) YENİDEN DENENMEZ → DeadLetter.
            var deadLetter = code >= 400 && code < 500 && code != 408 && code != 429;
            return (false, deadLetter, $"Hub {code}: {msg2}", null);
        }
        catch (HttpRequestException ex) { return (false, false, "Hub'a ulaşılamadı: " + ex.Message, null); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return (false, false, "Hub zaman aşımı.", null); }
    }

    private static JsonElement? ParseBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Cloned because the document is disposed when the method returns.
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }
}
