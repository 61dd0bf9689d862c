/*
 * Runs Drabeno.InposSidecar.dll as a child process on a loopback URL, with LD_LIBRARY_PATH set to
 * the stubs/inposext folder. LocalCore points at it through Fiscal:Inpos:SidecarBaseUrl. Two
 * inpos-m530 profiles are tested and paired, one after the other. The sidecar is killed in
 * finally, whatever the outcome.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Drabeno.LocalCore.Tests.Start;
using Drabeno.RongtaSyncAgent.Tests;

namespace Drabeno.LocalCore.Tests.FiscalProfileAndSessionFaults;

/// <summary>An Inpos M530 profile through LocalCore's routes, against the 014 sidecar over the stubs/inposext device (serial IN5300000001).</summary>
public sealed class InposProfileFaultTests
{
    [Fact]
    public async Task A_profile_with_another_serial_is_refused_at_its_connection_test_and_pairing_and_the_right_serial_passes_both()
    {
        var url = AgentProcess.LoopbackUrl();
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "inposext"))) root = Path.GetDirectoryName(root)!;
        // The sidecar runs under the same dotnet host as the tests when DOTNET_HOST_PATH is set.
        // Otherwise it falls back to dotnet on the PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Drabeno.InposSidecar.dll"), "--urls", url }) psi.ArgumentList.Add(arg);
        psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs", "inposext");
        using var sidecar = Process.Start(psi)!;
        try
        {
            using var host = new LocalCoreHost(settings: new Dictionary<string, string> { ["Fiscal:Inpos:SidecarBaseUrl"] = url });
            var client = await FirstSetup.SignedInAsync(host);
            using var http = new HttpClient();
            // The loop polls the sidecar's /health up to 100 times, 200 ms apart. A failed
            // connection counts as not ready instead of throwing, because ContinueWith only checks
            // IsCompletedSuccessfully.
            for (var i = 0; i < 100 && !(await http.GetAsync(url + "/health").ContinueWith(t => t.IsCompletedSuccessfully && t.Result.IsSuccessStatusCode)); i++)
                await Task.Delay(200);
            var answers = new List<(bool, bool, string?)>();
            foreach (var serial in new[] { "IN5300000999", "IN5300000001" })
            {
                // The port is 7000 plus the answers so far, so the profiles get 7000 and then
                // 7001. The same form is used both to create the profile and as the test request.
                var form = new { name = "Inpos " + serial, provider = "inpos-m530", connectionType = "LocalTsm", host = "127.0.0.1", port = 7000 + answers.Count, serialNumber = serial, enabled = true, timeoutSeconds = 10 };
                var created = await (await client.PostAsJsonAsync("/fiscal-devices", form)).Content.ReadFromJsonAsync<JsonElement>();
                var test = await (await client.PostAsJsonAsync("/fiscal-devices/test", form)).Content.ReadFromJsonAsync<JsonElement>();
                var pair = await (await client.PostAsync($"/fiscal-devices/{created.GetProperty("id").GetString()}/pair", null)).Content.ReadFromJsonAsync<JsonElement>();
                answers.Add((test.GetProperty("ok").GetBoolean(), pair.GetProperty("ok").GetBoolean(), test.TryGetProperty("code", out var code) ? code.GetString() : null));
            }

            // The wrong serial fails both the test and pairing with code INPOS_SERIAL_MISMATCH.
            // The right serial passes both and returns no code.
            Assert.Equal([(false, false, "INPOS_SERIAL_MISMATCH"), (true, true, null)], answers);
        }
        finally
        {
            // The whole process tree is killed so the sidecar never outlives the test.
            sidecar.Kill(entireProcessTree: true);
        }
    }
}
