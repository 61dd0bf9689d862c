/*
 * Finds and launches the WhatsApp channel sidecar process and wraps it in a handle. Locate picks
 * the program from configuration, the component store, or files beside the app. Start spawns it
 * with redirected streams, writes one config line to stdin, and resolves the handle's ReadyPort
 * from the first READY line on stdout. Other output goes through Forward, which logs only "[LVL] "
 * lines under a throttle and counts the rest in DroppedLines. The handle's StopAsync closes stdin,
 * waits, then kills the process tree.
 */
using System.Diagnostics;
using System.Text.Json;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Drabeno.LocalCore.CallerId;
using Drabeno.LocalCore.Components;

// Kanal yan sürecini başlatanın TEK yeri — CidShow kalıbı: yapılandırma stdin'deki BİR
// config satırıyla verilir, token CLI'a düşüp süreç listesinde görünmez.
namespace Drabeno.LocalCore.WhatsApp;

public sealed class WhatsAppSidecarProcessLauncher : IWhatsAppSidecarLauncher
{
    private readonly IConfiguration                 _config;
    private readonly ILogger<WhatsAppSidecarProcessLauncher> _log;
    /// <summary>
    /// Optional. When null, Locate skips the manifest lookup and Start takes no launch lease.
    /// </summary>
    private readonly ComponentStore?                _components;
    public const string ExeName = "drabeno-wa-sidecar.exe";
    /// <summary>
    /// Counts unstructured lines discarded by Forward. It is updated with Interlocked because the
    /// stdout and stderr callbacks may run concurrently.
    /// </summary>
    private long _droppedLines;
    public long DroppedLines => Interlocked.Read(ref _droppedLines);

    public WhatsAppSidecarProcessLauncher(
        IConfiguration                 config,
        ILogger<WhatsAppSidecarProcessLauncher> log,
        ComponentStore?                components = null)
    {
        _config     = config;
        _log        = log;
        _components = components;
    }

    /// <summary>Windows, or any host where a sidecar is named explicitly (ScriptPath or ExePath).</summary>
    public bool IsSupported => OperatingSystem.IsWindows()
        || !string.IsNullOrWhiteSpace(_config["WhatsApp:Sidecar:ScriptPath"] ?? _config["WhatsApp:Sidecar:ExePath"]);

