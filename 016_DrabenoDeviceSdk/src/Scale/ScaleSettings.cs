using System.Collections.Generic;

namespace Drabeno.DeviceSdk.Scale;

/// <summary>Serial parity configuration for generic scale ports.</summary>
public enum ScaleParity
{
    /// <summary>No parity bit.</summary>
    None,
    /// <summary>Odd parity bit.</summary>
    Odd,
    /// <summary>Even parity bit.</summary>
    Even,
    /// <summary>Mark parity bit.</summary>
    Mark,
    /// <summary>Space parity bit.</summary>
    Space
}

/// <summary>Strategy used to convert continuously reported scale weights into a stable sale weight.</summary>
public enum ScaleStabilizationMode
{
    /// <summary>
    /// Require the scale/indicator to report stability itself (Schaun/Phoenix hardware, Seles PC-Indicator, regular-serial with stableToken).
    /// Driver must not silently convert an unstable sample into stable weight.
    /// </summary>
    DeviceReported,

    /// <summary>
    /// Treat repeated readings inside <see cref="ScaleSettings.StableToleranceKg"/> for <see cref="ScaleSettings.MinimumStableDurationMs"/> as stable.
    /// Useful for plain scales that never report a stability flag.
    /// </summary>
    Software,

    /// <summary>Another name for <see cref="Software"/>.</summary>
    SoftwareStable = Software
}

/// <summary>Line ending emitted by a generic scale.</summary>
public enum ScaleLineEnding
{
    /// <summary>Carriage return followed by line feed.</summary>
    CrLf,
    /// <summary>Line feed only.</summary>
    Lf,
    /// <summary>Carriage return only.</summary>
    Cr,
    /// <summary>No line ending; frames end when the full line buffer matches.</summary>
    None
}

/// <summary>Serial and protocol settings for scale drivers.</summary>
public sealed record ScaleSettings
{
    /// <summary>Gets supported serial baud rates.</summary>
    public static IReadOnlyList<int> SupportedBaudRates { get; } = new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    /// <summary>Gets the driver key.</summary>
    public string DriverKey { get; init; } = "mock-scale";

    /// <summary>Gets the generic serial protocol.</summary>
    public ScaleProtocol Protocol { get; init; }

    /// <summary>Gets the serial port name.</summary>
    public string? PortName { get; init; }
    /// <summary>Gets the serial baud rate.</summary>
    public int BaudRate { get; init; } = 9600;
    /// <summary>Gets the configured parity.</summary>
    public ScaleParity Parity { get; init; }
    /// <summary>Gets the serial data bits.</summary>
    public int DataBits { get; init; } = 8;
    /// <summary>Gets the serial stop bits.</summary>
    public int StopBits { get; init; } = 1;
    /// <summary>Gets the device read timeout in milliseconds.</summary>
    public int ReadTimeoutMs { get; init; } = 2_000;
    /// <summary>Gets the Generic weight polling interval in milliseconds.</summary>
    public int PollIntervalMs { get; init; } = 200;
    /// <summary>Gets the ASCII or escaped request string sent each Generic poll.</summary>
    public string PollRequest { get; init; } = "\\x05";
    /// <summary>Gets the acknowledgement byte sent during the handshake.</summary>
    public int AckByte { get; init; } = 0x06;
    /// <summary>Gets the ready request string sent during the handshake.</summary>
    public string Dc1Request { get; init; } = "\\x11";
    /// <summary>Gets the handshake timeout in milliseconds.</summary>
    public int HandshakeTimeoutMs { get; init; } = 800;
    /// <summary>Allows PoS to record the Schaun operator-typed opening tare weight when Schaun-dama produces no reading. Defaults to allowed for backward compatibility.</summary>
    public bool AllowManualWeighEntry { get; init; } = true;
    /// <summary>Allows PoS to continue with operator-entered opening tare after a spontaneous/read Schaun-dama scale fault. Defaults to allowed for backward compatibility.</summary>
    public bool AllowManualWeighOnScaleFault { get; init; } = true;
    /// <summary>Gets the parser line ending.</summary>
    public ScaleLineEnding LineEnding { get; init; } = ScaleLineEnding.CrLf;
    /// <summary>Gets the Seles parser regex.</summary>
    public string? SelesRegexPattern { get; init; }
    /// <summary>Gets the Seles parser capture group index.</summary>
    public int SelesCaptureGroup { get; init; } = 2;
    /// <summary>Gets the Seles parser stability capture group index.</summary>
    public int? SelesStableCaptureGroup { get; init; } = 1;
    /// <summary>Gets the Seles stable token text.</summary>
    public string? SelesStableToken { get; init; } = "ST";
    /// <summary>Gets the scale capacity in kilograms.</summary>
    public decimal? CapacityKg { get; init; } = 30m;
    /// <summary>
    /// Strategy used to derive a stable sale weight from the scale stream.
    /// <see cref="ScaleStabilizationMode.Software"/> uses <see cref="StableSampleCount"/> and <see cref="StableToleranceKg"/>
    /// to fake a stability flag for plain scales that never report one.
    /// </summary>
    public ScaleStabilizationMode StabilizationMode { get; init; } = ScaleStabilizationMode.DeviceReported;
    /// <summary>Software mode: minimum number of consecutive samples that must agree within <see cref="StableToleranceKg"/> to be considered stable.</summary>
    public int StableSampleCount { get; init; } = 3;
    /// <summary>Software mode: minimum/maximum spread (kg) allowed across the sample window for a sample to be considered stable.</summary>
    public decimal StableToleranceKg { get; init; } = 0.005m;
    /// <summary>Software mode: minimum elapsed time, in milliseconds, that consecutive stable samples must span.</summary>
    public int MinimumStableDurationMs { get; init; } = 300;
    /// <summary>Gets the duplicate suppression window in milliseconds.</summary>
    public int DuplicateSuppressMs { get; init; } = 500;
    /// <summary>Gets the maximum accepted line buffer size in bytes.</summary>
    public int MaxLineBufferBytes { get; init; } = 4096;
}
