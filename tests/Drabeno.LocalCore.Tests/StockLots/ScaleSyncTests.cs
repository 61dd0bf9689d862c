/*
 * Checks that assigning a weighed product to a scale creates a sync job that keeps being retried
 * until the agent answers, and that a full sync also succeeds. An AgentProcess plays the agent.
 * The host is given its token, a file format and a three-second due poll, and the scale device
 * points at the agent's URL and data folder. Progress is observed only through the scale's history
 * endpoint, which JobAsync polls until a job matches.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.RongtaSyncAgent.Tests;

namespace Drabeno.LocalCore.Tests.StockLots;

public sealed class ScaleSyncTests
{
    /// <summary>Waits until the scale's history shows the job in one of the given states.</summary>
    private static async Task<JsonElement> JobAsync(HttpClient client, string scaleId, Func<JsonElement, bool> match)
    {
        // The loop polls up to 150 times, 200 ms apart, for about 30 seconds in all, and returns
        // the first job the predicate accepts.
        for (var i = 0; i < 150; i++)
        {
            var history = await client.GetFromJsonAsync<JsonElement>($"/scale-devices/{scaleId}/history");
            foreach (var job in history.GetProperty("items").EnumerateArray())
                if (match(job)) return job;
            await Task.Delay(200);
        }
        // On timeout, the latest history is put into the exception message.
        throw new TimeoutException("scale job not reached: " + await client.GetStringAsync($"/scale-devices/{scaleId}/history"));
    }

    [Fact]
    public async Task Products_assigned_to_a_Rongta_scale_reach_the_agent_and_a_send_to_an_unreachable_agent_is_recorded_and_retried()
    {
        var agent = new AgentProcess();
        try
        {
            using var host = new LocalCoreHost(settings: new Dictionary<string, string>
            {
                ["Scale:PriceLabel:AgentToken"] = AgentProcess.Token,
                ["Scale:PriceLabel:FileFormat"] = "rongta-txu",
                ["Scale:PriceLabel:DuePollSeconds"] = "3",
            });
            var client = await FirstSetup.SignedInAsync(host);
            // The scale's data path is the agent's own data folder, so the files written there can
            // be checked at the end.
            var data = agent.DataDir("terazi");
            var branch = (await client.GetFromJsonAsync<JsonElement>("/auth/me")).GetProperty("branchId").GetString();
            var scale = (await StockLotReportTests.SendAsync(client, HttpMethod.Post, "/scale-devices", new
            {
                name = "Şarküteri terazisi", branchId = branch, deviceCode = "T1", scaleGroup = "", ipAddress = (string?)null,
                port = (int?)null, enabled = true, autoSyncEnabled = true, rongtaInstallationPath = (string?)null,
                rongtaDataPath = data, textEncoding = "Windows1254", agentBaseUrl = agent.BaseUrl, rowVersion = (long?)null,
            })).GetProperty("id").GetString()!;
            var product = await StockLotReportTests.ProductAsync(client, "Dana Kıyma", 0L, isWeighted: true);

            // The agent is not running yet: the first send fails, its attempt is recorded and the job waits for a retry.
            await StockLotReportTests.SendAsync(client, HttpMethod.Put, $"/scale-devices/products/{product}/assignments",
                new { scaleEnabled = true, tareGrams = 0, assignments = new[] { new { scaleId = scale, plu = "12", enabled = true } } });
            // The first failed attempt leaves the job PENDING with this error code, and
            // scale_sync_attempts holds attempt 1 as FAILED.
            var failed = await JobAsync(client, scale, j => j.GetProperty("lastErrorCode").GetString() == "RONGTA_AGENT_NOT_RUNNING");
            Assert.Equal("PENDING", failed.GetProperty("status").GetString());
            using (var conn = host.OpenDb())
                Assert.Equal("FAILED", conn.ExecuteScalar<string>("SELECT result FROM scale_sync_attempts WHERE job_id=@id AND attempt_no=1",
                    new { id = failed.GetProperty("id").GetString() }));

            // The agent is started only now. The same job id must then reach SUCCESS on a later
            // poll instead of a new job being created.
            await agent.InitializeAsync();
            var retried = await JobAsync(client, scale, j => j.GetProperty("id").GetString() == failed.GetProperty("id").GetString()
                && j.GetProperty("status").GetString() == "SUCCESS");
            var full = await StockLotReportTests.SendAsync(client, HttpMethod.Post, $"/scale-devices/{scale}/full-sync", new { });
            await JobAsync(client, scale, j => j.GetProperty("id").GetString() == full.GetProperty("jobId").GetString()
                && j.GetProperty("status").GetString() == "SUCCESS");

            // At least two attempts: the failed one and the retry that succeeded.
            Assert.True(retried.GetProperty("attempts").GetInt32() >= 2);
            Assert.True(File.Exists(Path.Combine(data, "PLU.TXU")));
            Assert.True(File.Exists(Path.Combine(data, "PLU.TXP")));
            Assert.Contains(agent.Records(), r => r.Contains("F8"));
            Assert.Contains(agent.Records(), r => r.Contains("F9"));
        }
        finally
        {
            // The agent is disposed in finally even when an assertion fails; the host's using
            // scope has already ended by this point.
            await agent.DisposeAsync();
        }
    }
}
