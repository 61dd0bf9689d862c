/*
 * Drives GenericSerialPoleDisplayDevice against a serial stub and checks the bytes that reach it
 * on open, after a clear and a frame, and for raw writes. Every test opens the display first, then
 * drains the init bytes with WaitForBytes and ClearReceived. That way later assertions see only
 * the bytes of the call under test.
 */
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.Stubs.SerialDevices;

namespace Drabeno.Drivers.PoleDisplay.GenericSerial.Tests;

public class GenericSerialPoleDisplayDeviceTests
{
    /// <summary>
    /// The expected bytes on open for the EscPos protocol with the Cp857 charset. Their length also
    /// tells the other tests how many bytes to drain after opening.
    /// </summary>
    private static readonly byte[] EpsonInitCp857 = Convert.FromHexString("1B401F011F43001B740D");

    /// <summary>
    /// ClearBeforeWrite is left at its default, which the frame test relies on to see a second
    /// clear before the text.
    /// </summary>
    private static GenericSerialPoleDisplayDevice Driver(PoleDisplayDevice display) => new(new PoleDisplaySettings
    {
        Protocol = PoleDisplayProtocol.EscPos,
        PortName = display.PortName,
        Charset = PoleDisplayCharset.Cp857,
        Columns = 10,
        Rows = 2,
    });

    [Fact]
    public async Task Open_sends_init_and_the_code_page_command()
    {
        using var display = new PoleDisplayDevice();
        var driver = Driver(display);

        await driver.OpenAsync(CancellationToken.None);

        Assert.True(driver.IsOpen);
        Assert.Equal(EpsonInitCp857, display.WaitForBytes(EpsonInitCp857.Length));
        driver.Close();
    }

    [Fact]
    public async Task Clear_then_a_two_line_frame_in_cp857()
    {
        using var display = new PoleDisplayDevice();
        var driver = Driver(display);
        await driver.OpenAsync(CancellationToken.None);
        display.WaitForBytes(EpsonInitCp857.Length);
        display.ClearReceived();

        await driver.ClearAsync(CancellationToken.None);
        // "ŞEKER" has five characters and "ÖDE 12,50" has nine, so the rows get five and one
        // padding spaces to reach 10 columns.
        await driver.ShowAsync(new PoleDisplayFrame(["ŞEKER", "ÖDE 12,50"], PoleDisplayIndicator.None), CancellationToken.None);

        // CLR, then CLR again (ClearBeforeWrite), US $ 1 row + text fitted to 10 columns in CP857.
        var expected = Convert.FromHexString(
            "0C" + "0C" +
            "1F240101" + "9E454B4552" + "2020202020" +
            "1F240102" + "994445" + "2031322C3530" + "20");
        Assert.Equal(expected, display.WaitForBytes(expected.Length));
        driver.Close();
    }

    [Fact]
    public async Task Raw_bytes_pass_unchanged_and_a_closed_display_refuses_writes()
    {
        using var display = new PoleDisplayDevice();
        var driver = Driver(display);
        await driver.OpenAsync(CancellationToken.None);
        display.WaitForBytes(EpsonInitCp857.Length);
        display.ClearReceived();

        await driver.SendRawAsync([0x1B, 0x73, 0x31, 0x00, 0xFF], CancellationToken.None);
        Assert.Equal(new byte[] { 0x1B, 0x73, 0x31, 0x00, 0xFF }, display.WaitForBytes(5));

        driver.Close();
        Assert.False(driver.IsOpen);
        // Once the driver is closed, a write throws IOException instead of being dropped silently.
        await Assert.ThrowsAsync<IOException>(() => driver.SendRawAsync([0x0C], CancellationToken.None));
    }
}
