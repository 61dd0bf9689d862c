/*
 * Tests drive TokenFiscalAdapter two ways: through a local bridge whose provider is a mock device,
 * and wirelessly through a Token cloud stub. Bridge starts the engine and its HTTP server on a
 * loopback port, then waits until the mock device reports ready; each test disposes it. Sell runs
 * a 35.00 two-item cash sale and asserts every step before completion, leaving only the completion
 * result to the test. Mock behaviours, injected serial messages and stub pay calls steer sales to
 * failure, timeout, recovery or completion. The last tests cover auth and configuration refusals
 * and QR parsing.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;
using Drabeno.Stubs.TokenCloud;
using Drabeno.TokenBridge;

namespace Drabeno.Drivers.Fiscal.TokenXConnect.Tests;

internal sealed class Clients : IHttpClientFactory
{
    /// <summary>
    /// Ignores the name and returns a new plain client each time, so no handler or base address
    /// comes from configuration.
    /// </summary>
    public HttpClient CreateClient(string name) => new();
}

/// <summary>The 022 bridge with its mock provider on a loopback port, as its Main starts it.</summary>
internal sealed class Bridge : IDisposable
{
    /// <summary>
    /// The mock device sends its callbacks after 20 ms.
    /// </summary>
    public readonly MockTokenProvider Provider = new(new MockTokenOptions { CallbackDelay = TimeSpan.FromMilliseconds(20) });
    private readonly TokenBridgeEngine _engine;
    private readonly BridgeHttpServer _server;

    public Bridge(string? apiKey = null)
    {
        // The engine gets an in-memory basket journal, so nothing carries over between tests.
        _engine = new TokenBridgeEngine(Provider, new InMemoryBasketJournal());
        // Port 0 is passed, and Url reads the real port back from _server.Port. apiKey is handed
        // through so that one test can require a key.
        _server = new BridgeHttpServer(_engine, new BridgeHealth { Version = "test" }, 0, apiKey, new MockControlAdapter(Provider));
        // The engine is started before the server that exposes it.
        _engine.Start();
        _server.Start();
    }

    public string Url => $"http://127.0.0.1:{_server.Port}";

    public async Task<Bridge> Ready()
    {
        // Polls up to 100 × 50 ms = 5 s, and the assert fails the test if the device never becomes
        // ready.
        for (var i = 0; i < 100 && !_engine.GetDevice().Ready; i++) await Task.Delay(50);
        Assert.True(_engine.GetDevice().Ready);
        return this;
    }

    public void Dispose()
    {
        // The server is disposed before the engine it calls into.
        _server.Dispose();
        _engine.Dispose();
    }
}

public class TokenFiscalAdapterTests
{
    private static TokenConnectionOptions Options(string url, string? key = null, bool allowMock = true, int resultSeconds = 10)
        => new(url, key!, "", 5, TimeSpan.FromSeconds(resultSeconds), allowMock, TokenQuantityMode.LineTotalAtUnitQuantity);

    private static TokenFiscalAdapter Wired(string url, string? key = null, bool allowMock = true, int resultSeconds = 10)
        => new(new HttpTokenBridgeClient(new Clients(), Options(url, key, allowMock, resultSeconds)), Options(url, key, allowMock, resultSeconds));

    private static async Task<FiscalResult<FiscalReceipt>> Sell(TokenFiscalAdapter adapter, string tx)
    {
        var ct = CancellationToken.None;
        var begin = await adapter.BeginFiscalSaleAsync(new BeginFiscalSaleRequest("sale-" + tx, tx, "T1", "Kasiyer", ""), ct);
        Assert.True(begin.IsSuccess, begin.Error?.Code);
        var handle = begin.Value!;
        // Ekmek at 15.00 and 20 %, plus two Süt at 10.00 and 10 %, make 35.00, which is paid in
        // cash below.
        Assert.True((await adapter.AddItemAsync(handle, new FiscalItem(1, "Ekmek", new QuantityScaled(1000), "Adet", new MoneyMinor(1500), new VatRateBp(2000)), ct)).IsSuccess);
        Assert.True((await adapter.AddItemAsync(handle, new FiscalItem(2, "Süt", new QuantityScaled(2000), "Adet", new MoneyMinor(1000), new VatRateBp(1000)), ct)).IsSuccess);
        Assert.True((await adapter.AddPaymentAsync(handle, new FiscalPayment(FiscalPaymentMethod.Cash, new MoneyMinor(3500), null), ct)).IsSuccess);
        return await adapter.CompleteSaleAsync(handle, ct);
    }

    [Fact]
    public async Task Sale_through_the_bridge_is_completed_with_a_receipt()
    {
        using var bridge = await new Bridge().Ready();
        var result = await Sell(Wired(bridge.Url), "tx-1");

        Assert.True(result.IsSuccess, result.Error?.Code);
        Assert.Equal("900001", result.Value!.FiscalReceiptNo);
        Assert.Equal(3500, result.Value.Total.Minor);
        // The 10 % group (2 × 10.00 = 2000) is expected before the 20 % group (1500).
        Assert.Equal(new long[] { 2000, 1500 }, result.Value.VatBreakdown.Select(b => b.Gross.Minor));
        // In this quantity mode the two-unit line reaches the provider as a single line named Süt
        // x2.
        Assert.Contains("\"name\":\"Süt x2\"", bridge.Provider.SentBaskets.Single());
    }

    [Fact]
    public async Task Sale_the_device_refuses_fails_without_a_receipt()
    {
        using var bridge = await new Bridge().Ready();
        // The mock device refuses the next sale.
        bridge.Provider.Enqueue(MockBehavior.Fail);
        var result = await Sell(Wired(bridge.Url), "tx-2");

        Assert.False(result.IsSuccess);
        Assert.Equal("TOKEN_SALE_FAILED", result.Error!.Code);
    }

    [Fact]
    public async Task Unresolved_basket_is_recovered_once_the_device_answers()
    {
        using var bridge = await new Bridge().Ready();
        var adapter = Wired(bridge.Url, resultSeconds: 1);
        // A 1 s result timeout, plus a mock that never calls back, leaves the sale unresolved.
        bridge.Provider.Enqueue(MockBehavior.NoCallback);

        var timedOut = await Sell(adapter, "tx-3");
        Assert.Equal("TOKEN_CALLBACK_TIMEOUT", timedOut.Error!.Code);
        // The timed-out basket stays open as the active document, and recovery reports manual
        // action while no answer exists.
        var open = await adapter.GetActiveDocumentAsync(CancellationToken.None);
        Assert.Equal("tx-3", open.Value!.DeviceTransactionId);
        var pending = await adapter.RecoverInterruptedTransactionAsync("tx-3", null, CancellationToken.None);
        Assert.Equal(FiscalSaleState.RequiresManualAction, pending.Value!.ResolvedState);

        // The device's answer is injected late as a serial message, keyed by the basket id the
        // adapter derives from tx-3 and carrying receipt 77.
        bridge.Provider.RaiseSerialIn(3, "{\"basketID\":\"" + TokenSaleMapper.BasketIdFor("tx-3") + "\",\"status\":0,\"receiptNo\":77,\"zNo\":4}");
        var recovered = await adapter.RecoverInterruptedTransactionAsync("tx-3", null, CancellationToken.None);

        // Once the answer exists, recovery returns the completed receipt with the original 35.00
        // total.
        Assert.Equal(FiscalSaleState.Completed, recovered.Value!.ResolvedState);
        Assert.Equal("77", recovered.Value.Receipt!.FiscalReceiptNo);
        Assert.Equal(3500, recovered.Value.Receipt.Total.Minor);
    }

    [Fact]
    public async Task Bridge_failures_are_told_apart()
    {
        using var bridge = await new Bridge(apiKey: "right").Ready();
        var ct = CancellationToken.None;

        Assert.True((await Wired(bridge.Url, "right").HealthCheckAsync(ct)).IsSuccess);
        // A wrong key, a bridge running a mock provider when mocks are not allowed, and a port
        // with nothing listening each get their own code.
        Assert.Equal("TOKEN_BRIDGE_AUTH", (await Wired(bridge.Url, "wrong").HealthCheckAsync(ct)).Error!.Code);
        Assert.Equal("TOKEN_MOCK_BRIDGE", (await Wired(bridge.Url, "right", allowMock: false).HealthCheckAsync(ct)).Error!.Code);
        Assert.Equal("TOKEN_BRIDGE_UNREACHABLE", (await Wired("http://127.0.0.1:1").HealthCheckAsync(ct)).Error!.Code);
    }

    private static TokenCloudOptions Cloud(string url, string secret = "drabeno-secret", string terminal = "AV00000001")
        => new(url, url + "/api", "drabeno-client", secret, terminal, false, "drabeno", 5,
            TimeSpan.FromMilliseconds(50), null, TokenCloudOptions.DefaultUnconfirmedPostGrace);

    private static TokenFiscalAdapter Wireless(TokenCloudOptions cloud)
        => new(new TokenCloudClient(new Clients(), cloud), new TokenConnectionOptions("", "", "", 5, TimeSpan.FromSeconds(10), false, TokenQuantityMode.LineTotalAtUnitQuantity));

    [Fact]
    public async Task Wireless_sale_is_completed_through_the_token_cloud()
    {
        await using var cloud = TokenCloudStub.Create(new TokenCloudStubOptions(), "http://127.0.0.1:0");
        await cloud.StartAsync();
        var adapter = Wireless(Cloud(cloud.Address()));
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Address()) };

        // Deliberately not awaited: the loop below acts as the terminal, posting a completed
        // outcome every 50 ms until the stub accepts it, for at most 100 tries.
        var sale = Sell(adapter, "tx-w");
        HttpResponseMessage paid;
        var tries = 0;
        do
        {
            await Task.Delay(50);
            paid = await http.PostAsync("/device/terminals/AV00000001/pay", new StringContent("{\"outcome\":\"completed\"}"));
        } while (!paid.IsSuccessStatusCode && ++tries < 100);
        var result = await sale;

        // An adapter built on the cloud client identifies itself with the wireless provider code.
        Assert.Equal(TokenFiscalAdapter.WirelessProviderCode, adapter.DriverKey);
        Assert.True(result.IsSuccess, result.Error?.Code);
        // The first cloud sale is expected to get receipt number 1.
        Assert.Equal("1", result.Value!.FiscalReceiptNo);
        Assert.Equal(3500, result.Value.Total.Minor);
    }

    [Fact]
    public async Task Cloud_refusals_reach_the_driver_as_their_codes()
    {
        await using var cloud = TokenCloudStub.Create(new TokenCloudStubOptions(), "http://127.0.0.1:0");
        await cloud.StartAsync();
        var ct = CancellationToken.None;

        // A wrong secret, an unknown terminal and a non-HTTP address each reach the driver as a
        // distinct code.
        Assert.Equal("TOKEN_CLOUD_AUTH", (await Wireless(Cloud(cloud.Address(), secret: "wrong")).HealthCheckAsync(ct)).Error!.Code);
        Assert.Equal("TOKEN_TERMINAL_UNKNOWN", (await Wireless(Cloud(cloud.Address(), terminal: "AV99999999")).HealthCheckAsync(ct)).Error!.Code);
        Assert.Equal("TOKEN_CLOUD_NOT_CONFIGURED", (await Wireless(Cloud("ftp://nowhere")).HealthCheckAsync(ct)).Error!.Code);
    }

    [Fact]
    public void Terminal_qr_is_read_only_when_well_formed()
    {
        // Surrounding spaces are trimmed and the three underscore-separated parts are returned. A
        // missing part, or a terminal id like AV-1, gives null.
        Assert.Equal(("cid", "secret", "AV12345678"), TokenCloudOptions.ParseQr(" cid_secret_AV12345678 "));
        Assert.Null(TokenCloudOptions.ParseQr("cid_AV12345678"));
        Assert.Null(TokenCloudOptions.ParseQr("cid_secret_AV-1"));
    }
}
