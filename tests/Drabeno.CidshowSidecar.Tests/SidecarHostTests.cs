/*
 * Runs SidecarHost, fed by a simulated caller-id source, against a loopback HttpListener that
 * gives every request one chosen status and records each path and body. One test waits for a
 * simulated call to reach /caller-id/device/event and checks its fields. Two others answer 401 and
 * expect exit code 3: once from RunAsync in-process, and once from the built program started with
 * dotnet and configured through environment variables.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Drabeno.CidshowSidecar;

namespace Drabeno.CidshowSidecar.Tests;

public class SidecarHostTests
{
    /// <summary>
    /// Drops every log line so the host writes nothing during tests.
    /// </summary>
    private sealed class NullLog : ISidecarLog
    {
        public void Write(Drabeno.CidshowSidecar.LogLevel level, string message) { }
    }

    /// <summary>A loopback listener that answers every POST with the given status and keeps the bodies by path.</summary>
    private static (HttpListener Listener, Uri BaseUrl, List<(string Path, string Body)> Received) Listen(HttpStatusCode status)
    {
        // A TcpListener on port 0 lets the OS pick a free loopback port, which is then released so
        // the HttpListener prefix can name it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = new List<(string, string)>();
        // Serves requests until the test's using closes the listener; the pending GetContextAsync
        // then fails and the loop returns.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(ctx.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                // This background loop writes the list while the test polls it, hence the lock.
                lock (received) received.Add((ctx.Request.Url!.AbsolutePath, body));
                ctx.Response.StatusCode = (int)status;
                // The body is the same for every status, so the tests differ only in the status
                // code.
                var reply = "{\"ok\":true,\"masterEnabled\":true}"u8.ToArray();
                await ctx.Response.OutputStream.WriteAsync(reply);
                ctx.Response.Close();
            }
        });
        return (listener, new Uri($"http://127.0.0.1:{port}/"), received);
    }

    /// <summary>
    /// Device id cid-1 is what the forwarded event is later expected to carry.
    /// </summary>
    private static SidecarHost Host(Uri baseUrl) =>
        new(new SimulatedCidSource(callInterval: TimeSpan.FromSeconds(30), firstCallDelay: TimeSpan.FromMilliseconds(50),
                signalInterval: TimeSpan.FromMilliseconds(50)),
            new LocalCoreClient(new HttpClient { BaseAddress = baseUrl }, "cid-1", "tok", "1.0", new NullLog()),
            new NullLog(), tickInterval: TimeSpan.FromMilliseconds(50));

    [Fact]
    public async Task Simulated_call_is_forwarded_to_the_core_service()
    {
        var (listener, baseUrl, received) = Listen(HttpStatusCode.OK);
        using var _ = listener;
        using var cts = new CancellationTokenSource();
        var run = Host(baseUrl).RunAsync(cts.Token);

        // Polls a snapshot of the list every 50 ms, for up to 10 s, until the event path has been
        // posted.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline && !received.ToArray().Any(r => r.Path == "/caller-id/device/event"))
            await Task.Delay(50);
        cts.Cancel();

        // After cancellation RunAsync must finish with 0; WaitAsync fails the test with a
        // TimeoutException instead of hanging.
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(10)));
        var body = received.ToArray().First(r => r.Path == "/caller-id/device/event").Body;
        using var json = JsonDocument.Parse(body);
        Assert.Equal(SimulatedCidSource.PhoneFor(1), json.RootElement.GetProperty("phoneNumberRaw").GetString());
        Assert.Equal("cid-1", json.RootElement.GetProperty("deviceId").GetString());
        Assert.Equal("1", json.RootElement.GetProperty("line").GetString());
    }

    [Fact]
    public async Task Rejected_token_stops_the_host_with_exit_code_3()
    {
        var (listener, baseUrl, _) = Listen(HttpStatusCode.Unauthorized);
        using var _l = listener;
        // No token is cancelled here, so the host has to stop on its own after the 401.
        var code = await Host(baseUrl).RunAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(3, code);
    }

    [Fact]
    public async Task The_program_with_a_rejected_token_exits_with_code_3()
    {
        var (listener, baseUrl, _) = Listen(HttpStatusCode.Unauthorized);
        using var _l = listener;
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", typeof(SidecarHost).Assembly.Location) { RedirectStandardError = true };
        start.Environment["DRABENO_CID_BASE_URL"] = baseUrl.ToString();
        start.Environment["DRABENO_CID_DEVICE_ID"] = "cid-1";
        start.Environment["DRABENO_CID_TOKEN"] = "yanlis";
        start.Environment["DRABENO_CID_SIMULATE"] = "1";
        start.Environment["DRABENO_CID_LOG_DIR"] = Path.Combine(Path.GetTempPath(), "cid-" + Guid.NewGuid().ToString("N"));
        using var sidecar = System.Diagnostics.Process.Start(start)!;
        // Reading stderr starts before the wait so the child cannot block on a full pipe; the text
        // becomes the assertion message.
        var stderr = sidecar.StandardError.ReadToEndAsync();

        await sidecar.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.True(sidecar.ExitCode == 3, await stderr);
    }
}
