using Microsoft.Extensions.Options;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Bootstrap snapshot of the <c>CloudSync</c> section of <c>appsettings.json</c>.
/// Exposed as <see cref="IOptions{TOptions}"/> (the immutable baseline used for validation &amp;
/// startup). The <b>effective</b> config actually used at runtime comes from <see cref="ICloudSyncRuntime"/>
/// (base ⊕ persisted <see cref="CloudSyncSettings"/>). <c>Enabled</c> defaults to <c>false</c> (off-by-default). <c>BaseUrl</c> is the
/// cloud API root. <c>DeviceSecret</c> is sent as the
/// <c>Bearer</c> token and never logged.
/// </summary>
public sealed record CloudSyncOptions(
    bool Enabled,
    string BaseUrl,
    string DeviceSecret,
    int BatchSize,
    int PollSeconds,
    int HttpTimeoutSeconds,
    int MaxAttempts,
    int BaseBackoffSeconds,
    int MaxBackoffSeconds)
{
    /// <summary>
    /// Configuration key for binding this record. The init-only properties below are not
    /// constructor parameters, so the positional constructor and Disabled always leave them at
    /// their defaults, and "with" copies carry them over unchanged. MaxBatchBytes is 6 × 1024 ×
    /// 1024 = 6,291,456 bytes. MaxEventsPerSecond has no initializer, so it defaults to 0. Integer
    /// halving from BatchSize 500 gives 250, 125 and then 62; a fourth halving would give 31, which
    /// is below MinBatchSize 50.
    /// </summary>
    public const string SectionName = "CloudSync";

    /// <summary>Disabled singleton (used when no section/config and when constructing presets).</summary>
    public static CloudSyncOptions Disabled { get; } = new(
        Enabled: false,
        BaseUrl: "",
        DeviceSecret: "",
        BatchSize: 500,
        PollSeconds: 15,
        HttpTimeoutSeconds: 30,
        MaxAttempts: 12,
        BaseBackoffSeconds: 5,
        MaxBackoffSeconds: 900);

    /// <summary>Minimum allowed batch size after adaptive halving on E_PAYLOAD_TOO_LARGE.</summary>
    public int MinBatchSize { get; init; } = 50;

    /// <summary>Max outbound sync requests per second (independent of pass poll count).</summary>
    public int MaxEventsPerSecond { get; init; }

    /// <summary>
    /// Max age of the cached "pending count" (<c>payload.q</c>) before it is recomputed with a full
    /// <c>COUNT(*)</c> over <c>sync_outbox</c>. Keeps heartbeats informative WITHOUT hitting the DB on every
    /// pass — which would matter on a low-powered host and on a slow pending backlog
    /// (on-demand q + a per-pass COUNT(*) hit the DB on EVERY ~15s pass). Default 5s → the PDV's admin
    /// "Drabeno Cloud" page (worst case interactive×backoff) sees a pending count at most ~5s old.
    /// </summary>
    public int PendingCountMaxStalenessSeconds { get; init; } = 5;

    /// <summary>Seconds between idle heartbeats (not a fixed-interval timer — refresh timestamps only).</summary>
    public int HeartbeatSeconds { get; init; } = 60;

    /// <summary>Wire protocol version for <c>POST /v1/sync/batches</c> (<c>"v": 2</c>).</summary>
    public int ProtocolVersion { get; init; } = 2;

    /// <summary>Reject client-side outbox batches larger than this (<c>E_BATCH_TOO_LARGE</c>).</summary>
    public long MaxBatchBytes { get; init; } = 6 * 1024 * 1024;

    /// <summary>Retention window for synced/superseded rows and done-markers.</summary>
    public int SentRetentionDays { get; init; } = 30;

    /// <summary>Background maintenance interval for purge/compact/retention.</summary>
    public int MaintenanceIntervalMinutes { get; init; } = 60;

    /// <summary>Background re-queue interval for <c>DEAD</c> rows (non-hot-path recovery).</summary>
    public int DeadRecoveryIntervalMinutes { get; init; } = 60;

    /// <summary>Batch claim lease duration; expired leases return rows to <c>PENDING</c>.</summary>
    public int ClaimLeaseSeconds { get; init; } = 120;

    /// <summary>
    /// Coalesce burst <see cref="ICloudSyncNotifier.NotifyWork"/> often from domain saves before draining — NOT a
    /// substitute for <see cref="PollSeconds"/> (backoff / no-signal periodic safety net).
    /// Set <c>0</c> in tests for immediate visibility.
    /// </summary>
    public int OutboxWakeDebounceMilliseconds { get; init; } = 500;

    /// <summary>True when sync can talk to the cloud (flag on + non-empty URL). Device secret may arrive at runtime via pull.</summary>
    public bool IsOperational => Enabled && !string.IsNullOrWhiteSpace(BaseUrl);
}
