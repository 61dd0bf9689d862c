/*
 * Drives the back office and the kiosk over HTTP against a fresh LocalCoreHost in each test,
 * signed in through FirstSetup or KioskFlowTests.KioskAsync. One test posts a label scale with a
 * null branch and expects the created scale to carry the branch that /auth/me reports for the
 * caller. Another expects both enabling the backup schedule and running it now to answer 400 with
 * an error naming PostgreSQL. The last expects a kiosk client to read its terminal state with 200.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.KioskFlowAndMenuScreen;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.SetupLicenceSaleAndBackOfficeFaults;

/// <summary>Label scales, the backup schedule and the kiosk's terminal state, through the program's routes.</summary>
public sealed class BackOfficeFaultTests
{
    [Fact]
    public async Task A_label_scale_saved_without_a_branch_belongs_to_the_callers_branch()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var me = await client.GetFromJsonAsync<JsonElement>("/auth/me");

        var created = await client.PostAsJsonAsync("/scale-devices", new
        {
            name = "Şarküteri terazisi", branchId = (string?)null, ipAddress = "127.0.0.1", port = 5001, enabled = true,
            autoSyncEnabled = false, agentBaseUrl = "http://127.0.0.1:5080",
        });

        // The response body is the assertion message, so a failed create shows the server's
        // reason.
        Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());
        Assert.Equal(me.GetProperty("branchId").GetString(), (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("branchId").GetString());
    }

    [Fact]
    public async Task On_sqlite_a_folder_backup_is_refused_as_postgresql_only()
    {
        using var host = new LocalCoreHost();
        var client = await FirstSetup.SignedInAsync(host);
        var folder = Path.Combine(host.DataDir, "yedek");

        // The enable response is kept and checked only at the end; the disable that follows must
        // succeed, so turning the schedule off is accepted even where turning it on is refused.
        var enable = await client.PutAsJsonAsync("/technical/backup-schedule", new { enabled = true, targetDirectory = folder, intervalHours = 24 });
        (await client.PutAsJsonAsync("/technical/backup-schedule", new { enabled = false, targetDirectory = folder, intervalHours = 24 })).EnsureSuccessStatusCode();
        // run-now is asked for with the schedule already disabled and is still expected to fail
        // with the PostgreSQL error.
        var run = await client.PostAsync("/technical/backup-schedule/run-now", null);

        Assert.Equal(HttpStatusCode.BadRequest, enable.StatusCode);
        Assert.Contains("PostgreSQL", (await enable.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, run.StatusCode);
        Assert.Contains("PostgreSQL", (await run.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_kiosk_reads_its_terminal_state()
    {
        using var host = new LocalCoreHost();
        // KioskAsync returns the kiosk's client first; the second value is not needed here.
        var (kiosk, _) = await KioskFlowTests.KioskAsync(host);

        var state = await kiosk.GetAsync("/kiosk/terminal/state");

        Assert.True(state.StatusCode == HttpStatusCode.OK, await state.Content.ReadAsStringAsync());
    }
}
