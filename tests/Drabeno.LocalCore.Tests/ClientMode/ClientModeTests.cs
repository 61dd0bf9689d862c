/*
 * Runs the host on real Kestrel listeners and exercises its network faces with the client agent
 * and the waiter relay stub, loaded side by side through extern aliases. Each test picks a free
 * port and starts the host through Start, which also sets the daily admin secret. It signs in with
 * DailyPassword, a code derived from that secret and the current day. Pairing yields a certificate
 * fingerprint that UpstreamConnection then pins, so later requests succeed only against that
 * certificate. WaitAsync polls background state, such as bridge connection or configuration, with
 * a bounded wait.
 */
extern alias clientagent;
extern alias waiterrelay;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Drabeno.LocalCore.Bridge;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using AgentConfigStore = clientagent::Drabeno.ClientAgent.AgentConfigStore;
using ISecretProtector = clientagent::Drabeno.ClientAgent.ISecretProtector;
using PairCommand = clientagent::Drabeno.ClientAgent.PairCommand;
using PairingService = clientagent::Drabeno.ClientAgent.PairingService;
using UpstreamConnection = clientagent::Drabeno.ClientAgent.UpstreamConnection;
using UpstreamForwarder = clientagent::Drabeno.ClientAgent.UpstreamForwarder;
using WaiterRelayServer = waiterrelay::Drabeno.Stubs.WaiterRelay.WaiterRelayServer;

namespace Drabeno.LocalCore.Tests.ClientMode;

/// <summary>
/// 026 on real Kestrel listeners (the client listener is HTTPS): Program always binds 7793, so these
/// run where that port is free (e.g. in a private network namespace).
/// </summary>
public sealed class ClientModeTests
{
    /// <summary>
    /// Used by Start, which hands it to the host, and by DailyPassword, which derives the sign-in
    /// code from it; the two must stay equal.
    /// </summary>
    private const string DailySecret = "gunluk-anahtar";

