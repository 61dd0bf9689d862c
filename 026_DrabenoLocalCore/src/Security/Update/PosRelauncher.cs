/*
 * Restarts the POS program after an update, but only when the feature flag allows it, the
 * executable exists in the parent of the service folder, and no copy is already running. The
 * public constructor reads the flag from configuration, defaulting to on, and resolves the path
 * once, so a POS installed later is not found until a new instance is created. The second
 * constructor takes both values directly. TryRelaunch logs every skip or launch and returns true
 * only when the session launcher reports success.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>
/// Launches a fresh POS interactively into the active console session.
/// </summary>
public sealed class PosRelauncher : IPosRelauncher
{
    public const string PosProcessName = "drabeno-pos";

    private readonly IUserSessionProcessLauncher _sessionLauncher;
    private readonly ILogger<PosRelauncher> _logger;
    private readonly bool _enabled;
    private readonly string? _posExePath;

    public PosRelauncher(
        IUserSessionProcessLauncher sessionLauncher,
        IConfiguration configuration,
        ILogger<PosRelauncher> logger)
        : this(
            sessionLauncher,
            configuration.GetValue("Security:Update:RelaunchPosAfterUpdate", true),
            ResolvePosExePath(),
            logger)
    { }

    /// <summary>Test seam: an explicit feature flag and POS executable path.</summary>
    public PosRelauncher(
        IUserSessionProcessLauncher sessionLauncher,
        bool enabled,
        string? posExePath,
        ILogger<PosRelauncher> logger)
    {
        _sessionLauncher = sessionLauncher;
        _enabled = enabled;
        _posExePath = posExePath;
        _logger = logger;
    }

    /// <summary>
    /// Derives the POS EXE path: in the parent of the service's own directory,
    /// or null when it does not exist there.
    /// </summary>
    public static string? ResolvePosExePath()
    {
        try
        {
            // Trimming the trailing separator makes GetDirectoryName return the parent folder: a
            // base of C:\app\service\ becomes C:\app\service, whose parent C:\app gives
            // C:\app\drabeno-pos.exe.
            var trimmed = AppContext.BaseDirectory
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var serviceDir = Path.GetDirectoryName(trimmed);
            if (serviceDir is null) return null;
            var candidate = Path.Combine(serviceDir, $"{PosProcessName}.exe");
            return File.Exists(candidate) ? candidate : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public bool TryRelaunch(string reason)
    {
        if (!_enabled) return false;
        if (_posExePath is null)
        {
            _logger.LogInformation("LC_POS_RELAUNCH_SKIPPED reason={Reason} detail=pos_exe_not_found", reason);
            return false;
        }

        try
        {
            // An InvalidOperationException from the process lookup is ignored, so the launch still
            // goes ahead.
            var running = System.Diagnostics.Process.GetProcessesByName(PosProcessName);
            if (running.Length > 0)
            {
                _logger.LogInformation("LC_POS_RELAUNCH_SKIPPED reason={Reason} detail=already_running", reason);
                return false;
            }
        }
        catch (InvalidOperationException) { }

        // The program starts with no arguments and its own folder as the working directory; the
        // launcher's detail text is logged on both success and skip.
        if (_sessionLauncher.LaunchAsUserInActiveSession(_posExePath, string.Empty, Path.GetDirectoryName(_posExePath)!, out var detail))
        {
            _logger.LogInformation("LC_POS_RELAUNCHED reason={Reason} {Detail}", reason, detail);
            return true;
        }

        _logger.LogInformation("LC_POS_RELAUNCH_SKIPPED reason={Reason} detail={Detail}", reason, detail);
        return false;
    }
}
