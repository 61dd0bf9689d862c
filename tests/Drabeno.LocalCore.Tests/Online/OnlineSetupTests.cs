/*
 * Checks how the online setup provider list behaves against a local licence server that refuses
 * every request and records each refusal. Without a device credential, the till answers 503 and
 * never calls that server. After a credential is saved through IDeviceCredentialStore, the same
 * request does go out and is refused as DEVICE_TOKEN_INVALID. The till then reports
 * ONLINE_SETUP_UNAVAILABLE, again with 503.
 */
extern alias stub;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using LicenseServerStandIn = stub::Drabeno.Stubs.LicenseServer.LicenseServerStandIn;

namespace Drabeno.LocalCore.Tests.Online;

public sealed class OnlineSetupTests
{
    [Fact]
    public async Task Online_setup_goes_to_the_licence_server_and_its_refusal_is_answered_as_setup_unavailable()
    {
        await using var server = await LicenseServerStandIn.StartAsync();
        // Points the till's licensing HTTP provider at the local server's address.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["Licensing:HttpProvider:BaseUrl"] = server.BaseUrl });
        using var app = host.TrustingLicenseServer(server);
        var client = await FirstSetup.SignedInAsync(app);

        // The stand-in refuses every registration, so the till holds no device credential and nothing is sent.
        var unregistered = await client.GetAsync("/online/setup/providers");
        // Counts refusals on the online-setup path before any credential exists. The expected zero
        // shows that the first request never left the till.
        var sentBefore = server.Refusals.Count(r => r.Path.StartsWith("/api/v1/device/online-setup", StringComparison.Ordinal));
        // With a device credential the call reaches the licence server, which refuses the device.
        await app.Services.GetRequiredService<IDeviceCredentialStore>().SaveAsync(
            new DeviceCredential("kurulum-1", "cihaz-anahtari", "kurulum-1", DateTimeOffset.UtcNow), CancellationToken.None);
        var refused = await client.GetAsync("/online/setup/providers");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, unregistered.StatusCode);
        Assert.Contains("kayıtlı değil", (await unregistered.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        Assert.Equal(0, sentBefore);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
        var body = await refused.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("ONLINE_SETUP_UNAVAILABLE", body.GetProperty("code").GetString());
        Assert.Contains("doğrulanamadı", body.GetProperty("message").GetString());
        // The refusal recorded on the exact providers path ties the 503 to the server's rejection
        // rather than to a local check.
        Assert.Contains(server.Refusals, r => r.Path == "/api/v1/device/online-setup/providers" && r.Code == "DEVICE_TOKEN_INVALID");
    }
}
