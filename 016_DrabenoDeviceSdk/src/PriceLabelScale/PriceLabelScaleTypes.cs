namespace Drabeno.DeviceSdk.PriceLabelScale;

public enum RongtaTextEncoding
{
    Utf8 = 0,
    /// <summary>
    /// Except Utf8 and Auto, each member's value equals its code page number, so it can be passed
    /// as a code page where one is expected.
    /// </summary>
    Cp874 = 874,
    Tis620 = 620,
    Cp437 = 437,
    Windows1254 = 1254,
    /// <summary>
    /// US-ASCII after Turkish letters are transliterated.
    /// </summary>
    AsciiTransliterated = 20127,
    /// <summary>
    /// The driver picks its default encoding.
    /// </summary>
    Auto = -1
}

public enum ScaleProductKind
{
    Weighed = 0,
    PrePackaged = 1,
    Weighted = Weighed,
    ByWeight = Weighed
}

public enum ScaleSyncOperation
{
    Upsert = 0,
    Delete = 1,
    Add = 2,
    Update = 3,
    /// <summary>
    /// Device-level job: empties the scale's catalog; carries no product.
    /// </summary>
    ClearAll = 4,
    EnableState = 5
}

public enum ScaleSyncState
{
    /// <summary>
    /// AgentUnavailable is 0, so a default or unset state reads as agent unavailable.
    /// </summary>
    AgentUnavailable = 0,
    Triggered = 1,
    Reloaded = 2,
    AcknowledgementExpired = 3,
    Failed = 4,
    /// <summary>
    /// The file reached the scale program, without a confirmation that the scale took it.
    /// </summary>
    Uploaded = 5,
    Confirmed = 6
}

/// <summary>One product sent to a RONGTA PC50 price-label scale. Prices are in minor currency units (for example, satang).</summary>
public sealed record ScaleCatalogItem(
    string Plu,
    string Name1,
    string Name2,
    ScaleProductKind Kind,
    long UnitPriceMinor,
    int TareGrams,
    int? ShelfLifeDays,
    string Department,
    string Barcode);

/// <summary>One catalog mutation sent to the BackOffice scale agent.</summary>
public sealed record ScaleSyncEntry(ScaleSyncOperation Operation, ScaleCatalogItem Item);

/// <summary>A configured RONGTA price-label scale. This is metadata only; no credentials or device telemetry are stored here.</summary>
public sealed record PriceLabelScaleTarget(
    string ScaleId,
    string ScaleName,
    string IpAddress,
    int? Port,
    string RongtaInstallationPath,
    string RongtaDataPath,
    RongtaTextEncoding Encoding,
    string AgentBaseUrl);

/// <summary>Result of delivering a catalog change to the scale agent.</summary>
public sealed record ScaleSyncOutcome(
    bool Success,
    ScaleSyncState State,
    PriceLabelScaleError? Error,
    int ItemCount,
    long DurationMs)
{
    /// <summary>
    /// Success results never carry an error; the caller chooses which state to report.
    /// </summary>
    public static ScaleSyncOutcome Ok(ScaleSyncState state, int itemCount, long durationMs) => new(true, state, null, itemCount, durationMs);
    /// <summary>
    /// Failure results always carry State Triggered, never Failed or AgentUnavailable, so callers
    /// must check Success or Error rather than State to detect a failed sync.
    /// </summary>
    public static ScaleSyncOutcome Failed(PriceLabelScaleError error, int itemCount, long durationMs) => new(false, ScaleSyncState.Triggered, error, itemCount, durationMs);
}

/// <summary>Health reported by the local BackOffice scale agent.</summary>
public sealed record AgentHealth(
    bool AgentOnline,
    bool RongtaProcessRunning,
    string AgentVersion,
    string? LastReloadAtUtc = null);
