namespace Drabeno.LocalCore.CloudSync;

/// <summary>Resolved connection + gate settings for the current pass (base config ⊕ optional DB override).</summary>
/// <param name="Enabled"><c>CloudSync:Enabled</c>.</param>
/// <param name="BaseUrl"><c>CloudSync:BaseUrl</c>.</param>
/// <param name="DeviceSecret"><c>CloudSync:DeviceSecret</c>.</param>
public sealed record CloudSyncEffective(bool Enabled, string BaseUrl, string DeviceSecret)
{
    /// <summary>True when sync can actually talk to the cloud (flag on + non-empty URL). Device secret may arrive at runtime via pull — gate does not require it.</summary>
    public bool IsOperational => Enabled && !string.IsNullOrWhiteSpace(BaseUrl);

    /// <summary>
    /// The PREVIOUS device secret, still accepted by the active hosted edge during a grace window after a
    /// secret rotation (<c>CLOUD_SYNC_SECRET_PREVIOUS_ACCEPT_UNTIL</c>) — from <see cref="CloudSyncSettings.PreviousDeviceSecret"/>
    /// (DB override, honoured only while its grace window is open). The outbox uses it as a fall-back when the active
    /// <see cref="DeviceSecret"/> is rejected (401), healing the tablet ordering problem without an emergency secret redistribution.
    /// Empty when there is no rotation in progress. Not part of the gate (a non-empty URL is enough).
    /// </summary>
    public string PreviousDeviceSecret { get; init; } = string.Empty;
}

/// <summary>Resolves effective cloud-sync config for HTTP and background workers.</summary>
public interface ICloudSyncRuntime
{
    /// <summary>Synchronous read from cache/DB (<c>GET /sync/settings</c> masking, diagnostics). HTTP clients use <see cref="CloudSyncAuthHandler"/>.</summary>
    CloudSyncEffective Current();

    /// <summary>Clears the in-process settings snapshot; next <see cref="Current"/> reloads from DB. No-op for static options.</summary>
    void Invalidate() { }

    /// <summary>
    /// Invalidates after an edge <c>401</c> — rate-limited so a persistently wrong secret cannot storm the DB.
    /// Returns <c>true</c> when a reload was actually scheduled.
    /// </summary>
    bool InvalidateAfterAuthFailure() => false;
}

/// <summary>
/// Single DB hit with bounded cache: startup, admin PUT, or <see cref="DefaultTtlSeconds"/> — not per outbound request.
/// Merge ordering: non-empty persisted <c>BaseUrl</c>/<c>DeviceSecret</c> override the base options; <c>Enabled</c> is on when either side enables it.
/// </summary>
public sealed class CloudSyncRuntime : ICloudSyncRuntime
{
    /// <summary>
    /// After an edge <c>401</c>, drop the cached snapshot — but at most once per this interval, to avoid a DB
    /// read storm when a wrong secret leaks into many concurrent batched passes.
    /// </summary>
    public static readonly TimeSpan AuthFailureRefreshInterval = TimeSpan.FromMinutes(1);

    private readonly CloudSyncOptions _baseline;
    private readonly CloudSyncSettingsStore _store;
    private readonly TimeProvider _clock;
    private readonly int _ttlSeconds;
    /// <summary>
    /// Guards _cached, _cachedAt, _cachedVersion and _lastAuthFailureRefreshAt. The store read runs
    /// outside it, so concurrent misses may each read the store, and the last writer wins.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// MinValue means there is no usable snapshot. Invalidate resets this field, which forces a
    /// reload whatever the TTL or store version.
    /// </summary>
    private DateTimeOffset _cachedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// A store Version different from this one forces a reload even inside the TTL, so a settings
    /// write is seen on the next call.
    /// </summary>
    private int _cachedVersion = -1;
    /// <summary>
    /// MinValue means no auth-failure reload has happened yet, so the first 401 always invalidates.
    /// </summary>
    private DateTimeOffset _lastAuthFailureRefreshAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts from the baseline so the field is never null. Because _cachedAt is still MinValue,
    /// the first Current call reads the store anyway.
    /// </summary>
    private CloudSyncEffective _cached;

    /// <summary>Default TTL when <c>CloudSync:SettingsCacheTtlSeconds</c> is absent (10 minutes).</summary>
    public const int DefaultTtlSeconds = 600;

