/*
 * Runs SelesWtpScaleDevice against a serial stub in two modes: an ENQ/ACK/DC1 handshake where the
 * driver asks for each weight, and a continuous stream parsed by regex. The tests show how the
 * modes differ on moving weights and silent scales. They also check raw line capture with a parse
 * result per line, and overload both from the device flag and from a weight over capacity.
 */
using Drabeno.DeviceSdk.Scale;
using Drabeno.Stubs.SerialDevices;

namespace Drabeno.Drivers.Scale.SelesWtp.Tests;

public class SelesWtpScaleDeviceTests
{
    /// <summary>
    /// Settings are sanitized before they become a config. The handshake timeout of 300 ms is
    /// shorter than the read timeout of 400 ms.
    /// </summary>
    private static SelesWtpScaleDevice Driver(SelesWtpDevice device, ScaleProtocol protocol, string? pattern = null) => new(new ScaleSettings
    {
        DriverKey = "seles-wtp",
        Protocol = protocol,
        PortName = device.PortName,
        ReadTimeoutMs = 400,
        HandshakeTimeoutMs = 300,
        SelesRegexPattern = pattern,
    }.Sanitize().ToConfig());

    [Fact]
    public async Task Handshake_TestConnection_and_stable_read()
    {
        // continuous: false makes the stub wait for the handshake instead of streaming frames.
        using var scale = new SelesWtpDevice(continuous: false) { WeightKg = 1.25m };
        var driver = Driver(scale, ScaleProtocol.SelesEnqAckDc1);

        var test = await driver.TestConnectionAsync(CancellationToken.None);
        var read = await driver.ReadWeightAsync(CancellationToken.None);

        Assert.True(test.IsSuccess, test.Error?.TechnicalDetail);
        Assert.True(read.IsSuccess, read.Error?.TechnicalDetail);
        Assert.Equal(1.25m, read.Value!.WeightKg);
        Assert.True(read.Value.Stable);
    }

    [Fact]
    public async Task Handshake_overload_frame_is_an_error_not_a_weight()
    {
        using var scale = new SelesWtpDevice(continuous: false) { WeightKg = 12m, Overload = true };

        var read = await Driver(scale, ScaleProtocol.SelesEnqAckDc1).ReadWeightAsync(CancellationToken.None);

        Assert.Equal("E_OVERLOAD", read.Error?.Code);
    }

    [Fact]
    public async Task Handshake_read_of_a_moving_weight_is_unstable_not_a_timeout()
    {
        // In handshake mode a weight that never settles ends as an Unstable error, not a Timeout.
        // The continuous test below returns the same moving weight as a success with Stable false.
        using var scale = new SelesWtpDevice(continuous: false, intervalMs: 20) { WeightKg = 3.5m, Stable = false };

        var read = await Driver(scale, ScaleProtocol.SelesEnqAckDc1).ReadWeightAsync(CancellationToken.None);

        Assert.Equal(ScaleErrorKind.Unstable, read.Error?.Kind);
    }

    [Fact]
    public async Task Continuous_read_of_a_moving_weight_returns_it_as_unstable()
    {
        using var scale = new SelesWtpDevice(continuous: true, intervalMs: 20) { WeightKg = 3.5m, Stable = false };

        var read = await Driver(scale, ScaleProtocol.SelesRegexContinuous).ReadWeightAsync(CancellationToken.None);

        Assert.True(read.IsSuccess, read.Error?.TechnicalDetail);
        Assert.Equal(3.5m, read.Value!.WeightKg);
        Assert.False(read.Value.Stable);
    }

    [Theory]
    [InlineData(ScaleProtocol.SelesEnqAckDc1, "E_HANDSHAKE")]   // no ACK to ENQ
    [InlineData(ScaleProtocol.SelesRegexContinuous, "E_TIMEOUT")]
    public async Task Silent_scale_fails_instead_of_waiting(ScaleProtocol protocol, string code)
    {
        // The stub's mode follows the protocol under test. A silent scale therefore fails at the
        // ACK wait in handshake mode (E_HANDSHAKE) and at the read timeout in continuous mode
        // (E_TIMEOUT).
        using var scale = new SelesWtpDevice(continuous: protocol == ScaleProtocol.SelesRegexContinuous) { Silent = true };

        var read = await Driver(scale, protocol).ReadWeightAsync(CancellationToken.None);

        Assert.Equal(code, read.Error?.Code);
    }

    [Fact]
    public async Task Raw_capture_records_each_line_with_its_parse_result()
    {
        using var scale = new SelesWtpDevice(continuous: true, intervalMs: 20) { WeightKg = 0.5m };

        // Asks for three lines within 3000 ms. Each record keeps the raw line, the parse status
        // and the captured value, which is "0.5" although the raw line shows 0.500.
        var capture = await Driver(scale, ScaleProtocol.SelesRegexContinuous).CaptureRawAsync(3, 3000, CancellationToken.None);

        Assert.True(capture.IsSuccess, capture.Error?.TechnicalDetail);
        Assert.Equal(3, capture.Value!.Count);
        Assert.All(capture.Value, r =>
        {
            Assert.Equal("ST,GS:    0.500kg", r.RawText);
            Assert.Equal("Accepted", r.Status);
            Assert.Equal("0.5", r.Capture);
        });
    }

    [Fact]
    public async Task Over_capacity_weight_is_refused_as_overload()
    {
        using var scale = new SelesWtpDevice(continuous: true, intervalMs: 20) { WeightKg = 31m };

        // 31 kg is refused with kind Overload and code SELES_OVER_CAPACITY, which differs from the
        // E_OVERLOAD code of the device-flag case.
        var read = await Driver(scale, ScaleProtocol.SelesRegexContinuous).ReadWeightAsync(CancellationToken.None);

        Assert.Equal(ScaleErrorKind.Overload, read.Error?.Kind);
        Assert.Equal("SELES_OVER_CAPACITY", read.Error!.Code);
    }
}
