using System.Threading.Channels;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.CallerId;

/// <summary>Sidecar'ın anlık durumu — /health ve supervisor log'u için.</summary>
/// <param name="State">disabled · starting · running · restarting · missing · unsupported · otherInstallation.</param>
public sealed record CidshowSidecarSnapshot(
    string State,
    DateTimeOffset StateSince,
    int? LastExitCode,
    int RestartCount,
    string? DeviceId,
    string? TenantId);

/// <summary>
/// Supervisor ile endpoint'ler arasında paylaşılan durum + koşulun yeniden değerlendirilmesi
/// için uyandırma kanalı. Gerçek kurulum kimliği ilk çözüldüğünde önbelleğe alınır.
/// </summary>
public sealed class CidshowSidecarState
{
    private readonly System.TimeProvider _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Capacity 1 with DropWrite makes any number of pending reevaluation requests collapse into a
    /// single wake, and TryWrite never blocks the caller.
    /// </summary>
    private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private CidshowSidecarSnapshot _snapshot;
    private string? _installationId;

    public CidshowSidecarState(System.TimeProvider clock)
    {
        _clock = clock;
        _snapshot = new CidshowSidecarSnapshot("disabled", clock.GetUtcNow(), null, 0, null, null);
    }

    public CidshowSidecarSnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }

    /// <summary>Supervisor'ı koşulu hemen yeniden değerlendirmesi için uyandırır (poll'u beklemez).</summary>
    public void RequestReevaluation() => _wake.Writer.TryWrite(true);

    internal ChannelReader<bool> Wake => _wake.Reader;

    /// <summary>Gerçek kurulum kimliği çözülene dek null — çözülünce önbelleğe alınır.</summary>
    public async Task<string?> GetInstallationIdAsync(IInstallationIdentityService identity, CancellationToken ct)
    {
        var cached = Volatile.Read(ref _installationId);
        if (cached is not null) return cached;
        var record = await identity.EnsureInstallationAsync(ct);
        if (record.IsFallback || string.IsNullOrWhiteSpace(record.InstallationId))
            return null;
        // If two callers resolve at the same time, the first stored id wins and both return it.
        // Fallback results are never cached, so they are retried on the next call.
        Interlocked.CompareExchange(ref _installationId, record.InstallationId, null);
        return Volatile.Read(ref _installationId);
    }

    internal void Update(Func<CidshowSidecarSnapshot, CidshowSidecarSnapshot> change)
    {
        lock (_gate)
        {
            var next = change(_snapshot);
            // StateSince changes only when the state name changes. Exit code and restart count
            // updates keep the original timestamp.
            if (next.State != _snapshot.State)
                next = next with { StateSince = _clock.GetUtcNow() };
            _snapshot = next;
        }
    }
}
