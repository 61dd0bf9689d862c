/*
 * Defines the operations a price-label scale provider exposes: health check, setup push,
 * connection test, and catalog push either as incremental entries or as a full item list. Results
 * come back wrapped in PriceLabelScaleResult or ScaleSyncOutcome, and failures are classified by
 * the PriceLabelScaleErrorKind values declared alongside.
 */
namespace Drabeno.DeviceSdk.PriceLabelScale;

/// <summary>
/// Pushes the product catalog to a price-label scale through its vendor agent.
/// </summary>
public interface IPriceLabelScaleProvider
{
    string ProviderCode { get; }
    bool RequiresFullCatalogEachSync { get; }
    Task<PriceLabelScaleResult<AgentHealth>> CheckHealthAsync(PriceLabelScaleTarget target, CancellationToken ct);
    Task<PriceLabelScaleResult<string>> PushSetupAsync(PriceLabelScaleTarget target, CancellationToken ct);
    Task<PriceLabelScaleResult<AgentInfo>> TestConnectionAsync(PriceLabelScaleTarget target, CancellationToken ct);
    Task<ScaleSyncOutcome> PushIncrementalAsync(PriceLabelScaleTarget target, IReadOnlyList<ScaleSyncEntry> entries, CancellationToken ct);
    Task<ScaleSyncOutcome> PushFullAsync(PriceLabelScaleTarget target, IReadOnlyList<ScaleCatalogItem> items, CancellationToken ct);
}

/// <summary>
/// UnknownError is the first member, so an unset field of this type reads as UnknownError.
/// </summary>
public enum PriceLabelScaleErrorKind
{
    UnknownError,
    Validation,
    InvalidPlu,
    DuplicatePlu,
    InvalidEncoding,
    AgentNotRunning,
    ScaleUnreachable,
    ProtocolError,
    ExecutableNotFound,
    ProcessStartFailed,
    WindowNotFound,
    TriggerFailed,
    ScaleFilePathNotFound,
    ScaleFileLocked,
    ScaleFileWriteFailed,
    ScaleSyncTimeout,
    FullSyncFailed
}
