// Stand-in for the cloudflared tunnel program (off Windows), written from PatronAgent's CloudflaredService calls:
//   cloudflared service install <token>   records the token it is installed with (file installed-token),
//   cloudflared tunnel run                 runs the installed tunnel: writes file "running" (its pid and token)
//                                          and stays up until stopped, then removes "running".
// It connects nowhere. Its files live in DRABENO_CLOUDFLARED_STUB_DIR (default <temp>/drabeno-cloudflared-stub).
// Build it (`dotnet build stubs/Cloudflared`) and point the agent's Cloudflared:Path at
// stubs/Cloudflared/bin/Debug/net10.0/cloudflared.
var dir = Environment.GetEnvironmentVariable("DRABENO_CLOUDFLARED_STUB_DIR")
          ?? Path.Combine(Path.GetTempPath(), "drabeno-cloudflared-stub");
Directory.CreateDirectory(dir);
var installedFile = Path.Combine(dir, "installed-token");
var runningFile = Path.Combine(dir, "running");

switch (args)
{
    case ["service", "install", var token]:
        File.WriteAllText(installedFile, token);
        Console.WriteLine("cloudflared stand-in: service installed.");
        return 0;
    case ["tunnel", "run", ..]:
        if (!File.Exists(installedFile))
        {
            Console.Error.WriteLine("cloudflared stand-in: no tunnel installed.");
            return 1;
        }
        File.WriteAllText(runningFile, $"{Environment.ProcessId}\n{File.ReadAllText(installedFile)}");
        var stopped = new TaskCompletionSource();
        using (System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.TrySetResult(); }))
        {
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
            await stopped.Task;
        }
        File.Delete(runningFile);
        return 0;
    default:
        Console.Error.WriteLine("usage: cloudflared service install <token> | cloudflared tunnel run");
        return 2;
}
