using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Tests;

public sealed class LicensingTests
{
    [Fact]
    public async Task The_gate_answers_423_once_the_trial_is_over_with_enforcement_on()
    {
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:Operational:Enforce"] = "true",
        });
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        using (var conn = host.OpenDb())
        {
            var past = DateTimeOffset.UtcNow.AddDays(-1);
            await conn.ExecuteAsync("UPDATE local_license_state SET trial_ends_at_utc=@Past, grace_ends_at_utc=@Past", new { Past = past });
        }
        var client = host.CreateClient();

        var blocked = await client.PostAsJsonAsync("/service-access/validate",
            new { tokenJson = "{}", signature = "", requestedPermission = "service:backup" });
        var allowlisted = await client.GetAsync("/license/purchase/offers");

        Assert.Equal(HttpStatusCode.Locked, blocked.StatusCode);
        var body = await blocked.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("LICENSE_TRIAL_EXPIRED_ACTIVATION_REQUIRED", body.GetProperty("reasonCode").GetString());
        Assert.NotEqual(HttpStatusCode.Locked, allowlisted.StatusCode);
    }
}