    /// <summary>
    /// Search order is configured script, configured exe, component store file, then two paths
    /// beside the app, and the first hit wins. A configured script or exe that is missing returns
    /// null without falling through to later options.
    /// </summary>
    public (string ProgramPath, IReadOnlyList<string> BaseArguments)? Locate()
    {
        // Geliştirici/aday modu: AÇIKÇA verilmiş bir script (node + script) — üretim
        // dalından ÖNCE; ayar yoksa etki yok.
        var script = _config["WhatsApp:Sidecar:ScriptPath"];
        if (!string.IsNullOrWhiteSpace(script))
        {
            var full = Path.GetFullPath(script);
            if (!File.Exists(full))
            {
                return null;
            }
            // Script mode runs "node", or NodePath when set, with the full script path as its only
            // base argument.
            return (_config["WhatsApp:Sidecar:NodePath"] ?? "node", new[] { full });
        }

        var explicitExe = _config["WhatsApp:Sidecar:ExePath"];
        if (!string.IsNullOrWhiteSpace(explicitExe))
        {
            var full = Path.GetFullPath(explicitExe);
            return File.Exists(full) ? (full, Array.Empty<string>()) : null;
        }

        var manifestCandidate = _components?.CurrentFile("wa-sidecar", ExeName);
        if (manifestCandidate != null)
        {
            return (manifestCandidate, Array.Empty<string>());
        }
        var baseDirectory = AppContext.BaseDirectory;
        // Fallback candidates are a wa-sidecar folder next to the app directory, then the app
        // directory itself.
        foreach (var candidate in new[]
        {
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "wa-sidecar", ExeName)),
            Path.GetFullPath(Path.Combine(baseDirectory, ExeName)),
        })
        {
            if (File.Exists(candidate))
            {
                return (candidate, Array.Empty<string>());
            }
        }
        return null;
    }

    public IWhatsAppSidecarClient CreateClient(int port, string token)
        => new WhatsAppSidecarHttpClient(port, token);

    public IWhatsAppSidecarProcess Start(WhatsAppSidecarStartInfo info)
    {
        // The working directory is the folder of the first argument (the script in node mode) or
        // of the program, falling back to the app directory.
        var psi = new ProcessStartInfo
        {
            FileName               = info.FileName,
            WorkingDirectory       = Path.GetDirectoryName(Path.GetFullPath(
                                         info.Arguments.Count > 0 ? info.Arguments[0] : info.FileName))
                                     ?? AppContext.BaseDirectory,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding  = System.Text.Encoding.UTF8,
        };
        foreach (var arg in info.Arguments)
        {
            psi.ArgumentList.Add(arg);
        }

        // Doğrulanmış dosyayı spawn boyunca kilitli tutar: store aynı adresi süreç
        // başlarken değiştiremez.
        using var startLease = _components?.VersionOfFile("wa-sidecar", info.FileName) is not null
            ? _components.OpenVerifiedForLaunch("wa-sidecar", info.FileName)
            : null;
        // Asynchronous continuations keep code awaiting ReadyPort off the output and exit event
        // threads.
        var ready      = new TaskCompletionSource<int>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // One throttle is shared by this process's stdout and stderr lines.
        var throttle   = new CidshowSidecarProcessLauncher.LineThrottle(30);
        var process    = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null)
            {
                return;
            }
            // YALNIZ beklenen READY kontratı {port} okunur; diğer satırlar Forward'a gider.
            if (!ready.Task.IsCompleted && e.Data.StartsWith("READY ", StringComparison.Ordinal))
            {
                try
                {
                    // Slicing from index 6 drops the "READY " prefix, so "READY {"port":5123}"
                    // yields 5123. A later READY line after completion is handled as ordinary
                    // output.
                    using var doc = JsonDocument.Parse(e.Data[6..]);
                    ready.TrySetResult(doc.RootElement.GetProperty("port").GetInt32());
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException
                    or InvalidOperationException)
                {
                    // A malformed READY line faults ReadyPort instead of leaving it pending
                    // forever.
                    ready.TrySetException(new InvalidOperationException("READY satırı okunamadı."));
                }
                return;
            }
            Forward(throttle, e.Data, isError: false);
        };
        process.ErrorDataReceived += (_, e) => Forward(throttle, e.Data, isError: true);
        // If the process exits before READY, ReadyPort faults. Once a result is set,
        // TrySetException has no effect.
        process.Exited += (_, _) =>
            ready.TrySetException(new InvalidOperationException("Yan süreç hazır olmadan çıktı."));
        process.Start();
        // Lowering priority is best effort, and any failure is ignored.
        try
        {
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch
        {
        }
        // The readers start before the config write, so output the child produces in reply is
        // captured.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // config satırı TEK YAZI: token yalnız buradan geçer.
        process.StandardInput.WriteLine(info.ConfigLine);
        // Flush sends the line to the child now. Stdin stays open because closing it is the stop
        // signal in StopAsync.
        process.StandardInput.Flush();
        return new ProcessHandle(process, ready.Task);
    }

    // Yapılandırılmış yan-süreç günlüğünün tek biçimi: "[LVL] mesaj".
    internal static bool IsStructuredLine(string line)
        => line.StartsWith("[INF] ", StringComparison.Ordinal)
           || line.StartsWith("[DBG] ", StringComparison.Ordinal)
           || line.StartsWith("[WRN] ", StringComparison.Ordinal)
           || line.StartsWith("[ERR] ", StringComparison.Ordinal);

    private void Forward(CidshowSidecarProcessLauncher.LineThrottle throttle, string? line, bool isError)
    {
        if (line == null)
        {
            return;
        }
        // Beklenmeyen serbest satırlar Host'a AKMAZ — yalnız sayıcı çıkar.
        if (!IsStructuredLine(line))
        {
            Interlocked.Increment(ref _droppedLines);
            return;
        }
        // Next decides whether this line may be logged and returns a suppressed count, which is
        // logged before that decision is applied.
        var (allow, dropped) = throttle.Next();
        if (dropped > 0)
        {
            _log.LogInformation("[wa-sidecar] son dakikada {Count} satır bastırıldı.", dropped);
        }
        if (!allow)
        {
            return;
        }
        // Stdout lines log at Debug even when tagged [ERR]. Stderr lines log at Error when they
        // contain [ERR], otherwise at Warning.
        var level = !isError ? LogLevel.Debug
            : line.Contains("[ERR]", StringComparison.Ordinal) ? LogLevel.Error : LogLevel.Warning;
        _log.Log(level, "[wa-sidecar] {Line}", line);
    }

    /// <summary>
    /// Owns the Process. Dispose releases it but does not stop it.
    /// </summary>
    private sealed class ProcessHandle(Process process, Task<int> ready) : IWhatsAppSidecarProcess
    {
        public int Id => process.Id;
        public Task<int> ReadyPort => ready;

        /// <summary>
        /// The exit code is read only after the wait completes. Cancellation throws instead of
        /// returning.
        /// </summary>
        public async Task<int> WaitForExitAsync(CancellationToken ct)
        {
            await process.WaitForExitAsync(ct);
            return process.ExitCode;
        }

        /// <summary>
        /// Returns at once if the process has already exited.
        /// </summary>
        public async Task StopAsync()
        {
            if (process.HasExited)
            {
                return;
            }
            try
            {
                // Closing stdin may throw if the stream is already gone, and shutdown continues
                // either way.
                process.StandardInput.Close();
            }
            catch
            {
            }
            // stdin kapanınca nazik çıkış beklenir; olmazsa süreç ağacı öldürülür.
            var graceful = await WaitExitAsync(TimeSpan.FromSeconds(5));
            if (graceful)
            {
                return;
            }
            try
            {
                // Kill runs only after five seconds without exit. It takes the whole tree, so
                // processes started by the sidecar end too.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // This exception here means the process is no longer there, so nothing is left to
                // wait for.
                return;
            }
            // A final three-second wait whose result is ignored, so StopAsync can return while the
            // process still runs.
            await WaitExitAsync(TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Turns a timed-out wait into false rather than an exception.
        /// </summary>
        private async Task<bool> WaitExitAsync(TimeSpan timeout)
        {
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(cts.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        public void Dispose() => process.Dispose();
    }
}
