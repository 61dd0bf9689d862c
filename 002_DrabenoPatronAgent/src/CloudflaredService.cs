using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Drabeno.PatronAgent;

/// <summary>
/// Unknown is kept apart from NotInstalled and Stopped so a failed query is not taken as a real
/// state.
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
    /// <summary>
    /// Stores a fingerprint rather than the token itself, so the installed token can be compared
    /// later without being kept.
    /// </summary>
    Task WriteAsync(string fingerprint, CancellationToken ct);
    /// <summary>Damga yoksa <c>null</c>.</summary>
    Task<string?> TryReadAsync(CancellationToken ct);
}
