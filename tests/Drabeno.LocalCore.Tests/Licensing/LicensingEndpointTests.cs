/*
 * Tests the licence routes. Right after first setup the status is a local trial, which the lock
 * route also reports to an unsigned client. A refresh sent against an HTTP licence provider that
 * refuses the installation leaves the trial in place, with no device credential saved.
 */
extern alias stub;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using LicenseServerStandIn = stub::Drabeno.Stubs.LicenseServer.LicenseServerStandIn;

namespace Drabeno.LocalCore.Tests.Licensing;

public sealed class LicensingEndpointTests
{
    [Fact]
    public async Task After_first_setup_the_licence_status_is_the_local_trial_and_the_lock_screen_reads_it_without_sign_in()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);

        var anonymous = await host.CreateClient().GetFromJsonAsync<JsonElement>("/license/lock");
        var status = await client.GetFromJsonAsync<JsonElement>("/license/status");

        Assert.True(anonymous.GetProperty("isOperational").GetBoolean());
        Assert.Equal("Trial", status.GetProperty("status").GetString());
        Assert.Equal("LICENSE_TRIAL_ACTIVE", status.GetProperty("reasonCode").GetString());
        Assert.Equal(30, status.GetProperty("remainingDays").GetInt32());
    }

    [Fact]
    public async Task A_licence_refresh_asked_from_the_screen_is_refused_by_the_licence_server_and_the_trial_stays()
    {
        await using var server = await LicenseServerStandIn.StartAsync();
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:Provider"] = "Http",
            ["Licensing:HttpProvider:BaseUrl"] = server.BaseUrl,
        });
        using var app = host.TrustingLicenseServer(server);
        var client = await FirstSetup.SignedInAsync(app);
        // Refusals recorded before the refresh, such as any from setup, are skipped when the
        // refresh's refusal is read below.
        var before = server.Refusals.Count;

        var refresh = await client.PostAsync("/license/refresh", null);

        // The refresh itself still answers 200 and reports the unchanged Trial status.
        Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
        Assert.Equal("Trial", (await refresh.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
        var refusal = server.Refusals.Skip(before).First();
        Assert.Equal("/api/v1/device/installations/register", refusal.Path);
        Assert.Equal("INSTALLATION_NOT_ELIGIBLE", refusal.Code);
        // A refused registration leaves the device credential store empty.
        Assert.Null(await app.Services.GetRequiredService<IDeviceCredentialStore>().LoadAsync(CancellationToken.None));
    }

}
