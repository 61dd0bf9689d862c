/*
 * Tests pure helpers that need no device: A4 label tiling, QR rasterising, pole display frame
 * formatting, and minor-unit money arithmetic with its rounding modes. Each test builds its inputs
 * inline and compares against hand-worked figures, and no state is shared between tests.
 */
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;
using static Drabeno.DeviceSdk.Labels.A4LayoutResolver;

namespace Drabeno.DeviceSdk.Tests;

public class LabelsPoleDisplayMoneyTests
{
    [Fact]
    public void Labels_are_laid_out_on_a4_pages_and_a_qr_code_is_rasterised()
    {
        // The usable area is 190 × 277 mm. Three columns with two 2 mm gaps give (190 − 4) / 3 =
        // 62 mm cells on a 64 mm pitch, and eight rows with no gap give 277 / 8 = 34.625 mm.
        var sheet = new A4LayoutProfile(210m, 297m, 10m, 10m, 10m, 10m, Rows: 8, Columns: 3, HGapMm: 2m, VGapMm: 0m);

        // A page holds 8 × 3 = 24 cells, so start index 23 puts the first item on the last cell of
        // the first page (row 7, column 2) and wraps the second to the first cell of the next
        // page.
        var cells = ComputeCells(sheet, startIndex: 23, itemCount: 2);

        // X is the left margin plus two 64 mm column pitches, and Y is the top margin plus seven
        // row heights, because VGapMm is zero.
        Assert.Equal(new TileCell(0, 7, 2, 10m + 2 * 64m, 10m + 7 * 34.625m, 62m, 34.625m), cells[0]);
        Assert.Equal(new TileCell(1, 0, 0, 10m, 10m, 62m, 34.625m), cells[1]);

        var content = "https://drabeno.test/r/000123456789/abcdefgh";
        // Encode returns a square grid of dark (true) and light modules. With the same content, a
        // higher correction level needs more modules.
        var low = QrCodeRasterizer.Encode(content, QrErrorCorrectionLevel.Low);
        var high = QrCodeRasterizer.Encode(content, QrErrorCorrectionLevel.High);
        Assert.Equal(low.GetLength(0), low.GetLength(1));
        Assert.True(high.GetLength(0) > low.GetLength(0));                    // more error correction, bigger symbol
        // Walking the diagonal until the first dark module measures the quiet zone. That module is
        // the top-left corner of the finder pattern.
        var quiet = 0;
        while (!low[quiet, quiet]) quiet++;
        for (var i = 0; i < 7; i++) Assert.True(low[quiet, quiet + i]);       // top row of the finder pattern
        // The finder pattern is a dark 7-module border, then a light ring one module in, then a
        // dark core starting two modules in.
        Assert.False(low[quiet + 1, quiet + 1]);
        Assert.True(low[quiet + 2, quiet + 2]);
    }

    [Fact]
    public void Pole_display_frames_are_formatted_for_text_and_numeric_displays()
    {
        var settings = new PoleDisplaySettings();
        var sale = new PoleDisplayContent
        {
            Kind = PoleDisplayContentKind.Sale, LastItemName = "Çay", LastItemTotalMinor = 1500, GrandTotalMinor = 123450,
        };

        var frame = PoleDisplayFormatter.Format(sale, settings);

        // "Çay" is transliterated to ASCII. Amounts use a dot for thousands and a comma for
        // decimals (123450 minor → 1.234,50), right-aligned against the left-aligned label on
        // 20-character rows.
        Assert.Equal(["Cay            15,00", "TOPLAM      1.234,50"], frame.Rows);

        // The 8-column numeric protocol shows only the amount. Its meaning moves to the Indicator,
        // and the amount uses a decimal point; Trim drops the padding.
        var led = settings with { Protocol = PoleDisplayProtocol.Led8, Columns = 8 };
        var paid = new PoleDisplayContent { Kind = PoleDisplayContentKind.Paid, PaidMinor = 20000, ChangeMinor = 2500 };
        var numeric = PoleDisplayFormatter.Format(paid, led);
        Assert.Equal(PoleDisplayIndicator.Change, numeric.Indicator);
        Assert.Equal("25.00", numeric.Rows[0].Trim());
    }

    [Fact]
    public void Money_vat_and_quantity_arithmetic_rounds_as_configured()
    {
        // The quantity is scaled by 1000, so 250 × 1.500 = 375. The VAT of 11800 gross at 18% is
        // 11800 × 1800 / 11800 = 1800, which leaves 10000 net.
        Assert.Equal(new MoneyMinor(375), MoneyMath.MultiplyByQuantity(new MoneyMinor(250), new QuantityScaled(1500)));
        Assert.Equal(new MoneyMinor(1800), MoneyMath.ExtractVatFromGross(new MoneyMinor(11800), new VatRateBp(1800)));
        Assert.Equal(new MoneyMinor(10000), MoneyMath.NetFromGross(new MoneyMinor(11800), new VatRateBp(1800)));
        Assert.Equal(new MoneyMinor(180), MoneyMath.MultiplyByRate(new MoneyMinor(1000), new VatRateBp(1800)));
        // 100 split over equal weights is 33 each, with the one leftover unit going to the first
        // share.
        Assert.Equal(["34", "33", "33"], MoneyMath.Allocate(new MoneyMinor(100), [1, 1, 1]).Select(m => m.Minor.ToString()));
        // MoneyMinor prints two decimals and QuantityScaled prints three, both with a point rather
        // than the Turkish comma.
        Assert.Equal("12.34", new MoneyMinor(1234).ToString());
        Assert.Equal("1.500", new QuantityScaled(1500).ToString());
    }

    /// <summary>
    /// 25/10 = 2.5 rounds to −3 for −25 under HalfUp just as under HalfAwayFromZero: the magnitude
    /// is rounded and the sign is put back. HalfEven gives 2.5 → 2 and HalfToEven gives 3.5 → 4, Up
    /// moves 2.1 to 3, and Down moves −2.9 to −2, toward zero.
    /// </summary>
    [Theory]
    [InlineData(25, 10, RoundingMode.HalfUp, 3)]
    [InlineData(-25, 10, RoundingMode.HalfUp, -3)]
    [InlineData(-25, 10, RoundingMode.HalfAwayFromZero, -3)]
    [InlineData(25, 10, RoundingMode.HalfEven, 2)]
    [InlineData(35, 10, RoundingMode.HalfToEven, 4)]
    [InlineData(21, 10, RoundingMode.Up, 3)]
    [InlineData(-29, 10, RoundingMode.Down, -2)]
    [InlineData(29, 10, RoundingMode.Floor, 2)]
    public void Division_rounds_on_absolute_values(long numerator, long denominator, RoundingMode mode, long expected) =>
        Assert.Equal(expected, MoneyMath.DivideRounded(numerator, denominator, mode));
}
