/*
 * Drives first-time activation of a fresh LocalCoreHost over HTTP and checks the result both
 * through the API and by querying the database directly with Dapper. FirstSetup supplies the
 * activation payload and the admin username. The first test checks the stored tenant, branch,
 * terminal and admin role, and that activation works only once. The second adds restaurant options
 * to the same payload and reads back the generated hall and tables.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;

namespace Drabeno.LocalCore.Tests.Start;

public sealed class SetupTests
{
    [Fact]
    public async Task First_setup_creates_the_tenant_branch_terminal_and_admin()
    {
        using var host = new LocalCoreHost();
        var created = await FirstSetup.ActivateAsync(host);

        var status = await host.CreateClient().GetFromJsonAsync<JsonElement>("/setup/status");
        Assert.True(status.GetProperty("isActivated").GetBoolean());
        using var conn = host.OpenDb();
        // The ids returned by activation are used to look up each row, so the assertions check the
        // exact records this activation made and not just any row.
        var tenantId = created.GetProperty("tenantId").GetString();
        Assert.Equal("Deniz Market", await conn.ExecuteScalarAsync<string>("SELECT name FROM tenants WHERE id=@tenantId", new { tenantId }));
        Assert.Equal("Merkez", await conn.ExecuteScalarAsync<string>("SELECT name FROM branches WHERE id=@Id", new { Id = created.GetProperty("branchId").GetString() }));
        Assert.Equal("KASA1", await conn.ExecuteScalarAsync<string>("SELECT code FROM terminals WHERE id=@Id", new { Id = created.GetProperty("terminalId").GetString() }));
        Assert.Equal("SUPER_ADMIN", await conn.ExecuteScalarAsync<string>(
            "SELECT r.code FROM users u JOIN user_roles ur ON ur.user_id=u.id JOIN roles r ON r.id=ur.role_id WHERE u.username=@u",
            new { u = FirstSetup.AdminUsername }));
        // A second activation is refused.
        var again = await host.CreateClient().PostAsJsonAsync("/setup/activate", FirstSetup.Activation);
        // The host is already activated here, so re-posting the identical payload must come back
        // as 409 Conflict.
        Assert.Equal(System.Net.HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task Restaurant_setup_creates_the_hall_and_the_planned_tables()
    {
        using var host = new LocalCoreHost();
        // Checking Ready first keeps a startup failure from being reported as an activation
        // failure.
        Assert.Equal(Infrastructure.StartupPhase.Ready, (await host.StartedAsync()).Phase);
        // The shared payload is turned into a mutable JSON object, so the restaurant fields are
        // added to this request only and FirstSetup.Activation stays unchanged for other tests.
        var request = JsonSerializer.SerializeToNode(FirstSetup.Activation)!.AsObject();
        request["industryType"] = "restaurant";
        request["restaurantTableCount"] = 3;
        var response = await host.CreateClient().PostAsJsonAsync("/setup/activate", request);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());

        using var conn = host.OpenDb();
        // Tables are read in sort_order under the hall named Salon, so a count of 3 must yield
        // exactly Masa 1, Masa 2 and Masa 3 in that order.
        var names = (await conn.QueryAsync<string>(
            "SELECT t.name FROM restaurant_tables t JOIN restaurant_halls h ON h.id=t.hall_id WHERE h.name='Salon' ORDER BY t.sort_order")).ToList();
        Assert.Equal(new[] { "Masa 1", "Masa 2", "Masa 3" }, names);
    }
}
