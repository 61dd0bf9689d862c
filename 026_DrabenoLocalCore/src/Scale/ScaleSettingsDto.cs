/*
 * Immutable bundle of scale settings: serial port parameters, polling and handshake timing, line
 * parsing via a regex with capture groups, stability detection and manual weigh entry flags.
 */
using Drabeno.DeviceSdk;

namespace Drabeno.LocalCore.Scale;

/// <summary>
/// Every parameter after AllowManualWeighEntry defaults to null, so callers may omit them; record
/// equality compares all values.
/// </summary>
public sealed record ScaleSettingsDto(
    string? DriverKey,
    string? Protocol,
    string? PortName,
    int BaudRate,
    string? Parity,
    int DataBits,
    int StopBits,
    int ReadTimeoutMs,
    int PollIntervalMs,
    string? PollRequest,
    int? AckByte,
    string? Dc1Request,
    int? HandshakeTimeoutMs,
    bool AllowManualWeighEntry,
    string? LineEnding = null,
    string? SelesRegexPattern = null,
    int? SelesCaptureGroup = null,
    int? SelesStableCaptureGroup = null,
    string? SelesStableToken = null,
    decimal? CapacityKg = null,
    string? StabilizationMode = null,
    int? StableSampleCount = null,
    decimal? StableToleranceKg = null,
    int? MinimumStableDurationMs = null,
    int? DuplicateSuppressMs = null,
    int? MaxLineBufferBytes = null,
    bool? AllowManualWeighOnScaleFault = null);
