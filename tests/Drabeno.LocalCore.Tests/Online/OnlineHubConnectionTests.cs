/*
 * Checks that a technician can save the online hub store key and that the program runs on it after
 * a restart. The hub server comes from another assembly through the onlinehub alias. ReachingHub
 * wraps a LocalCoreHost so that the OnlineGateway HTTP client reaches that server under the hub's
 * fixed host name, and SignInAsync gives clients a bearer token. Two hosts share one temporary
 * data folder: the first activates and saves the key, and the second starts from that saved state.
 */
extern alias onlinehub;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.LocalCore.Tests.Tenancy;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OnlineHubServer = onlinehub::Drabeno.Stubs.OnlineHub.OnlineHubServer;

namespace Drabeno.LocalCore.Tests.Online;

public sealed class OnlineHubConnectionTests
{
    /// <summary>
    /// Daily admin secret given to both hosts; DailyPassword derives the technician's password from
    /// it.
    /// </summary>
    private const string Secret = "gunluk-anahtar";
    /// <summary>
    /// The host name the program's hub address uses, and the one ConnectCallback matches on.
    /// </summary>
    private const string HubHost = "hub.storelink.example";

    /// <summary>
    /// The program with the platform's hub name resolved to the stand-in and its certificate trusted by its
    /// fingerprint, as the machine's name service and an installed root would do; the hub address stays the
    /// program's own (https://hub.storelink.example).
    /// </summary>
    private static WebApplicationFactory<Program> ReachingHub(LocalCoreHost host, OnlineHubServer hub) =>
        host.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddHttpClient("OnlineGateway")
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                ConnectCallback = async (context, ct) =>
                {
                    // Connections to the hub name are dialed to loopback on the hub's chosen port
                    // while the request keeps its host name, so TLS still sees the hub name. Any
                    // other host is dialed as asked.
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    await socket.ConnectAsync(context.DnsEndPoint.Host == HubHost
                        ? new IPEndPoint(IPAddress.Loopback, new Uri(hub.BaseUrl).Port) : context.DnsEndPoint, ct);
                    // With ownsSocket true, disposing the stream closes the socket. The
                    // certificate is accepted only if the uppercase hex of its SHA-256 hash equals
                    // the hub's fingerprint exactly.
                    return new NetworkStream(socket, ownsSocket: true);
                },
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null
                        && Convert.ToHexString(cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)) == hub.CertificateFingerprint,
                },
            })));

    /// <summary>
    /// Signs in with the given credentials and sets the returned access token as bearer. The login
    /// status is not checked, so a failed login shows up as a missing accessToken property.
    /// </summary>
    private static async Task<HttpClient> SignInAsync(WebApplicationFactory<Program> app, string username, string password)
    {
        var client = app.CreateClient();
        var login = await client.PostAsJsonAsync("/auth/login", new { username, password });
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        return client;
    }

    [Fact]
    public async Task The_hub_connection_is_saved_with_a_key_the_hub_knows_and_used_after_a_restart_and_a_key_it_rejects_is_refused()
    {
        // Port 0 lets the system choose a free port, which ReachingHub reads back from BaseUrl.
        // The hub knows only the store key added next.
        await using var hub = await OnlineHubServer.StartAsync("https://127.0.0.1:0", HubHost);
        hub.AddStore(OnlineHubOrderTests.StoreKey, [OnlineHubOrderTests.Provider]);
        // A fresh temp folder shared by both hosts, so the second host starts from what the first
        // one saved.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        var settings = new Dictionary<string, string> { ["DRABENO_DAILY_ADMIN_SECRET"] = Secret };

        HttpResponseMessage rejected, saved;
        using (var first = new LocalCoreHost(dataDir, settings))
        using (var app = ReachingHub(first, hub))
        {
            // Activation goes through the hub-reaching app, so setup and both key checks run on
            // the same program instance.
            await FirstSetup.ActivateAsync(app);
            // The technician, signed in with the code of the day, pastes the key from the hub console.
            var daily = await SignInAsync(app, "", ContentAndFirmAddressTests.DailyPassword(Secret));
            // The unknown key is tried first and must be refused with ONLINE_HUB_KEY_REJECTED
            // before the known key is saved.
            rejected = await daily.PutAsJsonAsync("/technical/online-hub", new { storeKey = "mhp_bilinmeyen_anahtar_0001" });
            saved = await daily.PutAsJsonAsync("/technical/online-hub", new { storeKey = OnlineHubOrderTests.StoreKey });
        }
        Assert.Equal(HttpStatusCode.BadRequest, rejected.StatusCode);
        Assert.Equal("ONLINE_HUB_KEY_REJECTED", (await rejected.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        var status = await saved.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(saved.IsSuccessStatusCode, status.ToString());
        Assert.Equal(("VERIFIED", true, true), (status.GetProperty("hubCheck").GetString(), status.GetProperty("configured").GetBoolean(),
            status.GetProperty("restartRequired").GetBoolean()));

        // After a restart the program runs on the saved key: the hub's channels are read with it.
        using var second = new LocalCoreHost(dataDir, settings);
        using var restarted = ReachingHub(second, hub);
        // The restarted host's services are started before any request is sent to it.
        await Tenancy.TestSupport.StartedAsync(restarted.Services);
        var admin = await SignInAsync(restarted, FirstSetup.AdminUsername, FirstSetup.AdminPassword);
        var running = await admin.GetFromJsonAsync<JsonElement>("/technical/online-hub");
        // A single OPEN channel, read with refresh=true, shows the restarted program reaches the
        // hub with the saved key.
        var channels = await admin.GetFromJsonAsync<JsonElement>("/online/channels?refresh=true");

        // runtimeSource TECHNICAL with restartRequired false shows the running settings now come
        // from the technician's save, while the base URL stays the program's own hub address.
        Assert.Equal(("TECHNICAL", false, "https://hub.storelink.example"), (running.GetProperty("runtimeSource").GetString(),
            running.GetProperty("restartRequired").GetBoolean(), running.GetProperty("runtimeBaseUrl").GetString()));
        Assert.Equal("OPEN", Assert.Single(channels.GetProperty("channels").EnumerateArray()).GetProperty("status").GetString());
    }
}
