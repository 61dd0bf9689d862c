/*
 * Checks licensing through the running program. The first test runs two hosts one after the other
 * on the same data folder with different Terminal:MachineFingerprint values and expects the trial
 * end to carry over. The second sets trial and grace to zero days with enforcement on, then
 * expects status, lock and /auth/me to report a non-operational licence while a back-office route
 * answers 423. The third points the Http licence provider at a LicenseServerStandIn that refuses
 * registration and counts refusals at start and after setup.
 */
extern alias stub;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;
using LicenseServerStandIn = stub::Drabeno.Stubs.LicenseServer.LicenseServerStandIn;

namespace Drabeno.LocalCore.Tests.SetupLicenceSaleAndBackOfficeFaults;

/// <summary>The local trial, the licence gate's state and the heartbeat, through the running program.</summary>
public sealed class LicenceFaultTests
{
    [Fact]
    public async Task A_data_folder_keeps_its_trial_when_the_machine_fingerprint_changes()
    {
        // A unique temp folder is handed to both hosts, so the second reads what the first wrote.
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        string? firstEnd;
        using (var first = new LocalCoreHost(dataDir, new Dictionary<string, string> { ["Terminal:MachineFingerprint"] = "eski-makine" }))
        {
            var client = await FirstSetup.SignedInAsync(first);
            firstEnd = (await client.GetFromJsonAsync<JsonElement>("/license/status")).GetProperty("trialEndsAt").GetString();
        }

        // The second host reuses an already set-up data folder, so it only signs in; SignedInAsync
        // would run ActivateAsync again.
        using var second = new LocalCoreHost(dataDir, new Dictionary<string, string> { ["Terminal:MachineFingerprint"] = "yeni-makine" });
        await second.StartedAsync();
        var again = second.CreateClient();
        var login = await FirstSetup.LoginAsync(again);
        // The access token from the login body becomes the bearer header for the two reads that
        // follow.
        again.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString());
        var installation = await again.GetFromJsonAsync<JsonElement>("/license/installation");
        var status = await again.GetFromJsonAsync<JsonElement>("/license/status");

        Assert.NotNull(firstEnd);
        // Equal end dates show that the trial stays with the data folder rather than being worked
        // out again for the new fingerprint.
        Assert.Equal(firstEnd, status.GetProperty("trialEndsAt").GetString());
        Assert.False(string.IsNullOrEmpty(installation.GetProperty("installationId").GetString()));
    }

    [Fact]
    public async Task With_the_trial_over_and_the_gate_enforced_status_lock_and_me_all_report_the_lock()
    {
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:DefaultTrialDays"] = "0",
            ["Licensing:DefaultGraceDays"] = "0",
            ["Licensing:Operational:Enforce"] = "true",
        });
        var client = await FirstSetup.SignedInAsync(host);

        var status = await client.GetFromJsonAsync<JsonElement>("/license/status");
        // /license/lock is read with a fresh client that carries no token.
        var lockState = await host.CreateClient().GetFromJsonAsync<JsonElement>("/license/lock");
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");
        var products = await client.GetAsync("/backoffice/products");

        // 423 is Locked: the gate refuses the back-office route once the licence is not
        // operational.
        Assert.Equal(423, (int)products.StatusCode);
        Assert.False(status.GetProperty("isOperational").GetBoolean());
        Assert.Equal("LICENSE_TRIAL_EXPIRED_ACTIVATION_REQUIRED", status.GetProperty("reasonCode").GetString());
        Assert.False(lockState.GetProperty("isOperational").GetBoolean());
        Assert.False(me.GetProperty("licensePolicy").GetProperty("isOperational").GetBoolean());
    }

    [Fact]
    public async Task The_heartbeat_runs_at_start_and_when_setup_wakes_it_and_the_licence_server_refuses_it()
    {
        await using var server = await LicenseServerStandIn.StartAsync();
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:Provider"] = "Http",
            ["Licensing:HttpProvider:BaseUrl"] = server.BaseUrl,
        });
        using var app = host.TrustingLicenseServer(server);
        // Reading app.Server builds and starts the test server, so the background refresh and
        // heartbeat run without any request being sent.
        _ = app.Server;

        // At start the licence refresh and the heartbeat each register the installation first.
        await WaitAsync(() => server.Refusals.Count >= 2);
        // Kept as a baseline, so the later wait passes only on a refusal that comes after setup.
        var atStart = server.Refusals.Count;
        // Setup asks for a new registration and wakes the heartbeat.
        await FirstSetup.ActivateAsync(app);
        await WaitAsync(() => server.Refusals.Count > atStart);

        Assert.True(server.Refusals.Count > atStart);
        // Every refusal, whether at start or after setup, must be the register call refused with
        // INSTALLATION_NOT_ELIGIBLE.
        Assert.All(server.Refusals, r => Assert.Equal(("/api/v1/device/installations/register", "INSTALLATION_NOT_ELIGIBLE"), (r.Path, r.Code)));
    }

    /// <summary>
    /// Polls done every 100 ms for at most 200 tries, about 20 seconds, and returns without
    /// failing; the caller's asserts decide the outcome.
    /// </summary>
    private static async Task WaitAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(100);
    }
}
