/*
 * Reuses a bearer token signed in on a first host against a second host on the same data
 * directory, with LocalDb:Provider set to Postgres. Liveness must still answer 200 while readiness
 * answers 503.
 */
using System.Net;
using Drabeno.LocalCore.Tests.Start;

namespace Drabeno.LocalCore.Tests.FiscalProfileAndSessionFaults;

/// <summary>The per-request session check while the database cannot be used.</summary>
public sealed class SessionCheckFaultTests
{
    [Fact]
    public async Task A_signed_in_till_gets_the_health_answers_while_the_provider_lock_keeps_the_database_closed()
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "drabeno-lc-" + Guid.NewGuid().ToString("N"));
        // The Authorization header is taken from the first host's signed-in client. This puts a
        // real session on requests to the second host.
        System.Net.Http.Headers.AuthenticationHeaderValue token;
        using (var first = new LocalCoreHost(dataDir))
            token = (await FirstSetup.SignedInAsync(first)).DefaultRequestHeaders.Authorization!;

        // The data directory was created without a provider setting. Starting it again as Postgres
        // keeps the database closed while the host still serves requests.
        using var host = new LocalCoreHost(dataDir, new Dictionary<string, string> { ["LocalDb:Provider"] = "Postgres" });
        await host.StartedAsync();
        var client = host.CreateClient();
        client.DefaultRequestHeaders.Authorization = token;
        var live = await client.GetAsync("/health/live");
        var ready = await client.GetAsync("/health/ready");

        Assert.Equal(HttpStatusCode.OK, live.StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, ready.StatusCode);
    }
}
