/*
 * Runs the host with Licensing:Provider set to Http against a local LicenseServerStandIn that
 * refuses installation registration. It checks that the refusal leaves the licence on Trial with
 * no device credential stored.
 */
extern alias stub;
using Dapper;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using LicenseServerStandIn = stub::Drabeno.Stubs.LicenseServer.LicenseServerStandIn;

namespace Drabeno.LocalCore.Tests.Start;

public sealed class HttpLicenseProviderTests
{
    [Fact]
    public async Task With_the_http_provider_the_licence_server_refuses_the_activation_and_the_trial_stays()
    {
        await using var server = await LicenseServerStandIn.StartAsync();
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:Provider"] = "Http",
            ["Licensing:HttpProvider:BaseUrl"] = server.BaseUrl,
        });
        using var app = host.TrustingLicenseServer(server);

        // The Http setting must select HttpLicenseProvider as the ILicenseProvider.
        Assert.IsType<HttpLicenseProvider>(app.Services.GetRequiredService<ILicenseProvider>());
        // The background refresh (and the heartbeat) register the installation first; the server refuses it.
        for (var i = 0; i < 300 && server.Refusals.Count == 0; i++)
            await Task.Delay(100);
        // The wait above polls up to 300 times at 100 ms, about 30 seconds; First throws if no
        // refusal arrived.
        var refusal = server.Refusals.First();
        Assert.Equal("/api/v1/device/installations/register", refusal.Path);
        Assert.Equal("INSTALLATION_NOT_ELIGIBLE", refusal.Code);

        // A manual refresh still returns a state, and that state stays Trial because registration
        // was refused.
        var state = await app.Services.GetRequiredService<ILicenseRefreshService>().RefreshOnceAsync(CancellationToken.None);
        Assert.NotNull(state);
        Assert.Equal(LicenseStatus.Trial, state.Status);
        // No device credential is stored, since registration never succeeded.
        Assert.Null(await app.Services.GetRequiredService<IDeviceCredentialStore>().LoadAsync(CancellationToken.None));
    }
}
