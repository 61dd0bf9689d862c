namespace Drabeno.LocalCore.Scale.PriceLabel;

// Sync job state for the Rongta PLU subsystem.
public sealed record ScaleSyncJobDto(
    string Id,
    string ScaleId,
    string Operation,
    string? Plu,
    string Status,
    string? ResultState,
    int Attempts,
    string? LastErrorCode,
    string CreatedAt,
    string? CompletedAt);

// Agent/sync health for operator diagnostics.
public sealed record ScaleSyncHealthDto(
    string ScaleId,
    string AgentStatus,
    string RongtaSoftware,
    long PendingJobs,
    long FailedJobs,
    string? LastSuccessfulSyncAt,
    string? LastSyncStatus,
    string AgentVersion,
    string? LocalCoreHost = null,
    string? LastReloadAtUtc = null);
