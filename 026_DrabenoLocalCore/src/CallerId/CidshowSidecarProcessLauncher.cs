/*
 * Finds and starts the Windows caller-ID sidecar process, sends its stdout and stderr lines to
 * this class's logger under a rate limit, and returns a handle for waiting on and stopping the
 * process. LocateExecutable walks Candidates in order and accepts the first existing exe whose
 * directory also contains cid.dll. Start runs the given path with redirected streams and the
 * supplied environment variables. Each started process gets its own LineThrottle, which both
 * stream handlers share, so stdout and stderr together draw on one budget of 30 lines a minute.
 * ProcessHandle stops the sidecar by closing stdin, and kills the process tree only if it has not
 * exited within five seconds.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// <see cref="ICidshowSidecarLauncher"/>'ın gerçek sürümü: sidecar çalıştırılabilir dosyasını
/// stdin/stdout/stderr yönlendirmeli olarak başlatır. Çıktı satırları <c>[ERR]</c> öneki ve
/// akışa göre sınıflandırılıp bu sınıfın kendi <see cref="ILogger"/>'ına iletilir.
/// </summary>
public sealed class CidshowSidecarProcessLauncher : ICidshowSidecarLauncher
{
    /// <summary>Sidecar çalıştırılabilir dosyasının adı.</summary>
    public const string ExeName = "Drabeno.CidshowSidecar.exe";

    /// <summary>
    /// Sidecar'ın yanında bulunması gereken native DLL — <see cref="LocateExecutable"/>
    /// <b>aday kabulünde</b> zorunlu.
    /// </summary>
    public const string DllName = "cid.dll";

    // Log spam'i sıcak yolla rekabet etmesin diye dakikalık sert üst sınır.
    private const int MaxLinesPerMinute = 30;

    private readonly IConfiguration _config;
    private readonly ILogger<CidshowSidecarProcessLauncher> _log;

    public CidshowSidecarProcessLauncher(IConfiguration config, ILogger<CidshowSidecarProcessLauncher> log)
    {
        _config = config;
        _log = log;
    }

    /// <summary>
    /// Only the operating system is checked; whether the exe is present is decided by
    /// LocateExecutable.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    public string? LocateExecutable()
    {
        foreach (var candidate in Candidates())
        {
            if (!File.Exists(candidate)) continue;

            // Candidates are full paths, so a directory is normally present. With the empty
            // fallback, the DLL check would be relative to the current directory.
            var dir = Path.GetDirectoryName(candidate) ?? string.Empty;
            // Yalnız exe değil, aynı dizinde cid.dll de olmalı.
            if (!File.Exists(Path.Combine(dir, DllName))) continue;

            return candidate;
        }

        return null;
    }

    private IEnumerable<string> Candidates()
    {
        var configured = _config["CallerId:Landline:SidecarExePath"];
        // A configured path replaces the defaults entirely: yield break ends the sequence, so if
        // that file or its cid.dll is missing, LocateExecutable returns null without trying the
        // fallback locations.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            yield return Path.GetFullPath(configured);
            yield break;
        }

        // Yapılandırmada yol yoksa önce "../cidshow-sidecar" dizini, sonra yan yana
        // konmuş exe denenir.
        var baseDir = AppContext.BaseDirectory;
        // GetFullPath collapses the "..": with base directory C:\app\bin\, this resolves to
        // C:\app\cidshow-sidecar\Drabeno.CidshowSidecar.exe.
        yield return Path.GetFullPath(Path.Combine(baseDir, "..", "cidshow-sidecar", ExeName));
        yield return Path.GetFullPath(Path.Combine(baseDir, ExeName));
    }

    public ICidshowSidecarProcess Start(CidshowSidecarStartInfo info)
    {
        // UseShellExecute must be false for stream redirection. Stdin is redirected so that
        // StopAsync can signal shutdown by closing it.
        var startInfo = new ProcessStartInfo
        {
            FileName = info.ExePath,
            WorkingDirectory = Path.GetDirectoryName(info.ExePath) ?? AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };

        // Entries are written over the inherited environment, so a key that already exists is
        // overwritten.
        foreach (var (key, value) in info.Environment)
            startInfo.Environment[key] = value;

        var throttle = new LineThrottle(MaxLinesPerMinute);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Handlers are attached before Start, but the line reads can only begin after the process
        // has started, which is why the Begin calls come after it.
        process.OutputDataReceived += (_, e) => Forward(throttle, e.Data, isError: false);
        process.ErrorDataReceived += (_, e) => Forward(throttle, e.Data, isError: true);

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        return new ProcessHandle(process);
    }

    private void Forward(LineThrottle throttle, string? line, bool isError)
        => ForwardLine(_log, throttle, line, isError);

    // stderr satırları "[ERR]" içeriyorsa Error, değilse Warning; stdout satırları Debug.
    internal static LogLevel ClassifyLine(string line, bool isStdErr) => isStdErr
        ? (line.Contains("[ERR]", StringComparison.Ordinal) ? LogLevel.Error : LogLevel.Warning)
        : LogLevel.Debug;

    internal static void ForwardLine(ILogger log, LineThrottle throttle, string? line, bool isStdErr)
    {
        // Process sends null when a stream ends; that call is dropped without using any budget.
        if (line is null) return;

        // The suppressed count from the previous window is reported only when a later line
        // arrives, and this report does not count against the budget.
        var (allowed, suppressedBefore) = throttle.Next();
        if (suppressedBefore > 0)
            log.LogInformation("[cidshow-sidecar] son dakikada {Count} satır bastırıldı.", suppressedBefore);
        if (!allowed) return;

        log.Log(ClassifyLine(line, isStdErr), "[cidshow-sidecar] {Line}", line);
    }

    /// <summary>Dakikadaki satır bütçesi; aşımda bastırılan satırların sayısı biriktirilir.</summary>
    internal sealed class LineThrottle
    {
        private readonly int _maxPerWindow;
        private readonly object _gate = new();
        /// <summary>
        /// Windows are fixed rather than sliding. The first window starts at construction, measured
        /// in milliseconds from TickCount64.
        /// </summary>
        private long _windowStart = Environment.TickCount64;
        private int _count;
        private int _suppressed;

        public LineThrottle(int maxPerWindow) => _maxPerWindow = maxPerWindow;

        /// <returns>(Allowed, RolledOver) — RolledOver: geçen pencerede bastırılan satır sayısı.</returns>
        public (bool Allowed, int RolledOver) Next()
        {
            // The lock is needed because stdout and stderr events can arrive at the same time on
            // different threads.
            lock (_gate)
            {
                var now = Environment.TickCount64;
                var rolledOver = 0;
                if (now - _windowStart >= 60_000)
                {
                    rolledOver = _suppressed;
                    _windowStart = now;
                    _count = 0;
                    _suppressed = 0;
                }

                if (_count < _maxPerWindow)
                {
                    _count++;
                    return (true, rolledOver);
                }

                _suppressed++;
                return (false, rolledOver);
            }
        }
    }

    private sealed class ProcessHandle : ICidshowSidecarProcess, IDisposable
    {
        private readonly Process _process;

        public ProcessHandle(Process process) => _process = process;

        public int Id => _process.Id;

        public async Task<int> WaitForExitAsync(CancellationToken ct)
        {
            await _process.WaitForExitAsync(ct).ConfigureAwait(false);
            // ExitCode is read only after the wait completes. If ct cancels first,
            // WaitForExitAsync throws and no code is returned.
            return _process.ExitCode;
        }

        public async Task StopAsync()
        {
            // A process that has already exited needs no shutdown steps.
            if (_process.HasExited) return;

            // Birincil: stdin EOF → sidecar stdin okuyucusu biter → kendiliğinden çıkar.
            try { _process.StandardInput.Close(); } catch { }

            // Exceptions from closing stdin are ignored, and the timed wait alone decides whether
            // the process has stopped.
            if (await WaitExitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false)) return;

            // Kill throws InvalidOperationException if the process exits between the checks, and
            // that case is treated as stopped. The result of the final three-second wait is not
            // used.
            try { _process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { return; }
            await WaitExitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }

        private async Task<bool> WaitExitAsync(TimeSpan timeout)
        {
            // The timeout token turns an overrun into false instead of an exception.
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await _process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Dispose only releases the Process object; it does not stop the sidecar.
        /// </summary>
        public void Dispose() => _process.Dispose();
    }
}
