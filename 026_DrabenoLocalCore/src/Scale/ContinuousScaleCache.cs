namespace Drabeno.LocalCore.Scale;

using Drabeno.DeviceSdk.Scale;

/// <summary>
/// Terazinin son ölçümünün tutulduğu önbellek (yalnızca bellek içi).
///
/// <para>
/// Her yayın, üretildiği ayarların <see cref="ScaleSettingsFingerprint"/> değeriyle
/// damgalanır; okuyan yalnızca aynı damgalı yayını alır. Böylece ayar değiştiğinde
/// önceki ayarlarla üretilmiş bir ölçüm servis edilmez.
/// </para>
/// </summary>
public sealed class ContinuousScaleCache
{
    /// <summary>
    /// Readers take this without a lock, and Publish replaces the whole record, so a reader always
    /// gets a fingerprint and result from the same publish.
    /// </summary>
    private volatile Snapshot? _snapshot;

    /// <summary>
    /// Durum değişikliklerinin yayımlandığı olay kanalı (<see cref="ScaleStatusEventBus"/>).
    /// Null → yalnızca poll.
    /// </summary>
    private readonly ScaleStatusEventBus? _events;

    /// <summary>Son yayılan durumu ve olay yayınını sıraya koyan kilit.</summary>
    private readonly object _emitGate = new();
    private ScaleStatusChange? _lastEmitted;

    /// <summary>Yalnızca poll (olaylara abone olan yok) — testler.</summary>
    public ContinuousScaleCache() : this(events: null)
    { }

    public ContinuousScaleCache(ScaleStatusEventBus? events)
    {
        _events = events;
    }

    /// <summary>
    /// Yeni bir ölçüm yayınlanır ve <paramref name="fingerprint"/> ile damgalanarak
    /// olduğu gibi depolanır.
    /// </summary>
    public void Publish(
        ScaleSettingsFingerprint fingerprint,
        ScaleResult<ScaleReading> result)
    {
        // The reading is stored before Emit, so TryGet sees it even when there is no event bus or
        // the status has not changed.
        _snapshot = new Snapshot(fingerprint, result, DateTimeOffset.UtcNow);

        // Durum çıkarımı ölçüm anında yapılır; hiçbir istemcinin talebine bağlı değildir.
        Emit(fingerprint, ScaleStatusPayload.FromResult(fingerprint, result));
    }

    /// <summary>
    /// <paramref name="fingerprint"/> için son yayılan durumu verir; son yayın başka bir
    /// ayar damgasına aitse veya hiç yoksa <c>false</c>.
    /// </summary>
    public bool TryGetLastEmitted(
        ScaleSettingsFingerprint fingerprint,
        out ScaleStatusPayload status)
    {
        lock (_emitGate)
        {
            var last = _lastEmitted;
            // Matching the fingerprint means a status produced under earlier settings is never
            // returned after the settings change.
            if (last is not null && last.Fingerprint.Equals(fingerprint))
            {
                status = last.Status;
                return true;
            }
        }

        status = null!;
        return false;
    }

    /// <summary>
    /// Durum değiştiyse olay kanalına yayar. Aynı damgalı ve aynı durumdaki tekrarlar
    /// yayılmaz.
    /// </summary>
    private void Emit(
        ScaleSettingsFingerprint fingerprint,
        ScaleStatusPayload status,
        bool onlyIfConnected = false)
    {
        // With no bus, _lastEmitted is never set, so TryGetLastEmitted always returns false.
        if (_events is null)
        {
            return;
        }

        ScaleStatusChange change;
        lock (_emitGate)
        {
            var previous = _lastEmitted;
            var previousSettledMatches = previous is not null
                && previous.Fingerprint.Equals(fingerprint);

            // onlyIfConnected: yalnız son yayılan durum aynı damgalı ve bağlıysa yayılır.
            if (onlyIfConnected &&
                (!previousSettledMatches || previous is null || !previous.Status.Connected))
            {
                return;
            }

            // Durum değişmediyse olay üretilmez.
            if (previousSettledMatches && status.SameStateAs(previous!.Status))
            {
                return;
            }

            change = new ScaleStatusChange(fingerprint, status);
            _lastEmitted = change;
        }

        // Publishing outside the lock means bus handlers never run while _emitGate is held.
        _events.Publish(change);
    }

    /// <summary>
    /// Portu şu an hangi ayar damgasıyla tutulduğu (bkz.
    /// <see cref="MarkPortOpen">MarkPortOpen</see>); port kapalıysa null.
    /// </summary>
    public ScaleSettingsFingerprint? OpenFingerprint => _openSession?.Fingerprint;

    /// <summary>
    /// Verilen port okuyucu tarafından tutuluyor mu?
    /// </summary>
    public bool IsPortHeldByReader(string portName)
    {
        var openSession = _openSession;
        // An empty or whitespace port name never matches.
        if (openSession is null || string.IsNullOrWhiteSpace(portName))
        {
            return false;
        }

        // The comparison ignores case, so "com3" matches a session opened on "COM3".
        return string.Equals(openSession.Fingerprint.PortName, portName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Port açıldığında kaydedilir; olay yayılmaz.
    /// </summary>
    public void MarkPortOpen(ScaleSettingsFingerprint fingerprint) =>
        _openSession = new OpenSession(fingerprint);

    /// <summary>
    /// Port bırakıldığında, son yayılan durum bağlıysa kopukluk durumu yayılır.
    /// </summary>
    public void MarkPortClosed()
    {
        // The session is taken and cleared before emitting, so a second call finds null and emits
        // nothing.
        var closed = _openSession;
        _openSession = null;
        if (closed is not null)
        {
            Emit(
                closed.Fingerprint,
                ScaleStatusPayload.PortClosed(closed.Fingerprint.DriverLabel),
                onlyIfConnected: true);
        }
    }

    private volatile OpenSession? _openSession;

    /// <summary>Portu tutan oturum ve okumaya başladığı ayar damgası.</summary>
    private sealed record OpenSession(ScaleSettingsFingerprint Fingerprint);

    /// <summary>Son yayını, açık oturumu ve son yayılan durumu temizler.</summary>
    public void Clear()
    {
        // Clearing emits no event, and the next Publish is compared against no previous status.
        _snapshot = null;
        _openSession = null;
        lock (_emitGate)
        {
            _lastEmitted = null;
        }
    }

    /// <summary>
    /// <paramref name="fingerprint"/> ile damgalanmış bir yayın varsa verir;
    /// damga uyuşmuyorsa (ayar değişti) veya hiç yoksa <c>false</c>.
    /// </summary>
    public bool TryGet(
        ScaleSettingsFingerprint fingerprint,
        out ScaleResult<ScaleReading> result)
    {
        var snapshot = _snapshot;
        // A mismatched fingerprint gives false rather than a reading from old settings.
        if (snapshot is null || !snapshot.Fingerprint.Equals(fingerprint))
        {
            result = null!;
            return false;
        }

        result = snapshot.Result;
        return true;
    }

    private sealed record Snapshot(
        ScaleSettingsFingerprint Fingerprint,
        ScaleResult<ScaleReading> Result,
        DateTimeOffset UpdatedAtUtc);
}
