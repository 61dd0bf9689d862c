/*
 * Links the till to a stub command cloud with an activation code. An unknown code is refused with
 * 400 and INVALID_ACTIVATION_CODE; a real one returns the branch name. Afterwards the status
 * reports cloud sync enabled with a device secret. The runtime's current settings, read from the
 * services with no restart, carry the secret the stub holds for this installation.
 */
extern alias commandcloud;

using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Tests.Start;
using Microsoft.Extensions.DependencyInjection;
using CommandCloudServer = commandcloud::Drabeno.Stubs.CommandCloud.CommandCloudServer;

namespace Drabeno.LocalCore.Tests.CloudAdmin;

public sealed class CloudActivationTests
{
    [Fact]
    public async Task An_activation_code_links_the_register_to_the_cloud_and_the_runtime_takes_the_saved_secret()
    {
        await using var cloud = await CommandCloudServer.StartAsync();
        // Only the base URL is configured here; CloudSync:Enabled is never set, yet the status
        // reports enabled after activation.
        using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["CloudSync:BaseUrl"] = cloud.BaseUrl });
        var client = await FirstSetup.SignedInAsync(host);
        var code = cloud.IssueActivationCode("Merkez", "Deniz Market");

        var wrong = await client.PostAsJsonAsync("/technical/patron-premium/activate", new { activationCode = "NOPE" });
        var ok = await client.PostAsJsonAsync("/technical/patron-premium/activate", new { activationCode = code.Code });
        var status = await client.GetFromJsonAsync<JsonElement>("/technical/patron-premium/status");

        Assert.Equal(400, (int)wrong.StatusCode);
        Assert.Equal("INVALID_ACTIVATION_CODE", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.True(ok.IsSuccessStatusCode, await ok.Content.ReadAsStringAsync());
        Assert.Equal("Merkez", (await ok.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("branchName").GetString());
        Assert.True(status.GetProperty("enabled").GetBoolean() && status.GetProperty("hasDeviceSecret").GetBoolean());
        var installation = await host.Services.GetRequiredService<IInstallationIdentityService>().EnsureInstallationAsync(CancellationToken.None);
        var effective = host.Services.GetRequiredService<ICloudSyncRuntime>().Current();
        Assert.True(effective.IsOperational);
        // The installation ID from EnsureInstallationAsync is the key the stub uses to look up the
        // secret it issued.
        Assert.Equal(cloud.InstallationSecret(installation.InstallationId), effective.DeviceSecret);
    }
}
