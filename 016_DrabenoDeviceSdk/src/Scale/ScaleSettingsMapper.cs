/*
 * Turns stored scale settings into the device configuration record, and brings the settings'
 * values into accepted ranges. Sanitize replaces blank, unsupported or out-of-range fields with
 * fallbacks and clamps numeric fields. ToConfig copies fields across, trims the port name, clamps
 * the ack byte, and turns the textual poll and DC1 requests into bytes through DecodeEscapes.
 * ToConfig does not call Sanitize itself, so callers who need bounded timeouts and counts run
 * Sanitize first.
 */
using System.Globalization;
using System.Linq;
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.DeviceSdk.Scale;

public static class ScaleSettingsMapper
{
    /// <summary>
    /// A blank port name or regex pattern becomes null and a blank stable token falls back to "ST";
    /// the other fields are copied as they are.
    /// </summary>
    public static ScaleDeviceConfig ToConfig(this ScaleSettings s) =>
        new(
            DriverKey: s.DriverKey,
            Protocol: s.Protocol,
            PortName: string.IsNullOrWhiteSpace(s.PortName) ? null : s.PortName.Trim(),
            BaudRate: s.BaudRate,
            Parity: s.Parity,
            DataBits: s.DataBits,
            StopBits: s.StopBits,
            ReadTimeoutMs: s.ReadTimeoutMs,
            PollIntervalMs: s.PollIntervalMs,
            PollRequestBytes: DecodeEscapes(s.PollRequest),
            AckByte: (byte)Math.Clamp(s.AckByte, 0, 255),
            Dc1RequestBytes: DecodeEscapes(s.Dc1Request),
            HandshakeTimeoutMs: s.HandshakeTimeoutMs,
            LineEnding: s.LineEnding,
            SelesRegexPattern: string.IsNullOrWhiteSpace(s.SelesRegexPattern) ? null : s.SelesRegexPattern,
            SelesCaptureGroup: s.SelesCaptureGroup,
            SelesStableCaptureGroup: s.SelesStableCaptureGroup,
            SelesStableToken: string.IsNullOrWhiteSpace(s.SelesStableToken) ? "ST" : s.SelesStableToken,
            CapacityKg: s.CapacityKg,
            StabilizationMode: s.StabilizationMode,
            StableSampleCount: s.StableSampleCount,
            StableToleranceKg: s.StableToleranceKg,
            MinimumStableDurationMs: s.MinimumStableDurationMs,
            DuplicateSuppressMs: s.DuplicateSuppressMs,
            MaxLineBufferBytes: s.MaxLineBufferBytes
        );

    /// <summary>
    /// Supports the escapes \r, \n, \t, \\ and \xHH, which takes exactly two hex digits; every
    /// other character is cast to one byte. For example, "A\x41" yields two bytes of 0x41.
    /// </summary>
    public static byte[] DecodeEscapes(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return [0x05]; // guvenlik olsun diye default ENQ
        }

        var list = new List<byte>(input.Length);
        for (var i = 0; i < input.Length; i++)
        {
            var ch = input[i];
            // A backslash that is the last character has nothing after it to escape, so it is kept
            // as a literal byte.
            if (ch != '\\' || i + 1 >= input.Length)
            {
                list.Add((byte)ch);
                continue;
            }

            // Moves onto the escape letter; the loop's own increment then steps past it.
            i++;
            var n = input[i];
            switch (n)
            {
                case 'r':
                    list.Add((byte)13);
                    break;
                case 'n':
                    list.Add((byte)10);
                    break;
                case 't':
                    list.Add((byte)9);
                    break;
                case '\\':
                    list.Add((byte)92);
                    break;
                case 'x':
                    // Needs two more characters that parse as hex. Otherwise, as in "\x4" or
                    // "\xZZ", only a literal 'x' is added, the backslash is dropped, and the
                    // following characters are read normally.
                    if (i + 2 < input.Length &&
                        byte.TryParse(input.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte xb))
                    {
                        list.Add(xb);
                        // Skips the two hex digits; with the loop increment, the scan resumes
                        // after them.
                        i += 2;
                    }
                    else
                    {
                        list.Add((byte)'x');
                    }

                    break;
                // An unknown escape such as \q is kept as it is, as a backslash byte followed by
                // the character.
                default:
                    list.Add((byte)92);
                    list.Add((byte)input[i]);
                    break;
            }
        }

        return list.Count > 0 ? [.. list] : [0x05];
    }

    /// <summary>
    /// Returns a copy made with a with-expression, so the given settings are not modified. For
    /// example, ReadTimeoutMs 50 becomes 200 and 20000 becomes 15000. A BaudRate not in
    /// SupportedBaudRates becomes 9600, a negative StableToleranceKg becomes 0.005, and a capture
    /// group below 1 becomes null. Protocol, Parity, LineEnding and StabilizationMode pass through
    /// unchanged.
    /// </summary>
    public static ScaleSettings Sanitize(this ScaleSettings s) =>
        s with
        {
            DriverKey = string.IsNullOrWhiteSpace(s.DriverKey) ? "mock-scale" : s.DriverKey.Trim(),
            PortName = string.IsNullOrWhiteSpace(s.PortName) ? null : s.PortName.Trim(),
            BaudRate = ScaleSettings.SupportedBaudRates.Contains(s.BaudRate) ? s.BaudRate : 9600,
            DataBits = s.DataBits is >= 5 and <= 8 ? s.DataBits : 8,
            StopBits = s.StopBits is 1 or 2 ? s.StopBits : 1,
            ReadTimeoutMs = Math.Clamp(s.ReadTimeoutMs, 200, 15000),
            PollIntervalMs = Math.Clamp(s.PollIntervalMs, 50, 5000),
            PollRequest = string.IsNullOrWhiteSpace(s.PollRequest) ? @"\x05" : s.PollRequest,
            AckByte = Math.Clamp(s.AckByte, 0, 255),
            Dc1Request = string.IsNullOrWhiteSpace(s.Dc1Request) ? @"\x11" : s.Dc1Request,
            HandshakeTimeoutMs = Math.Clamp(s.HandshakeTimeoutMs, 100, 5000),
            SelesRegexPattern = string.IsNullOrWhiteSpace(s.SelesRegexPattern) ? null : s.SelesRegexPattern.Trim(),
            SelesCaptureGroup = s.SelesCaptureGroup >= 1 ? s.SelesCaptureGroup : 1,
            SelesStableCaptureGroup = s.SelesStableCaptureGroup is >= 1 ? s.SelesStableCaptureGroup : null,
            SelesStableToken = string.IsNullOrWhiteSpace(s.SelesStableToken) ? "ST" : s.SelesStableToken.Trim(),
            CapacityKg = s.CapacityKg is > 0m ? s.CapacityKg : null,
            StableSampleCount = Math.Clamp(s.StableSampleCount, 1, 20),
            StableToleranceKg = s.StableToleranceKg >= 0m ? s.StableToleranceKg : 0.005m,
            MinimumStableDurationMs = Math.Clamp(s.MinimumStableDurationMs, 0, 10000),
            DuplicateSuppressMs = Math.Clamp(s.DuplicateSuppressMs, 0, 10000),
            MaxLineBufferBytes = Math.Clamp(s.MaxLineBufferBytes, 256, 65536),
        };
}
