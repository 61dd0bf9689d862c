/*
 * Checks request logging on a started host. Every response carries an X-Request-Id, either
 * generated as ten uppercase letters or digits or echoed from the request. RequestStats counts
 * requests per route between snapshots. The log files under the data folder record /setup/status
 * but not the /health/live or /kiosk/terminal/state polls.
 */
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Infrastructure.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Tests.Start;

public sealed class RequestLogTests
{
    [Fact]
    public async Task Each_request_gets_a_request_id_and_is_counted_by_route()
    {
        using var host = new LocalCoreHost();
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        var stats = host.Services.GetRequiredService<RequestStats>();
        // The first snapshot is thrown away, so the later one is expected to hold only the two
        // requests below.
        stats.TakeSnapshot();
        var client = host.CreateClient();

        var fresh = await client.GetAsync("/setup/status");
        Assert.Matches("^[0-9A-Z]{10}$", fresh.Headers.GetValues("X-Request-Id").Single());
        using var echoed = new HttpRequestMessage(HttpMethod.Get, "/setup/status") { Headers = { { "X-Request-Id", "pos-42.abc" } } };
        Assert.Equal("pos-42.abc", (await client.SendAsync(echoed)).Headers.GetValues("X-Request-Id").Single());

        // Both calls count under one route key, method plus path, so Count is 2.
        var row = Assert.Single(stats.TakeSnapshot()!.Rows, r => r.Route == "GET /setup/status");
        Assert.Equal(2, row.Count);
    }

    [Fact]
    public async Task Polling_paths_stay_out_of_the_log_while_other_requests_are_written()
    {
        using var host = new LocalCoreHost();
        Assert.Equal(StartupPhase.Ready, (await host.StartedAsync()).Phase);
        var client = host.CreateClient();

        await client.GetAsync("/health/live");
        await client.GetAsync("/kiosk/terminal/state");
        await client.GetAsync("/setup/status");

        var log = "";
        // Reads the log files for up to 50 polls of 100 ms, since writing is not immediate; log
        // ends up holding whichever file the listing returns last.
        for (var i = 0; i < 50 && !log.Contains("HTTP GET /setup/status responded 200"); i++)
        {
            await Task.Delay(100);
            foreach (var file in Directory.GetFiles(Path.Combine(host.DataDir, "Logs")))
            {
                // FileShare.ReadWrite lets the file be opened while the logger still holds it open
                // for writing.
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                log = await reader.ReadToEndAsync();
            }
        }
        Assert.Contains("HTTP GET /setup/status responded 200", log);
        Assert.DoesNotContain("/health/live responded", log);
        Assert.DoesNotContain("/kiosk/terminal/state responded", log);
    }
}
