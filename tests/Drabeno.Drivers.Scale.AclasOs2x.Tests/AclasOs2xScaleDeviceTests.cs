/*
 * Runs AclasOs2xScaleDevice against a serial stub that streams weight frames, and drives
 * AclasFrameReader directly with hand-built bytes. Weight, stability, silence and overload are set
 * through the stub's properties. The reader test checks checksum rejection and resynchronisation
 * when input arrives split across calls.
 */
using Drabeno.DeviceSdk.Scale;
using Drabeno.Stubs.SerialDevices;

namespace Drabeno.Drivers.Scale.AclasOs2x.Tests;

public class AclasOs2xScaleDeviceTests
{
    /// <summary>
    /// ReadTimeoutMs 500 bounds how long a read waits on a silent stub before it returns a Timeout
    /// error.
    /// </summary>
    private static AclasOs2xScaleDevice Driver(SerialDevice device) => new(new ScaleSettings
    {
        DriverKey = AclasOs2xScaleDevice.Key,
        Protocol = ScaleProtocol.AclasContinuous,
        PortName = device.PortName,
        ReadTimeoutMs = 500,
    }.ToConfig());

    [Fact]
    public async Task TestConnection_succeeds_when_frames_arrive()
    {
        using var scale = new AclasOs2xDevice { WeightKg = 0.5m };

        var result = await Driver(scale).TestConnectionAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Error?.TechnicalDetail);
        Assert.Equal(scale.PortName, result.Value!.PortName);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ReadWeight_returns_the_weight_with_the_frames_stable_flag(bool stable)
    {
        using var scale = new AclasOs2xDevice { WeightKg = 1.234m, Stable = stable };

        var result = await Driver(scale).ReadWeightAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Error?.TechnicalDetail);
        Assert.Equal(1.234m, result.Value!.WeightKg);
        Assert.Equal(stable, result.Value.Stable);
    }

    [Fact]
    public async Task ReadWeight_times_out_when_the_scale_is_silent()
    {
        using var scale = new AclasOs2xDevice { Silent = true };

        var result = await Driver(scale).ReadWeightAsync(CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Equal(ScaleErrorKind.Timeout, result.Error!.Kind);
    }

    [Fact]
    public async Task Overload_frame_fails_with_E_OVERLOAD_but_still_counts_as_connected()
    {
        using var scale = new AclasOs2xDevice { Overload = true };
        var driver = Driver(scale);

        var read = await driver.ReadWeightAsync(CancellationToken.None);
        // Overload fails the weight read but not the connection test, since overload frames still
        // show the scale is talking.
        var test = await driver.TestConnectionAsync(CancellationToken.None);

        Assert.Equal("E_OVERLOAD", read.Error?.Code);
        Assert.True(test.IsSuccess);
    }

    [Fact]
    public void Reader_skips_a_frame_with_a_bad_checksum_and_resyncs_on_the_next_header()
    {
        // A 16-byte frame whose byte 12 starts as zero. The loop XORs bytes 2 through 11 into it,
        // so the good frame's checksum holds, and the bad copy, with every checksum bit flipped,
        // fails.
        byte[] good = [0x01, 0x02, (byte)'S', (byte)'+', .. " 2.500"u8, (byte)'k', (byte)'g', 0, 0x03, 0x04, 0x00];
        for (var i = 2; i <= 11; i++) good[12] ^= good[i];
        var bad = (byte[])good.Clone();
        bad[12] ^= 0xFF;

        var reader = new AclasFrameReader();
        // Input begins with one junk byte, then the bad frame, then only the first 7 bytes of the
        // good frame. The rest arrives in a second Feed, so the reader must skip, reject, and hold
        // a partial frame across calls.
        var frames = reader.Feed([0x55, .. bad, .. good[..7]]).Concat(reader.Feed(good[7..])).ToList();

        var frame = Assert.Single(frames);
        Assert.Equal(2.5m, frame.WeightKg);
        // Exactly one rejection: the junk byte and the held partial frame are not counted.
        Assert.Equal(1, reader.RejectedFrames);
    }
}