    /// <param name="baseline">Static defaults (flag/URL/secret from env).</param>
    /// <param name="store">Persisted overrides.</param>
    /// <param name="clock">For testability.</param>
    /// <param name="ttlSeconds">Cache TTL in seconds (default <see cref="DefaultTtlSeconds"/>).</param>
    public CloudSyncRuntime(CloudSyncOptions baseline, CloudSyncSettingsStore store, TimeProvider clock, int ttlSeconds)
    {
        _baseline = baseline;
        _store = store;
        _clock = clock;
        // A negative TTL is clamped to 0. With 0 the "elapsed < TTL" test never passes, so every
        // Current call reads the store.
        _ttlSeconds = Math.Max(0, ttlSeconds);
        _cached = new CloudSyncEffective(baseline.Enabled, baseline.BaseUrl, baseline.DeviceSecret);
    }

    public CloudSyncEffective Current()
    {
        // Time and version are captured before the store read. If the version changes during the
        // read, the next call still sees a mismatch and reloads.
        var now = _clock.GetUtcNow();
        var storeVersion = _store.Version;
        CloudSyncSettings? row;
        lock (_lock)
        {
            if (_cachedAt != DateTimeOffset.MinValue
                && _cachedVersion == storeVersion
                && (now - _cachedAt).TotalSeconds < _ttlSeconds)
                return _cached;
        }

        // IMPORTANT: TTL miss does NOT call GetAsync on every pass. Cost = one DB hit per TTL (see class doc).
        row = _store.GetAsync(CancellationToken.None).GetAwaiter().GetResult();
        CloudSyncEffective eff;
        if (row is not null)
        {
            // A stored Enabled of false cannot turn off a baseline that is on. Whitespace-only
            // stored values fall back to the baseline field by field. The previous secret is
            // checked against "now" at load time, so it stays in the snapshot until the next
            // reload, up to the TTL.
            eff =
                new CloudSyncEffective(
                    Enabled: row.Enabled || _baseline.Enabled,
                    BaseUrl: string.IsNullOrWhiteSpace(row.BaseUrl) ? _baseline.BaseUrl : row.BaseUrl,
                    DeviceSecret: string.IsNullOrWhiteSpace(row.DeviceSecret)
                        ? _baseline.DeviceSecret
                        : row.DeviceSecret)
                {
                    // The DB previous secret is honoured only while its grace window is open.
                    PreviousDeviceSecret = row.PreviousSecretValidAt(now)
                        ? row.PreviousDeviceSecret
                        : string.Empty,
                };
        }
        else
        {
            // With no stored row, PreviousDeviceSecret stays empty.
            eff = new CloudSyncEffective(_baseline.Enabled, _baseline.BaseUrl, _baseline.DeviceSecret);
        }

        lock (_lock)
        {
            _cached = eff;
            _cachedAt = now;
            _cachedVersion = storeVersion;
        }

        return eff;
    }

    /// <summary>
    /// Drops the cached snapshot so the next <see cref="Current"/> reloads from DB. Call after <c>PUT /sync/settings</c> and after a
    /// <c>null</c> settings resolution in a send (e.g. edge flipped <c>BaseUrl</c> on — the missing config is otherwise cached for the TTL).
    /// </summary>
    public void Invalidate()
    {
        // Only the timestamp is cleared. The old snapshot is kept but never returned until a
        // reload.
        lock (_lock)
        {
            _cachedAt = DateTimeOffset.MinValue;
        }
    }

    public bool InvalidateAfterAuthFailure()
    {
        var now = _clock.GetUtcNow();
        lock (_lock)
        {
            // Failures at 0s, 40s and 60s invalidate at 0s and 60s, because exactly one interval
            // is not "less than". A clock that moves backwards also returns false.
            if (_lastAuthFailureRefreshAt != DateTimeOffset.MinValue
                && now - _lastAuthFailureRefreshAt < AuthFailureRefreshInterval)
                return false;
            _lastAuthFailureRefreshAt = now;
            _cachedAt = DateTimeOffset.MinValue;
            return true;
        }
    }
}

/// <summary>Immutable effective settings — for tests and static host wiring.</summary>
public sealed class StaticCloudSyncRuntime : ICloudSyncRuntime
{
    private readonly CloudSyncEffective _eff;

    /// <summary>
    /// Uses the interface defaults: Invalidate does nothing and InvalidateAfterAuthFailure returns
    /// false, so a 401 never changes the secret.
    /// </summary>
    public StaticCloudSyncRuntime(CloudSyncOptions options)
    {
        _eff = new(options.Enabled, options.BaseUrl, options.DeviceSecret);
    }

    /// <summary>Allows tests/static wiring to set the rotation grace secret without an options record.</summary>
    public StaticCloudSyncRuntime(bool enabled, string baseUrl, string deviceSecret, string previousDeviceSecret = "")
    {
        _eff = new CloudSyncEffective(enabled, baseUrl, deviceSecret) { PreviousDeviceSecret = previousDeviceSecret };
    }

    public CloudSyncEffective Current() => _eff;
}
