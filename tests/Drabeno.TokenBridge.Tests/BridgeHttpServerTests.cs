/*
 * Runs the token bridge in-process over real HTTP: a mock provider with a 20 ms callback delay
 * feeds an engine, which writes to a journal and is exposed by an HTTP server on a loopback port.
 * Bridge builds these in the same order as the bridge's own startup, starts the engine before the
 * server, and offers Get/Post helpers plus polling waits for the device and basket states. Each
 * test makes its own Bridge and drives it through the HTTP API and the mock provider's queued
 * behaviours. Tests then assert on the returned states, reason codes and how many baskets reached
 * the device.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Drabeno.TokenBridge.Tests;

/// <summary>The bridge as its Main joins it: engine + mock provider + journal + HTTP server on a loopback port.</summary>
public sealed class Bridge : IDisposable
{
    public readonly MockTokenProvider Provider = new(new MockTokenOptions { CallbackDelay = TimeSpan.FromMilliseconds(20) });
    public readonly TokenBridgeEngine Engine;
    public readonly BridgeHttpServer Server;
    public readonly HttpClient Http;

    /// <summary>
    /// A null journal falls back to an in-memory one; passing a file journal lets a test restart
    /// the bridge over the same data.
    /// </summary>
    public Bridge(IBasketJournal? journal = null, string? apiKey = null)
    {
        Engine = new TokenBridgeEngine(Provider, journal ?? new InMemoryBasketJournal());
        // Port 0 lets the server choose a free port; Server.Port is read afterwards to build the
        // client's base address.
        Server = new BridgeHttpServer(Engine, new BridgeHealth { Version = "test" }, 0, apiKey, new MockControlAdapter(Provider));
        Engine.Start();
        Server.Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Server.Port}") };
        // The key header is added only when a key is configured, so the default bridge is called
        // with no key.
        if (apiKey != null) Http.DefaultRequestHeaders.Add("X-Bridge-Key", apiKey);
    }

    public async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, path);
        // A string body is sent unchanged, which lets tests post malformed JSON; any other object
        // is serialized with Newtonsoft.
        if (body != null) req.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req);
        // Every response body is parsed as JSON, so an endpoint that returned non-JSON would throw
        // here.
        return (res.StatusCode, JToken.Parse(await res.Content.ReadAsStringAsync()));
    }

    public Task<(HttpStatusCode Status, JToken Body)> Get(string path) => Send(HttpMethod.Get, path);
    /// <summary>
    /// A null body becomes an empty JSON object, so every POST carries an application/json body.
    /// </summary>
    public Task<(HttpStatusCode Status, JToken Body)> Post(string path, object? body = null) => Send(HttpMethod.Post, path, body ?? new { });

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, which gives roughly five seconds plus request time
    /// before throwing TimeoutException.
    /// </summary>
    public async Task<JToken> WaitDevice(Func<JToken, bool> until)
    {
        for (var i = 0; i < 100; i++)
        {
            var (_, device) = await Get("/device");
            if (until(device)) return device;
            await Task.Delay(50);
        }
        throw new TimeoutException("device never reached the expected state");
    }

    /// <summary>
    /// Uses the same polling budget as WaitDevice, against a single basket record.
    /// </summary>
    public async Task<JToken> WaitBasket(string id, Func<JToken, bool> until)
    {
        for (var i = 0; i < 100; i++)
        {
            var (_, record) = await Get($"/baskets/{id}");
            if (until(record)) return record;
            await Task.Delay(50);
        }
        throw new TimeoutException("basket never reached the expected state");
    }

    public Task<JToken> WaitReady() => WaitDevice(d => (bool)d["Ready"]!);

    /// <summary>
    /// The two line totals 1500 + 2000 give the default 3500, so a different total makes the
    /// payment and expected total disagree with the items.
    /// </summary>
    public static BasketRequest Basket(string? tx = null, long total = 3500) => new()
    {
        BasketId = Guid.NewGuid().ToString(),
        DeviceTransactionId = tx ?? "tx-" + Guid.NewGuid().ToString("N"),
        SaleId = "sale-1",
        Items =
        {
            new BasketItem { Name = "Ekmek", PriceMinor = 1500, LineTotalMinor = 1500, Quantity = 1000, SectionNo = 3, TaxPercent = 2000 },
            new BasketItem { Name = "Süt", PriceMinor = 2000, LineTotalMinor = 2000, Quantity = 1000, SectionNo = 2, TaxPercent = 1000 },
        },
        Payments = { new BasketPayment { Type = 1, Description = "NAKIT", AmountMinor = (int)total } },
        ExpectedTotalMinor = total,
    };

    /// <summary>
    /// Disposed in reverse order of creation: client, then server, then engine.
    /// </summary>
    public void Dispose()
    {
        Http.Dispose();
        Server.Dispose();
        Engine.Dispose();
    }
}

public class BridgeHttpServerTests
{
    [Fact]
    public async Task Health_reports_the_provider_mode()
    {
        using var b = new Bridge();
        var (status, body) = await b.Get("/health");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("test", (string?)body["Version"]);
        Assert.Equal("mock", (string?)body["Mode"]);
    }

    [Fact]
    public async Task Device_is_ready_once_fiscal_info_is_read()
    {
        using var b = new Bridge();
        // Readiness is awaited because fiscal info is read asynchronously after the engine starts.
        var device = await b.WaitReady();
        Assert.Equal("Beko X30 TR", (string?)device["Model"]);
        Assert.Equal("MOCK-X30TR-0001", (string?)device["FiscalId"]);
        Assert.Equal(4, device["Sections"]!.Count());
    }

    [Fact]
    public async Task Refresh_and_reconnect_reread_the_device()
    {
        using var b = new Bridge();
        await b.WaitReady();
        // Each control call returns at once; readiness is awaited again after each to confirm the
        // device was read again.
        Assert.Equal(HttpStatusCode.OK, (await b.Post("/device/refresh")).Status);
        await b.WaitReady();
        Assert.Equal(HttpStatusCode.OK, (await b.Post("/device/reconnect")).Status);
        await b.WaitReady();
    }

    [Fact]
    public async Task Posted_basket_goes_to_the_device_once()
    {
        using var b = new Bridge();
        await b.WaitReady();
        var basket = Bridge.Basket();
        var (status, first) = await b.Post("/baskets", basket);
        // Posting the same BasketId twice must yield AlreadyKnown, and SendCount stays at 1.
        var (_, again) = await b.Post("/baskets", basket);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Submitted", (string?)first["Outcome"]);
        Assert.Equal("AlreadyKnown", (string?)again["Outcome"]);
        Assert.Equal(1, b.Provider.SendCount);
        // The payload sent to the device carries the basket id under the key basketID.
        Assert.Contains("\"basketID\":\"" + basket.BasketId + "\"", b.Provider.SentBaskets[0]);
    }

    [Fact]
    public async Task Long_poll_returns_the_device_result()
    {
        using var b = new Bridge();
        await b.WaitReady();
        var basket = Bridge.Basket();
        await b.Post("/baskets", basket);
        // waitSeconds=5 makes the GET wait for the device result instead of returning the current
        // state at once.
        var (status, record) = await b.Get($"/baskets/{basket.BasketId}?waitSeconds=5");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Completed", (string?)record["State"]);
        Assert.True((long)record["ReceiptNo"]! > 0);
        Assert.Equal(HttpStatusCode.NotFound, (await b.Get($"/baskets/{Guid.NewGuid()}")).Status);
    }

    [Fact]
    public async Task Unresolved_list_holds_the_basket_awaiting_a_callback()
    {
        using var b = new Bridge();
        await b.WaitReady();
        // NoCallback leaves the basket sent but never answered, so it stays Accepted.
        b.Provider.Enqueue(MockBehavior.NoCallback);
        var basket = Bridge.Basket();
        await b.Post("/baskets", basket);
        var (_, list) = await b.Get("/baskets?unresolved=true");
        var only = Assert.Single(list);
        Assert.Equal(basket.BasketId, (string?)only["BasketId"]);
        Assert.Equal("Accepted", (string?)only["State"]);
    }

    [Fact]
    public async Task Basket_is_found_by_its_transaction()
    {
        using var b = new Bridge();
        await b.WaitReady();
        var basket = Bridge.Basket("tx-42");
        await b.Post("/baskets", basket);
        var (status, record) = await b.Get("/baskets/by-transaction/tx-42");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(basket.BasketId, (string?)record["BasketId"]);
        Assert.Equal(HttpStatusCode.NotFound, (await b.Get("/baskets/by-transaction/tx-none")).Status);
    }

    [Fact]
    public async Task Abandon_needs_confirmation_and_frees_the_slot()
    {
        using var b = new Bridge();
        await b.WaitReady();
        b.Provider.Enqueue(MockBehavior.NoCallback);
        var basket = Bridge.Basket();
        await b.Post("/baskets", basket);
        // While a basket awaits its callback, the device reports BASKET_IN_FLIGHT and is not ready
        // for another.
        Assert.Equal("BASKET_IN_FLIGHT", (string?)(await b.Get("/device")).Body["ReadyReason"]);

        // Without ConfirmedNotProcessedOnDevice the abandon is refused with 409.
        var (refused, _) = await b.Post($"/baskets/{basket.BasketId}/abandon", new AbandonRequest());
        var (status, record) = await b.Post($"/baskets/{basket.BasketId}/abandon", new AbandonRequest { ConfirmedNotProcessedOnDevice = true, Operator = "u1" });

        Assert.Equal(HttpStatusCode.Conflict, refused);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Abandoned", (string?)record["State"]);
        // Waiting for readiness shows the abandoned basket no longer holds the device.
        await b.WaitReady();
    }

    [Fact]
    public async Task Basket_with_receipt_evidence_cannot_be_abandoned()
    {
        using var b = new Bridge();
        await b.WaitReady();
        // A success callback without a receipt number leaves the basket in Conflict.
        b.Provider.Enqueue(MockBehavior.SuccessWithoutReceiptNo);
        var basket = Bridge.Basket();
        await b.Post("/baskets", basket);
        var (_, record) = await b.Get($"/baskets/{basket.BasketId}?waitSeconds=5");
        Assert.Equal("Conflict", (string?)record["State"]);

        // Even with confirmation set, the abandon is refused because the basket has receipt
        // evidence.
        var (status, error) = await b.Post($"/baskets/{basket.BasketId}/abandon", new AbandonRequest { ConfirmedNotProcessedOnDevice = true });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("TOKEN_BASKET_HAS_RECEIPT", (string?)error["Code"]);
    }

    [Fact]
    public async Task Callback_for_an_unknown_basket_is_kept_as_orphan()
    {
        using var b = new Bridge();
        // No readiness wait is needed: the raised input names a basket the engine never saw.
        b.Provider.RaiseSerialIn(3, "{\"basketID\":\"nobody\",\"status\":0,\"receiptNo\":5}");
        var (status, orphans) = await b.Get("/orphans");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(3, (int)Assert.Single(orphans)["Type"]!);
    }

    [Fact]
    public async Task Mock_controls_drive_the_device()
    {
        using var b = new Bridge();
        await b.WaitReady();

        await b.Post("/mock/connected", new { value = false });
        Assert.Equal("DEVICE_DISCONNECTED", (string?)(await b.Get("/device")).Body["ReadyReason"]);
        // Device index 2 selects a model the bridge does not support; index 0 restores the
        // supported one.
        await b.Post("/mock/device-index", new { value = 2 });
        await b.Post("/mock/connected", new { value = true });
        await b.WaitDevice(d => (string?)d["ReadyReason"] == "DEVICE_MODEL_UNSUPPORTED");
        await b.Post("/mock/device-index", new { value = 0 });
        // A refresh is requested so the restored device index is read again.
        await b.Post("/device/refresh");
        await b.WaitReady();

        // Each queued behaviour applies to the next basket sent; the reply counts how many were
        // queued.
        var (status, queued) = await b.Post("/mock/script", new { behaviors = new[] { "fail" } });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(1, (int)queued["queued"]!);
        var basket = Bridge.Basket();
        await b.Post("/baskets", basket);
        Assert.Equal("Failed", (string?)(await b.Get($"/baskets/{basket.BasketId}?waitSeconds=5")).Body["State"]);
        // An unknown behaviour name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await b.Post("/mock/script", new { behaviors = new[] { "explode" } })).Status);
    }

    [Fact]
    public async Task Journal_keeps_an_unresolved_basket_across_a_restart()
    {
        var dir = Directory.CreateTempSubdirectory("token-journal");
        var path = Path.Combine(dir.FullName, "baskets.jsonl");
        var basket = Bridge.Basket();
        try
        {
            // The first bridge is disposed while its basket is still Accepted, which stands for
            // the restart.
            using (var b = new Bridge(new FileBasketJournal(path, TimeSpan.FromDays(1))))
            {
                await b.WaitReady();
                b.Provider.Enqueue(MockBehavior.NoCallback);
                await b.Post("/baskets", basket);
            }

            // A second bridge opened over the same journal file must reload that basket.
            using var again = new Bridge(new FileBasketJournal(path, TimeSpan.FromDays(1)));
            var (_, record) = await again.Get($"/baskets/{basket.BasketId}");
            Assert.Equal("Accepted", (string?)record["State"]);
            Assert.True((bool)record["BridgeRestartedSinceSend"]!);
            // FiscalInfoLoaded, rather than Ready, is awaited because the reloaded basket keeps
            // the device from becoming ready.
            await again.WaitDevice(d => (bool)d["FiscalInfoLoaded"]!);
            // A fresh basket is refused because the restored one is still in flight.
            var (_, refused) = await again.Post("/baskets", Bridge.Basket());
            Assert.Equal("Refused", (string?)refused["Outcome"]);
            Assert.Equal("BASKET_IN_FLIGHT", (string?)refused["Record"]!["Reason"]);
        }
        finally
        {
            // The temporary journal folder is removed even when an assertion fails.
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task Wrong_api_key_is_refused()
    {
        using var b = new Bridge(apiKey: "right");
        Assert.Equal(HttpStatusCode.OK, (await b.Get("/health")).Status);
        // The default header is replaced, so this request carries only the wrong key.
        b.Http.DefaultRequestHeaders.Remove("X-Bridge-Key");
        b.Http.DefaultRequestHeaders.Add("X-Bridge-Key", "wrong");
        var (status, body) = await b.Get("/health");
        // A wrong key is refused even on /health.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("UNAUTHORIZED", (string?)body["Code"]);
    }

    [Fact]
    public async Task Bad_bodies_are_refused()
    {
        using var b = new Bridge();
        // No readiness wait is needed: these bodies are refused at the HTTP layer before any
        // device check.
        Assert.Equal(HttpStatusCode.BadRequest, (await b.Post("/baskets", "{not json")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await b.Post("/baskets", new { basketId = "not-a-uuid", deviceTransactionId = "t", saleId = "s" })).Status);

        // Valid JSON sent as text/plain must still be refused with 415.
        using var plain = new StringContent("{}", Encoding.UTF8, "text/plain");
        using var res = await b.Http.PostAsync("/baskets", plain);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, res.StatusCode);
    }

    [Fact]
    public async Task Baskets_breaking_the_rules_are_refused_before_the_device()
    {
        using var b = new Bridge();
        await b.WaitReady();
        var wrongTotal = Bridge.Basket(total: 3400);
        var wrongSection = Bridge.Basket();
        // With TaxPercent changed, the first item no longer matches its section, and the bridge
        // reports SECTION_MISMATCH.
        wrongSection.Items[0].TaxPercent = 800;

        Assert.Equal("TOTAL_MISMATCH", (string?)(await b.Post("/baskets", wrongTotal)).Body["Record"]!["Reason"]);
        Assert.Equal("SECTION_MISMATCH", (string?)(await b.Post("/baskets", wrongSection)).Body["Record"]!["Reason"]);
        // Both rule breaks are refused before anything is sent, so SendCount stays 0.
        Assert.Equal(0, b.Provider.SendCount);
    }

    [Fact]
    public async Task Late_success_after_a_failure_turns_the_basket_into_a_conflict()
    {
        using var b = new Bridge();
        await b.WaitReady();
        // FailThenApprove sends a failure callback and then an approval, so the basket collects
        // two callbacks.
        b.Provider.Enqueue(MockBehavior.FailThenApprove);
        var basket = Bridge.Basket();
        await b.Post("/baskets", basket);
        // The wait ends only after both callbacks are recorded, so the state checked is the one
        // after the late success.
        var record = await b.WaitBasket(basket.BasketId, r => r["Callbacks"]!.Count() == 2);
        Assert.Equal("Conflict", (string?)record["State"]);
        Assert.Equal("LATE_SUCCESS_AFTER_FAILED", (string?)record["Reason"]);
    }
}
