namespace Drabeno.DeviceSdk.Scale;

/// <summary>
/// Configuration for a serial scale driver.
/// </summary>
public sealed record ScaleDeviceConfig(
    string DriverKey,
    ScaleProtocol Protocol,
    string PortName,
    int BaudRate,
    ScaleParity Parity,
    int DataBits,
    int StopBits,
    int ReadTimeoutMs,
    int PollIntervalMs,
    byte[]? PollRequestBytes,
    byte AckByte,
    byte[]? Dc1RequestBytes,
    int HandshakeTimeoutMs,
    ScaleLineEnding LineEnding,
    string? SelesRegexPattern,
    int SelesCaptureGroup,
    int? SelesStableCaptureGroup,
    string SelesStableToken,
    decimal? CapacityKg,
    ScaleStabilizationMode StabilizationMode,
    int StableSampleCount,
    decimal StableToleranceKg,
    int MinimumStableDurationMs,
    int DuplicateSuppressMs,
    int MaxLineBufferBytes);
