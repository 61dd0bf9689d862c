/*
 * Runs CasErJrScaleDevice against a serial stub that sends text weight lines, and checks the
 * static EvaluateLine parser on sample lines. Connection, weight, stability and silence come from
 * the stub's properties. The parser cases cover status tokens, sign, units and overload markers.
 */
using Drabeno.DeviceSdk.Scale;
using Drabeno.Stubs.SerialDevices;

namespace Drabeno.Drivers.Scale.CasErJr.Tests;

public class CasErJrScaleDeviceTests
{
    /// <summary>
    /// This DriverKey is what TestConnection reports back as the Driver name.
    /// </summary>
    private static CasErJrScaleDevice Driver(SerialDevice device) => new(new ScaleSettings
    {
        DriverKey = "cas-erjr",
        Protocol = ScaleProtocol.CasContinuous,
        PortName = device.PortName,
        ReadTimeoutMs = 500,
    }.ToConfig());

    [Fact]
    public async Task TestConnection_succeeds_when_lines_arrive()
    {
        using var scale = new CasErJrDevice { WeightKg = 0.75m };

        var result = await Driver(scale).TestConnectionAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Error?.TechnicalDetail);
        Assert.Equal("cas-erjr", result.Value!.Driver);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ReadWeight_returns_the_weight_with_the_lines_stable_flag(bool stable)
    {
        // 2.345 kg has three decimals, so the read must keep gram precision rather than round.
        using var scale = new CasErJrDevice { WeightKg = 2.345m, Stable = stable };

        var result = await Driver(scale).ReadWeightAsync(CancellationToken.None);

        Assert.True(result.IsSuccess, result.Error?.TechnicalDetail);
        Assert.Equal(2.345m, result.Value!.WeightKg);
        Assert.Equal(stable, result.Value.Stable);
    }

    [Fact]
    public async Task ReadWeight_times_out_when_the_scale_is_silent()
    {
        using var scale = new CasErJrDevice { Silent = true };

        var result = await Driver(scale).ReadWeightAsync(CancellationToken.None);

        Assert.Equal(ScaleErrorKind.Timeout, result.Error?.Kind);
    }

    [Theory]
    [InlineData("ST,GS,+  1.500kg", true, 1.5)]
    [InlineData("  1.500kg", true, 1.5)]          // no status token: taken as stable
    [InlineData("US,GS,-  0.250kg", false, -0.25)]
    [InlineData("ST,GS,  1500 g", true, 1.5)]     // grams become kilograms
    public void EvaluateLine_reads_weight_and_stability(string line, bool stable, double kg)
    {
        // The result type is nullable; each of these lines produces a result.
        var result = CasErJrScaleDevice.EvaluateLine(line);

        Assert.True(result!.IsSuccess);
        Assert.Equal((decimal)kg, result.Value!.WeightKg);
        Assert.Equal(stable, result.Value.Stable);
    }

    [Theory]
    [InlineData("OL,GS,  12.000kg")]
    [InlineData("ST,GS, O.L kg")]
    public void EvaluateLine_never_turns_an_overload_line_into_a_weight(string line)
    {
        // Both an OL status token and an O.L weight field give E_OVERLOAD, even in the first case,
        // which still carries a readable 12.000 kg.
        Assert.Equal("E_OVERLOAD", CasErJrScaleDevice.EvaluateLine(line)!.Error!.Code);
    }
}
