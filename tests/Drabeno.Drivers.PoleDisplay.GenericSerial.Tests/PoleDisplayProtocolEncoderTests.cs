/*
 * Checks the static PoleDisplayProtocolEncoder for each protocol preset and for the charset
 * lookup, comparing output as hex. Each preset's init, clear and frame bytes are fixed for one
 * frame of two rows and four columns. The encodings returned by ResolveEncoding are checked to put
 * '?' in place of characters they can't map.
 */
using Drabeno.DeviceSdk.PoleDisplay;

namespace Drabeno.Drivers.PoleDisplay.GenericSerial.Tests;

public class PoleDisplayProtocolEncoderTests
{
    // Frame "AB" / "CD" with the Total lamp, 4 columns, ASCII, no clear before write.
    [Theory]
    [InlineData(PoleDisplayProtocol.EscPos, "1B401F011F4300", "0C", "1F24010141422020" + "1F24010243442020")]
    [InlineData(PoleDisplayProtocol.Cd5220, "1B401B5F00", "0C", "1B5141" + "41422020" + "0D" + "1B5142" + "43442020" + "0D")]
    [InlineData(PoleDisplayProtocol.Aedex, "", "2123310D2123320D", "212331" + "41422020" + "0D" + "212332" + "43442020" + "0D")]
    [InlineData(PoleDisplayProtocol.Led8, "1B40", "0C1B7330", "1B7332" + "1B5141" + "4142" + "0D")]
    [InlineData(PoleDisplayProtocol.Custom, "1B40", "0C", "1F24010141422020" + "1F24010243442020" + "1B7332")]
    public void Each_preset_encodes_init_clear_and_frame(PoleDisplayProtocol protocol, string init, string clear, string frame)
    {
        // ClearBeforeWrite false keeps clear bytes out of the expected frames, so those hold only
        // positioning, text and indicator bytes.
        var settings = new PoleDisplaySettings
        {
            Protocol = protocol,
            Columns = 4,
            Rows = 2,
            ClearBeforeWrite = false,
            CustomIndicator = @"\x1Bs{n}",
        };

        // Convert.ToHexString gives uppercase digits with no separators, so the InlineData strings
        // are written that way; Aedex expects no init bytes at all.
        Assert.Equal(init, Convert.ToHexString(PoleDisplayProtocolEncoder.EncodeInit(settings)));
        Assert.Equal(clear, Convert.ToHexString(PoleDisplayProtocolEncoder.EncodeClear(settings)));
        Assert.Equal(frame, Convert.ToHexString(PoleDisplayProtocolEncoder.EncodeFrame(
            settings, new PoleDisplayFrame(["AB", "CD"], PoleDisplayIndicator.Total))));
    }

    [Fact]
    public void Characters_outside_the_charset_become_question_marks()
    {
        var cp857 = PoleDisplayProtocolEncoder.ResolveEncoding(PoleDisplayCharset.Cp857);
        var ascii = PoleDisplayProtocolEncoder.ResolveEncoding(PoleDisplayCharset.Ascii);
        var cp1254 = PoleDisplayProtocolEncoder.ResolveEncoding(PoleDisplayCharset.Cp1254);

        // 0x3F is '?': € has no Cp857 byte and ş has none in ASCII, while Cp1254 maps both ş and
        // ğ.
        Assert.Equal("9F3F", Convert.ToHexString(cp857.GetBytes("ş€")));
        Assert.Equal("3F", Convert.ToHexString(ascii.GetBytes("ş")));
        Assert.Equal("FEF0", Convert.ToHexString(cp1254.GetBytes("şğ")));
    }
}
