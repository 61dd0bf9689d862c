/*
 * Covers first setup and sign-in over HTTP. One test activates a Ready host and expects a login
 * right afterwards to succeed with expiresIn 1800. The other uses two hosts on one data folder.
 * The first host signs in and creates a branch in the back office. The second, with another
 * machine fingerprint, joins a terminal to that branch, and sign-in must then get as far as
 * checking credentials, while the branch has a default warehouse.
 */
using System.Net;
using Dapper;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.SetupLicenceSaleAndBackOfficeFaults;

/// <summary>First setup, sign-in and a second branch's terminal, through the program's routes.</summary>
public sealed class SetupAndSignInFaultTests
{
    [Fact]
    public async Task Sign_in_right_after_activation_answers_and_the_token_lasts_thirty_minutes()
    {
        using var host = new LocalCoreHost();
        // Activation is posted only after start-up reports Ready.
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        var client = host.CreateClient();
        (await client.PostAsJsonAsync("/setup/activate", FirstSetup.Activation)).EnsureSuccessStatusCode();

        var login = await FirstSetup.LoginAsync(client);

        Assert.True(login.StatusCode == HttpStatusCode.OK, await login.Content.ReadAsStringAsync());
        // 1800 seconds is the thirty minutes named in the test.
        Assert.Equal(1800, (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("expiresIn").GetInt32());
    }

    [Fact]
    public async Task A_branch_made_in_the_back_office_has_its_default_warehouse_for_a_terminal_joined_to_it()
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        // The same ULID is sent as the create's Idempotency-Key and later used as the branch's id
        // when joining and in the warehouse query.
        var branchId = Ulid.NewUlid();
        using (var first = new LocalCoreHost(dataDir, new Dictionary<string, string> { ["Terminal:MachineFingerprint"] = "kasa-merkez" }))
        {
            var admin = await FirstSetup.SignedInAsync(first);
            using var create = new HttpRequestMessage(HttpMethod.Post, "/backoffice/branches") { Content = JsonContent.Create(new { code = "KDK", name = "Kadıköy" }) };
            create.Headers.Add("Idempotency-Key", branchId);
            Assert.Equal(HttpStatusCode.Created, (await admin.SendAsync(create)).StatusCode);
        }

        using var second = new LocalCoreHost(dataDir, new Dictionary<string, string> { ["Terminal:MachineFingerprint"] = "kasa-kadikoy" });
        Assert.Equal(StartupPhase.Ready, (await second.StartedAsync()).Phase);
        var client = second.CreateClient();
        // The join is sent without a token and names the branch made by the first host.
        var joined = await client.PostAsJsonAsync("/setup/join-terminal", new { terminalName = "Kadıköy Kasa", branchId });
        Assert.True(joined.IsSuccessStatusCode, await joined.Content.ReadAsStringAsync());
        var login = await FirstSetup.LoginAsync(client);

        // The terminal and its branch's default warehouse are found, so sign-in reaches the credentials:
        // the setup admin's role is MERKEZ's, and no route gives a user a role in another branch.
        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        Assert.Equal("INVALID_CREDENTIALS", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        using var conn = second.OpenDb();
        // The branch's warehouse row with is_default=1 must have the code ANA.
        Assert.Equal("ANA", await conn.ExecuteScalarAsync<string>("SELECT code FROM warehouses WHERE branch_id=@BranchId AND is_default=1", new { BranchId = branchId }));
    }
}
