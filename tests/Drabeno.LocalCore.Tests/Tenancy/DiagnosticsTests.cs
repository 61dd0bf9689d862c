/*
 * Tests for the diagnostics paths: client error reports are written to the server log under a
 * per-minute budget, and one upload pass sends a finished log file, with secrets masked, to a
 * LogUploadServer. The upload test writes yesterday's log file and a device credential, runs a
 * single pass on DeviceLogUploader directly and then checks both the received file and
 * LogUploadStateStore.
 */
extern alias logupload;

using System.Net;
using System.Net.Http.Json;
using Drabeno.LocalCore.Diagnostics;
using Drabeno.LocalCore.Diagnostics.LogUpload;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using LogUploadStandIn = logupload::Drabeno.Stubs.LogUploadServer.LogUploadServer;
using LogUploadStandInOptions = logupload::Drabeno.Stubs.LogUploadServer.LogUploadServerOptions;

namespace Drabeno.LocalCore.Tests.Tenancy;

public sealed class DiagnosticsTests
{
    [Fact]
    public async Task Client_logs_are_written_to_the_log_and_throttled_past_the_minute_budget()
    {
        using var host = new LocalCoreHost();
        await host.StartedAsync();
        var client = host.CreateClient();

        var statuses = new List<HttpStatusCode>();
        // Three requests beyond ClientLogThrottle.PerMinute go past the budget on purpose. The
        // message index i starts at 0.
        for (var i = 0; i < ClientLogThrottle.PerMinute + 3; i++)
        {
            var response = await client.PostAsJsonAsync(ClientLogEndpoints.Path,
                new { source = "pos", level = "error", message = $"istemci-hatasi-{i}", path = "/satis?fis=12" });
            statuses.Add(response.StatusCode);
        }
        // A message of only whitespace counts as blank.
        var blank = await client.PostAsJsonAsync(ClientLogEndpoints.Path, new { source = "pos", level = "error", message = " " });

        // Every request, throttled ones included, gets 202 Accepted, so a client cannot tell from
        // the status whether its report was logged.
        Assert.All(statuses, s => Assert.Equal(HttpStatusCode.Accepted, s));
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        var log = TestSupport.ReadLogs(host.DataDir);
        // Index PerMinute - 1 is the last message inside the budget. The log line shows the path
        // without its query string. The trailing " |" marks where the number ends, so a longer
        // index that starts with the same digits cannot match.
        Assert.Contains($"istemci-hatasi-{ClientLogThrottle.PerMinute - 1} | ekran=/satis |", log);
        Assert.DoesNotContain($"istemci-hatasi-{ClientLogThrottle.PerMinute} |", log);
    }

    [Fact]
    public async Task A_log_upload_pass_sends_the_masked_log_lines_to_the_upload_server()
    {
        await using var server = await LogUploadStandIn.StartAsync(new LogUploadStandInOptions());
        using var host = new LocalCoreHost(settings: new Dictionary<string, string>
        {
            ["Licensing:HttpProvider:BaseUrl"] = server.BaseUrl,
        });
        // The uploader sends over plain http only in Development.
        using var app = host.WithWebHostBuilder(b => b.UseEnvironment("Development"));
        await TestSupport.StartedAsync(app.Services);
        var paths = app.Services.GetRequiredService<IAppDataPaths>();
        // The log file is dated yesterday by local date, matching the localcore-yyyyMMdd.log file
        // naming.
        var yesterday = DateOnly.FromDateTime(DateTime.Now).AddDays(-1);
        var file = Path.Combine(paths.LogDirectory, $"localcore-{yesterday:yyyyMMdd}.log");
        await File.WriteAllTextAsync(file, "10:00:01 INF satis tamamlandi\n10:00:02 WRN baglanti password=hunter2 kesildi\n");
        await app.Services.GetRequiredService<IDeviceCredentialStore>().SaveAsync(
            new DeviceCredential("kurulum-1", "cihaz-token-1", "sunucu-kurulum-1", DateTimeOffset.UtcNow), CancellationToken.None);

        // Normalized() is applied to the directive before the pass, as the uploader would receive
        // it.
        var result = await app.Services.GetRequiredService<DeviceLogUploader>().RunPassAsync(
            new LogUploadDirective(true, 3600, 60, 65_536, 2, ["localcore"]).Normalized(), CancellationToken.None);

        Assert.Equal(LogUploadPassOutcome.Completed, result.Outcome);
        // Exactly one received file must carry this log's file name.
        var received = Assert.Single(server.Files, f => f.FileName == Path.GetFileName(file));
        Assert.Equal("cihaz-token-1", received.DeviceToken);
        var text = received.Text.ToString();
        Assert.Contains("satis tamamlandi", text);
        // The value after "password=" is replaced with "***", and the rest of the line is kept.
        Assert.Contains("password=***", text);
        Assert.DoesNotContain("hunter2", text);
        // The state store keys files by full path and marks this one Done after the pass.
        Assert.True(app.Services.GetRequiredService<LogUploadStateStore>().Snapshot().Files[file].Done);
    }
}
