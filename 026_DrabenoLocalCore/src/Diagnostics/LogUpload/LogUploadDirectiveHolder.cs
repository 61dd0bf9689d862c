namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>
/// Merkezin son heartbeat cevabından gelen log aktarım direktifinin yerel tutucusu.
/// </summary>
public sealed class LogUploadDirectiveHolder
{
    /// <summary>
    /// Volatile so readers on other threads see the latest snapshot. Each change swaps in a whole
    /// new Snapshot rather than editing the old one.
    /// </summary>
    private volatile Snapshot? _current;

    /// <summary>Son direktif + onun alındığı an; <c>null</c> = henüz hiç heartbeat sonucu yok.</summary>
    public Snapshot? Current => _current;

    /// <summary>Direktifi normalleştirip alınma anıyla birlikte saklar.</summary>
    public void Set(LogUploadDirective? directive, DateTimeOffset now)
    {
        _current = new Snapshot(directive?.Normalized(), now);
    }

    /// <summary>
    /// Geçerli direktifi devre dışı işaretler; bir sonraki heartbeat'e kadar yeni aktarım başlatılamaz
    /// (lokal etkinliği DEĞİŞTİRMEZ).
    /// </summary>
    public void DisableUntilNextHeartbeat(DateTimeOffset now)
    {
        // With no directive yet, this still stores a snapshot with a null directive and moves the
        // received time to now.
        _current = new Snapshot(_current?.Directive is { } directive ? directive with { Enabled = false } : null, now);
    }

    public sealed record Snapshot(LogUploadDirective? Directive, DateTimeOffset ReceivedAtUtc);
}
