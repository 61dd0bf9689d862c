/*
 * Runs the agent under test as a separate dotnet process on a free loopback port and waits until
 * it answers. Before starting it, InitializeAsync builds a temporary root holding a data folder,
 * the desktop record file and a BilkurDir with a never-ending shell script. Start supplies the
 * token, script path and record file as command-line configuration, so tests can also launch extra
 * instances. DisposeAsync kills the agent tree and any BilkurTerazi processes, then deletes the
 * root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Drabeno.RongtaSyncAgent.Tests;

/// <summary>The agent as the program runs it: its own process on a loopback port, with the desktop stand-in.</summary>
public sealed class AgentProcess : IAsyncLifetime
{
    public const string Token = "test-token-0123456789";

    private Process? _process;

    /// <summary>
    /// Each fixture instance gets its own temporary directory, so parallel test classes never share
    /// record files or data folders.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("rongta-agent-").FullName;
    /// <summary>
    /// The port is fixed once, at construction, so every URL the tests build points at the same
    /// agent.
    /// </summary>
    public string BaseUrl { get; } = LoopbackUrl();
    public string RecordFile => Path.Combine(Root, "desktop.jsonl");
    public string BilkurDir => Path.Combine(Root, "bilkur");

    /// <summary>A runnable BilkurTerazi for the agent's own process handling (kill, start, wait).</summary>
    public string BilkurScript => Path.Combine(BilkurDir, "BilkurTerazi");

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(BilkurDir);
        // Both an empty BilkurTerazi.exe and an extensionless script are created; only the script
        // gets execute permission and is handed to the agent.
        File.WriteAllBytes(Path.Combine(BilkurDir, "BilkurTerazi.exe"), []);
        // The script loops forever, so the agent sees a process that stays alive until it kills
        // it.
        File.WriteAllText(BilkurScript, "#!/bin/sh\nwhile :; do sleep 1; done\n");
        File.SetUnixFileMode(BilkurScript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _process = Start(BaseUrl);
        // Redirected output must be read continuously, or the child can block once a pipe buffer
        // fills.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                (await http.GetAsync(BaseUrl + "/health")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }

    public Process Start(string url)
    {
        // DOTNET_HOST_PATH names the dotnet host when it is set; otherwise "dotnet" is resolved
        // from PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each value as one argument, so paths containing spaces need no
        // quoting.
        foreach (var arg in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Drabeno.RongtaSyncAgent.dll"), "--urls", url, "--Agent:Desktop=StandIn", "--Agent:Token=" + Token,
            "--Agent:BilkurExePath=" + BilkurScript, "--Agent:BilkurConfirmSeconds=10",
            "--RongtaDesktop:RecordFile=" + RecordFile, "--Logging:LogLevel:Default=Warning",
        })
        {
            psi.ArgumentList.Add(arg);
        }

        return Process.Start(psi)!;
    }

    public string DataDir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public string[] Records() => File.Exists(RecordFile) ? File.ReadAllLines(RecordFile) : [];

    public Task DisposeAsync()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10_000);
        }

        // The agent may have restarted the script under its own process tree, so leftovers are
        // also killed by name.
        foreach (var bilkur in Process.GetProcessesByName("BilkurTerazi"))
        {
            bilkur.Kill();
        }

        Directory.Delete(Root, recursive: true);
        return Task.CompletedTask;
    }

    public static string LoopbackUrl()
    {
        // Binding port 0 makes the OS choose a free port; the listener is stopped at once so the
        // agent can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