    [Fact]
    public async Task A_client_pc_pairs_over_https_with_the_pinned_certificate_and_its_requests_pass_the_gate()
    {
        // Any free loopback port for the client listener; the back-office port stays fixed.
        var port = FreePort();
        using var host = Start(new() { ["ClientMode:Listener:Enabled"] = "true", ["ClientMode:Port"] = port.ToString(CultureInfo.InvariantCulture) });
        // Pairing codes are issued under the technician's daily session.
        var daily = await DailyAdminAsync(host);
        var issued = await daily.PostAsJsonAsync("/technical/client-devices/pairing-codes", new { name = "Kasa 2" });
        Assert.Equal(HttpStatusCode.OK, issued.StatusCode);
        var code = await issued.Content.ReadFromJsonAsync<JsonElement>();
        // The hex SHA-256 fingerprint of the listener's certificate, which the agent pins.
        var pin = code.GetProperty("certSha256").GetString()!;
        // Agent state lives in a subfolder of the host's data directory, with secrets stored as
        // given by PlainProtector.
        var store = new AgentConfigStore(Path.Combine(host.DataDir, "agent"), new PlainProtector());
        var pairing = new PairingService(store, NullLogger<PairingService>.Instance);

        // Right pin with a made-up code: refused by the code check.
        var wrongCode = await pairing.PairAsync(new PairCommand("127.0.0.1", port, "000000", pin), default);
        // Right code with 64 hex characters of A as the pin: refused as a certificate mismatch.
        // The code must still pair on the next line, so this attempt must not use it up.
        var wrongPin = await pairing.PairAsync(new PairCommand("127.0.0.1", port, code.GetProperty("code").GetString()!, new string('A', 64)), default);
        var paired = await pairing.PairAsync(new PairCommand("127.0.0.1", port, code.GetProperty("code").GetString()!, pin), default);

        Assert.Equal("CLIENT_PAIR_INVALID_CODE", wrongCode.Code);
        Assert.Equal("PAIR_CERT_MISMATCH", wrongPin.Code);
        Assert.True(paired.Ok, paired.Message);
        // The stored fingerprint is the one from the code response, compared with
        // FingerprintEquals rather than plain string equality.
        Assert.True(UpstreamConnection.FingerprintEquals(pin, store.Current!.CertSha256));

        // The agent forwards a till request with the device headers; 026 answers it.
        using var upstream = new UpstreamConnection(seen => UpstreamConnection.FingerprintEquals(store.Current!.CertSha256, seen));
        // The connection's validator accepts only a server certificate matching the stored
        // fingerprint, so a successful forward proves the pin works.
        var forwarder = new UpstreamForwarder(store, upstream, NullLogger<UpstreamForwarder>.Instance);
        var context = new DefaultHttpContext();
        context.Request.Method = "GET";
        context.Request.Path = "/health/live";
        // Gives the forwarder a writable body to copy the upstream reply into.
        context.Response.Body = new MemoryStream();
        // The forwarder sends the context's request upstream and writes the reply's status onto
        // context.Response.
        await forwarder.ForwardAsync(context);
        Assert.Equal(StatusCodes.Status200OK, context.Response.StatusCode);

        // The gate: no device headers, or a path outside the client surface, is refused.
        using var bare = new HttpClient(UpstreamConnection.CreateHandler(_ => true)) { BaseAddress = new Uri($"https://127.0.0.1:{port}") };
        // bare trusts any certificate, so TLS succeeds and only the gate decides; without device
        // headers it answers 401.
        var noHeaders = await bare.GetAsync("/health/live");
        // CreateRequest supplies valid device headers, so this request is refused for its path
        // alone: /setup/status lies outside the client surface and gets 403.
        using var setup = clientagent::Drabeno.ClientAgent.UpstreamForwarder.CreateRequest(store.Current!, HttpMethod.Get, "/setup/status");
        var outside = await bare.SendAsync(setup);
        Assert.Equal(HttpStatusCode.Unauthorized, noHeaders.StatusCode);
        Assert.Contains("CLIENT_DEVICE_UNAUTHORIZED", await noHeaders.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, outside.StatusCode);
        Assert.Contains("CLIENT_SURFACE_DENIED", await outside.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_receipt_for_the_client_pcs_printer_is_handed_to_its_agent_and_finished_by_the_agents_result()
    {
        var port = FreePort();
        using var host = Start(new() { ["ClientMode:Listener:Enabled"] = "true", ["ClientMode:Port"] = port.ToString(CultureInfo.InvariantCulture) });
        var daily = await DailyAdminAsync(host);
        var issued = await (await daily.PostAsJsonAsync("/technical/client-devices/pairing-codes", new { name = "Kasa 2" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var store = new AgentConfigStore(Path.Combine(host.DataDir, "agent"), new PlainProtector());
        // Pairs with the real code and pin from the response; every later call reuses the stored
        // pairing.
        var paired = await new PairingService(store, NullLogger<PairingService>.Instance).PairAsync(
            new PairCommand("127.0.0.1", port, issued.GetProperty("code").GetString()!, issued.GetProperty("certSha256").GetString()), default);
        Assert.True(paired.Ok, paired.Message);
        var pairing = store.Current!;
        using var upstream = new UpstreamConnection(seen => UpstreamConnection.FingerprintEquals(pairing.CertSha256, seen));
        // The cashier at the client PC signs in through its agent and keeps a Windows printer on that PC.
        var token = "";
        // Builds each request with the pairing's device headers, adds a JSON body when one is
        // given, and adds the bearer token once login has filled it in. token is captured by the
        // closure, so calls made after login pick it up.
        async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
        {
            using var request = UpstreamForwarder.CreateRequest(pairing, method, path);
            if (body is not null) request.Content = JsonContent.Create(body);
            if (token.Length > 0) request.Headers.Authorization = new("Bearer", token);
            return await upstream.Client.SendAsync(request);
        }
        // Empty username with the code of the day, the same sign-in DailyAdminAsync uses, but sent
        // through the client listener.
        var login = await SendAsync(HttpMethod.Post, "/auth/login", new { username = "", password = DailyPassword() });
        token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
        // A WINDOWS_SPOOLER printer, whose jobs the test expects to be handed to the agent through
        // its job queue.
        var saved = await SendAsync(HttpMethod.Post, "/printers", new
        {
            name = "Kasa 2 fiş yazıcısı", role = "SALE", connectionType = "WINDOWS_SPOOLER", windowsPrinterName = "POS-80",
            isDefault = true, isActive = true, usbInterface = 0, port = 0, connectTimeoutMs = 2000, printTimeoutMs = 5000,
            paperWidthMm = 80, charactersPerLine = 48, encoding = "CP857", codePageNumber = 13,
            cutEnabled = true, cutType = "PARTIAL", feedLinesBeforeCut = 3,
            drawerEnabled = false, drawerOpenOn = "MANUAL_ONLY", drawerPin = 0, drawerPulseOnMs = 100, drawerPulseOffMs = 100,
            autoPrint = false, copies = 1, logoWidthPx = 0, isGlobalDefault = false, additionalRoles = Array.Empty<string>(),
        });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var printerId = (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();

        // Not awaited: the long poll may wait up to 25 seconds for a job.
        var poll = SendAsync(HttpMethod.Get, "/client/print-jobs/next?waitSeconds=25");
        // Gives the poll time to be waiting before the test print creates a job.
        await Task.Delay(500);
        // Also not awaited: the test print is expected to finish only after the agent reports a
        // result.
        var printing = SendAsync(HttpMethod.Post, $"/printers/{printerId}/test-print");
        var job = await (await poll).Content.ReadFromJsonAsync<JsonElement>();
        // Posting ok and physicallyConfirmed for the polled job is what lets the pending test
        // print complete.
        var finished = await SendAsync(HttpMethod.Post, $"/client/print-jobs/{job.GetProperty("jobId").GetString()}/result",
            new { ok = true, physicallyConfirmed = true });
        var printed = await printing;

        // The job spells the connection type WindowsSpooler, not the WINDOWS_SPOOLER sent when the
        // printer was saved.
        Assert.Equal("WindowsSpooler", job.GetProperty("connectionType").GetString());
        Assert.Equal("POS-80", job.GetProperty("windowsPrinterName").GetString());
        // Convert.FromBase64String throws on malformed input, so this checks that the payload
        // decodes and is non-empty.
        Assert.NotEmpty(Convert.FromBase64String(job.GetProperty("dataBase64").GetString()!));
        Assert.True(finished.IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.OK, printed.StatusCode);
    }

    [Fact]
    public async Task The_core_connects_to_the_waiter_relay_answers_allowed_routes_and_reconnects_after_the_relay_is_gone()
    {
        var relayPort = FreePort();
        // The relay stub listens on plain HTTP and reports how many connections have reached it.
        var relay = await WaiterRelayServer.StartAsync($"http://127.0.0.1:{relayPort}");
        // The site-address file is written into a new data directory before the host is started on
        // it; its baseUrl points at the relay.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dataDir, "Data"));
        File.WriteAllText(Path.Combine(dataDir, "Data", "site-address.json"),
            JsonSerializer.Serialize(new { slug = "deniz", baseUrl = relay.BaseUrl, receivedAtUtc = DateTimeOffset.UtcNow }));
        // Backoff starting at 200 ms and capped at 1 second keeps reconnects well inside
        // WaitAsync's limit of about 15 seconds.
        using var host = Start(new()
        {
            ["CloudSync:Enabled"] = "true",
            ["CloudSync:BaseUrl"] = relay.BaseUrl,
            ["CloudSync:DeviceSecret"] = "cihaz-sirri",
            ["Waiter:RemoteEnabled"] = "true",
            ["Bridge:LocalBaseUrl"] = "http://127.0.0.1:7793",
            ["Bridge:BackoffInitialMs"] = "200",
            ["Bridge:BackoffMaxSeconds"] = "1",
        }, dataDir);
        // Connection state is checked only once startup reports Ready; Detail explains a failure.
        var started = await Tenancy.TestSupport.StartedAsync(host.Services);
        Assert.True(started.Phase == Drabeno.LocalCore.Infrastructure.StartupPhase.Ready, started.Detail);
        var state = host.Services.GetRequiredService<BridgeState>();
        await WaitAsync(() => state.IsConnected);
        using var waiter = new HttpClient { BaseAddress = new Uri(relay.BaseUrl) };

        // Requests under /relay/garson/ reach the core through the bridge, and the rest of the
        // path is matched against the allowed routes.
        var allowed = await waiter.GetAsync("/relay/garson/health/live");
        // A route outside the allowed set comes back through the relay as 404, unlike the 403 from
        // the client listener.
        var outside = await waiter.GetAsync("/relay/garson/setup/status");

        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, outside.StatusCode);
        // Exactly one connection has reached the relay so far.
        Assert.Equal(1, relay.Connections);

        // Stopping the relay must drop the bridge before a new relay is started on the same port.
        await relay.DisposeAsync();
        await WaitAsync(() => !state.IsConnected);
        await using var again = await WaiterRelayServer.StartAsync($"http://127.0.0.1:{relayPort}");
        // Waits until the core has reconnected, and to the new relay exactly once, before the
        // route is tried again.
        await WaitAsync(() => state.IsConnected && again.Connections == 1);
        Assert.Equal(HttpStatusCode.OK, (await waiter.GetAsync("/relay/garson/health/live")).StatusCode);
    }

    [Fact]
    public async Task The_waiter_lan_port_answers_over_https_with_the_certificate_the_handheld_pairing_code_pins()
    {
        var port = FreePort();
        using var host = Start(new() { ["Waiter:LanEnabled"] = "true", ["Waiter:Port"] = port.ToString(CultureInfo.InvariantCulture) });
        var daily = await DailyAdminAsync(host);
        var issued = await daily.PostAsJsonAsync("/handheld/pairing-codes", new { name = "Depo el terminali" });
        Assert.Equal(HttpStatusCode.OK, issued.StatusCode);
        // qrPayload is itself a JSON string and is parsed again to read its TLS fields.
        using var qr = JsonDocument.Parse((await issued.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("qrPayload").GetString()!);
        var pin = qr.RootElement.GetProperty("tlsCertSha256").GetString()!;

        string? seen = null;
        // The validator records the fingerprint the server presents and accepts it, so the
        // comparison with the pin happens afterwards.
        using var lan = new HttpClient(UpstreamConnection.CreateHandler(fp => (seen = fp) is not null)) { BaseAddress = new Uri($"https://127.0.0.1:{port}") };
        var live = await lan.GetAsync("/health/live");

        Assert.True(qr.RootElement.GetProperty("tlsEnabled").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, live.StatusCode);
        Assert.True(UpstreamConnection.FingerprintEquals(pin, seen!));
    }

    /// <summary>
    /// Adds the daily secret to the caller's dictionary, then starts real Kestrel listeners on the
    /// given or default data directory.
    /// </summary>
    private static LocalCoreHost Start(Dictionary<string, string> settings, string? dataDir = null)
    {
        settings["DRABENO_DAILY_ADMIN_SECRET"] = DailySecret;
        var host = new LocalCoreHost(dataDir, settings);
        host.UseKestrel();
        host.StartServer();
        return host;
    }

    /// <summary>First setup on the back-office port, then a sign-in with the technician's code of the day.</summary>
    private static async Task<HttpClient> DailyAdminAsync(LocalCoreHost host)
    {
        // Setup runs only after startup reports Ready, and sign-in waits until activation has set
        // Terminal:Id in configuration.
        var started = await Tenancy.TestSupport.StartedAsync(host.Services);
        Assert.True(started.Phase == Drabeno.LocalCore.Infrastructure.StartupPhase.Ready, started.Detail);
        var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:7793") };
        (await client.PostAsJsonAsync("/setup/activate", FirstSetup.Activation)).EnsureSuccessStatusCode();
        var config = host.Services.GetRequiredService<IConfiguration>();
        await WaitAsync(() => !string.IsNullOrEmpty(config["Terminal:Id"]));
        // An empty username with the code of the day signs in the technician; the bearer header
        // then goes on every later request from this client.
        var login = await client.PostAsJsonAsync("/auth/login", new { username = "", password = DailyPassword() });
        client.DefaultRequestHeaders.Authorization = new("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        return client;
    }

    /// <summary>The technician's code of the day (Europe/Istanbul).</summary>
    private static string DailyPassword()
    {
        // The day follows Istanbul's calendar, not UTC's, so near UTC midnight the two differ.
        var day = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"))
            .ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // HMAC-SHA256 over the yyyyMMdd text, keyed by DailySecret.
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(DailySecret), Encoding.UTF8.GetBytes(day));
        // The first 8 bytes are read as an unsigned long, reduced mod 100 000 000 and zero-padded
        // to 8 digits; a remainder of 4217 gives 00004217.
        return (BitConverter.ToUInt64(mac, 0) % 100_000_000UL).ToString("D8", CultureInfo.InvariantCulture);
    }

    private static async Task WaitAsync(Func<bool> done)
    {
        // Up to 150 tries 100 ms apart, about 15 seconds in all.
        for (var i = 0; i < 150 && !done(); i++)
            await Task.Delay(100);
        // One last check, so a condition that turns true at the very end passes and a timeout
        // fails with an assertion.
        Assert.True(done());
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port; disposing the probe frees it for the host.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>The agent keeps its secret with DPAPI on Windows; here it is kept as given.</summary>
    private sealed class PlainProtector : ISecretProtector
    {
        /// <summary>
        /// Both directions return their input unchanged, so the stored text is the secret itself.
        /// </summary>
        public string Protect(string plain) => plain;
        public string? Unprotect(string protectedText) => protectedText;
    }
}
