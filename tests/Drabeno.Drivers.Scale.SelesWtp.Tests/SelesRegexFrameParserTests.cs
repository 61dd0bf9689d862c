/*
 * Checks SelesRegexFrameParser, which compiles a user's pattern and reads weight and stability
 * from numbered capture groups. Parse takes the line and the compiled regex, the weight group, and
 * optionally the stability group with the value that means stable.
 */
namespace Drabeno.Drivers.Scale.SelesWtp.Tests;

public class SelesRegexFrameParserTests
{
    [Fact]
    public void Users_pattern_reads_weight_and_device_stability_from_its_groups()
    {
        Assert.True(SelesRegexFrameParser.TryCompile(@"^W=\s*(-?[\d,]+)\s*kg\s+(S|M)$", out var regex, out _));

        // The comma is the decimal separator, so "12,340" reads as 12.34. Group 2 equal to "S"
        // marks stable, and "M" does not.
        var stable = SelesRegexFrameParser.Parse("W=  12,340 kg S", regex, 1, 2, "S");
        var moving = SelesRegexFrameParser.Parse("W=  12,345 kg M", regex, 1, 2, "S");

        Assert.True(stable.Success);
        Assert.Equal(12.34m, stable.Weight);
        Assert.True(stable.DeviceReportedStable);
        Assert.False(moving.DeviceReportedStable);
    }

    [Fact]
    public void Failures_say_why()
    {
        Assert.False(SelesRegexFrameParser.TryCompile("(unclosed", out _, out var error));
        Assert.NotNull(error);

        SelesRegexFrameParser.TryCompile(@"^(ST|US),GS:\s*(\S+)kg", out var regex, out _);
        // When nothing matches, RawValue is null. When the line matches but group 2 isn't a
        // number, RawValue keeps the captured text and ErrorMessage explains the failure.
        var noMatch = SelesRegexFrameParser.Parse("garbage", regex!, 2);
        var notNumber = SelesRegexFrameParser.Parse("ST,GS: -----kg", regex!, 2);

        Assert.False(noMatch.Success);
        Assert.Null(noMatch.RawValue);
        Assert.False(notNumber.Success);
        Assert.Equal("-----", notNumber.RawValue);
        Assert.NotNull(notNumber.ErrorMessage);
    }
}
