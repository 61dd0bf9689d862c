namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Startup degraded state. A General mark outranks SchemaAhead. Reason and kind are written before
/// the volatile flag.
/// </summary>
public sealed class DegradedModeState
{
    private volatile bool _isDegraded;
    private string? _reason;
    private volatile DegradedKind _kind;
    private SchemaAheadInfo? _schemaAhead;

    /// <summary>Host-startup'ta degrade edilip edilmediği.</summary>
    public bool IsDegraded => _isDegraded;

    /// <summary>Degrade nedeni (degrade değilse null).</summary>
    public string? Reason => _reason;

    public DegradedKind Kind => _kind;

    /// <summary>Yalnız <see cref="DegradedKind.SchemaAhead"/> iken dolu.</summary>
    public SchemaAheadInfo? SchemaAhead => _schemaAhead;

    /// <summary>Genel degrade; varsa şema bilgisini siler.</summary>
    public void MarkDegraded(string reason)
    {
        _reason = reason;
        _schemaAhead = null;
        _kind = DegradedKind.General;
        _isDegraded = true;
    }

    /// <summary>Veritabanı şeması uygulamanınkinden yeniyse çağrılır. Genel bir degrade
    /// zaten işaretliyse onun üzerine yazmaz.</summary>
    public void MarkSchemaAhead(string reason, SchemaAheadInfo info)
    {
        // General replaces SchemaAhead, but not the reverse. A second SchemaAhead call overwrites
        // the first.
        if (_isDegraded && _kind == DegradedKind.General)
        {
            return;
        }

        _reason = reason;
        _schemaAhead = info;
        _kind = DegradedKind.SchemaAhead;
        _isDegraded = true;
    }
}
