/*
 * Manages a cloudflared tunnel on the host by reporting its state, installing it with a tunnel
 * token and starting it, and stores a SHA-256 fingerprint of the last installed token in a shared
 * file. On Windows, state and start go through the service control manager under a fixed service
 * name. Elsewhere the class keeps its own child process in _tunnel, so GetState sees only a tunnel
 * that this instance started, and Dispose kills it. Installation runs the configured executable
 * with service install arguments on every platform. The marker's WriteAsync and TryReadAsync let a
 * token be compared later by its hash, without the token itself being stored.
 */
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Drabeno.PatronAgent;

/// <summary>
/// NotInstalled comes only from the Windows path; elsewhere GetState returns just Running or
/// Stopped.
/// </summary>
public enum CloudflaredState
{
    NotInstalled,
    Stopped,
    Running,
    Unknown
}

public interface ICloudflaredService
{
    CloudflaredState GetState();
    Task InstallAsync(string tunnelToken, CancellationToken ct);
    /// <summary>Yerleşik `cloudflared` hizmetini başlatır.</summary>
    void Start();
}

/// <summary>
/// Son kurulan tunnel token'ının parmak izi damgası (yalnız <c>WriteAsync</c>/<c>TryReadAsync</c> eşlemesi).
/// </summary>
public interface IInstalledTunnelTokenMarker
{
    Task WriteAsync(string fingerprint, CancellationToken ct);
    /// <summary>Damga yoksa <c>null</c>.</summary>
    Task<string?> TryReadAsync(CancellationToken ct);
}

/// <summary>
/// Windows'ta yerleşik <c>Cloudflared</c> Windows hizmeti (durum ve başlatma ServiceController ile); kurulum
/// <c>cloudflared service install &lt;token&gt;</c> komutuyla. Windows dışında hizmet yöneticisi yoktur: kurulum
/// aynı komutla yapılır, tünel <c>cloudflared tunnel run</c> alt süreci olarak çalıştırılır.
/// Program yolu: <c>Cloudflared:Path</c> (varsayılan PATH'teki <c>cloudflared</c>).
/// </summary>
public sealed class CloudflaredService(IConfiguration config, ILogger<CloudflaredService> log) : ICloudflaredService, IDisposable
{
    public const string WindowsServiceName = "Cloudflared";

    /// <summary>
    /// Falls back to a PATH lookup of cloudflared when the config key is absent.
    /// </summary>
    private readonly string _exe = config["Cloudflared:Path"] ?? "cloudflared";
    /// <summary>
    /// Used only off Windows; it stays null until Start, so GetState reports Stopped before then.
    /// </summary>
    private System.Diagnostics.Process? _tunnel;

    public CloudflaredState GetState()
    {
        if (!OperatingSystem.IsWindows())
            return _tunnel is { HasExited: false } ? CloudflaredState.Running : CloudflaredState.Stopped;
        try
        {
            using var service = new ServiceController(WindowsServiceName);
            return service.Status switch
            {
                ServiceControllerStatus.Running => CloudflaredState.Running,
                ServiceControllerStatus.Stopped => CloudflaredState.Stopped,
                _ => CloudflaredState.Unknown,
            };
        }
        catch (InvalidOperationException)
        {
            // Hizmet kayıtlı değil.
            return CloudflaredState.NotInstalled;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Errors such as access denied map to Unknown instead of propagating.
            return CloudflaredState.Unknown;
        }
    }

    public async Task InstallAsync(string tunnelToken, CancellationToken ct)
    {
        // Each list element is passed as its own argument, so the token is never split on spaces.
        using var process = System.Diagnostics.Process.Start(_exe, ["service", "install", tunnelToken]);
        // Cancellation ends only this wait; the child process itself is not stopped.
        await process.WaitForExitAsync(ct);
        // A nonzero exit code becomes an exception that carries the code.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"cloudflared service install çıkış kodu {process.ExitCode}.");
    }

    public void Start()
    {
        if (OperatingSystem.IsWindows())
        {
            using var service = new ServiceController(WindowsServiceName);
            // Only sends the start request and does not wait, so an immediate GetState may return
            // Unknown while the service is StartPending.
            service.Start();
            return;
        }
        // Each call replaces _tunnel with a new child, and GetState and Dispose then track only
        // the newest one.
        _tunnel?.Dispose();
        _tunnel = System.Diagnostics.Process.Start(_exe, ["tunnel", "run"]);
        log.LogInformation("cloudflared tunnel run başlatıldı (pid {Pid}).", _tunnel.Id);
    }

    public void Dispose()
    {
        // Kills only a child that is still running; on Windows _tunnel stays null and the service
        // keeps running.
        if (_tunnel is { HasExited: false })
            _tunnel.Kill();
        _tunnel?.Dispose();
    }
}

/// <summary>
/// Parmak izini <see cref="Drabeno.Patron.Shared.PatronSharedPaths.InstalledTunnelTokenMarkerFilePath"/> dosyasında tutar.
/// </summary>
public sealed class InstalledTunnelTokenMarker : IInstalledTunnelTokenMarker
{
    /// <summary>Token'ın SHA-256'sının onaltılık yazımı.</summary>
    public static string Fingerprint(string tunnelToken) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(tunnelToken)));

    public async Task WriteAsync(string fingerprint, CancellationToken ct)
    {
        // Creates the shared directories first, because writing fails when the parent folder is
        // missing; an existing marker is overwritten.
        Drabeno.Patron.Shared.PatronSharedPaths.EnsureDirectoriesExist();
        await File.WriteAllTextAsync(Drabeno.Patron.Shared.PatronSharedPaths.InstalledTunnelTokenMarkerFilePath, fingerprint, ct);
    }

    public async Task<string?> TryReadAsync(CancellationToken ct)
    {
        var path = Drabeno.Patron.Shared.PatronSharedPaths.InstalledTunnelTokenMarkerFilePath;
        // Trim drops surrounding whitespace or a trailing newline, so the content can equal
        // Fingerprint's uppercase 64-character hex string.
        return File.Exists(path) ? (await File.ReadAllTextAsync(path, ct)).Trim() : null;
    }
}
