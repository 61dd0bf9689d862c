/*
 * Builds one fixed 50 x 30 mm label and checks the exact bytes each raw-command builder (TSPL,
 * ZPL, EPL, PPLA, PPLB) produces for it, then checks TSPL price elements on their own. The label
 * is assembled from JSON element definitions into a ResolvedLabelDocument and handed to a builder
 * with RawCommandPrinterOptions. The byte result is compared with expected command lines joined
 * with that language's line ending and encoding. The price tests instead decode the TSPL output
 * and cut out the body between CLS and PRINT.
 */
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.Drivers.LabelPrinter.RawCommand.Tests;

public class LabelCommandTests
{
    /// <summary>
    /// The same string is the QR element's value, feeds the QR matrix and appears in the expected
    /// TSPL and ZPL commands, so all three stay in step.
    /// </summary>
    private const string Qr = "https://drabeno.test/p/8690000000012";

    // 50 x 30 mm label with a name, an EAN-13 and a QR code, as the label resolver hands it over.
    private static ResolvedLabelDocument Label()
    {
        // Each element keeps its parsed JSON root and reads id and type from it. Passing barcode
        // true supplies a non-null bool array, and passing qr supplies the encoded matrix, so the
        // barcode and QR elements carry that data alongside their raw value.
        ResolvedLabelElement Element(string json, string? value, bool barcode = false, bool[,]? qr = null)
        {
            var el = JsonDocument.Parse(json).RootElement;
            return new(el, el.GetProperty("id").GetString()!, el.GetProperty("type").GetString()!, true, value,
                barcode ? [true, false, true] : null, null, qr);
        }

        return new ResolvedLabelDocument(50m, 30m, 203, new Dictionary<string, object?>(),
        [
            Element("""{"id":"n","type":"text","x":2,"y":2,"width":46,"height":6,"fontSizePt":10,"staticText":"Kaşar \"Tam\""}""", null),
            Element("""{"id":"b","type":"barcode","x":2,"y":10,"width":30,"height":10,"symbology":"EAN13"}""", "8690000000012", barcode: true),
            Element("""{"id":"q","type":"qr","x":34,"y":10,"width":14,"height":14,"errorCorrection":"M"}""", Qr,
                qr: QrCodeRasterizer.Encode(Qr, QrErrorCorrectionLevel.Medium)),
        ]);
    }

    // 203 dpi is 8 dots per mm: 2 mm is 16 dots, 10 mm 80, 34 mm 272, 50 x 30 mm 400 x 240.
    // EPL and the PPL builders have no QR command, so the QR code is left out there.
    public static TheoryData<string, string[]> Expected => new()
    {
        { "Tspl", ["SIZE 50 mm,30 mm", "CODEPAGE 1254", "GAP 2 mm,0 mm", "SPEED 4", "DENSITY 8", "DIRECTION 0", "REFERENCE 0,0", "CLS",
            "TEXT 16,16,\"3\",0,1,1,\"Kaşar 'Tam'\"", "BARCODE 16,80,\"EAN13\",80,1,0,2,4,\"8690000000012\"",
            $"QRCODE 272,80,M,3,A,0,\"{Qr}\"", "PRINT 1,2"] },
        { "Zpl", ["^XA", "^CI28", "^PW400", "^LL240", "^MNY", "^LH0,0", "~SD08", "^PR4",
            "^FO16,16", "^A0N,28,28", "^FDKaşar \"Tam\"^FS", "^FO16,80", "^BY2", "^BEN,80,Y,N", "^FD8690000000012^FS",
            "^FO272,80", "^BQN,2,3", $"^FDMA,{Qr}^FS", "^PQ2", "^XZ"] },
        { "Epl", ["N", "q400", "Q240,16", "S4", "D8", .. EplBody] },
        { "PplA", ["q400", "Q240,16", "S4", "D8", "ZT", .. EplBody] },
        { "PplB", ["N", "q400", "Q240,16", "S4", "D8", "ZT", .. EplBody] },
    };

    /// <summary>
    /// Shared by the Epl, PplA and PplB rows, which differ only in their header lines. Q240,16 is
    /// the 30 mm length and the 2 mm gap at 8 dots per mm. TSPL and EPL turn the text's inner
    /// double quotes into single quotes, while ZPL keeps them.
    /// </summary>
    private static readonly string[] EplBody =
        ["A16,16,0,4,1,1,N,\"Kaşar 'Tam'\"", "B16,80,0,E30,2,4,80,B,\"8690000000012\"", "P2"];

    [Theory]
    [MemberData(nameof(Expected))]
    public void One_label_builds_to_the_printers_commands_at_its_dots_per_mm(string language, string[] expected)
    {
        // PplB is the default arm, so any parsed language not listed above gets the PPLB builder.
        ILabelCommandBuilder builder = Enum.Parse<LabelCommandLanguage>(language) switch
        {
            LabelCommandLanguage.Tspl => new TsplCommandBuilder(),
            LabelCommandLanguage.Zpl => new ZplCommandBuilder(),
            LabelCommandLanguage.Epl => new EplCommandBuilder(),
            LabelCommandLanguage.PplA => new PplaCommandBuilder(),
            _ => new PplbCommandBuilder(),
        };
        // The options show up in the headers and trailers: the 2 mm gap gives GAP 2 mm,0 mm and
        // Q240,16. The 8 gives DENSITY 8, ~SD08 and D8, and the 4 gives SPEED 4, ^PR4 and S4. The
        // last 2 becomes PRINT 1,2, ^PQ2 and P2.
        var options = new RawCommandPrinterOptions(203, "GAP", 2m, 0m, 8, 4, 0m, 2);

        var bytes = builder.Build(Label(), options);

        // ZPL is sent as UTF-8 with LF, the others in Windows-1254 with CRLF.
        var (encoding, newline) = language == "Zpl" ? (Encoding.UTF8, "\n") : (RawCommandEncoding.Cp1254(), "\r\n");
        // Every expected line, the last included, gets the terminator appended before encoding, so
        // a builder that drops the final line ending fails.
        Assert.Equal(encoding.GetBytes(string.Concat(expected.Select(line => line + newline))), bytes);
    }

    [Fact]
    public void A_campaign_price_prints_the_struck_old_price_and_a_reversed_badge_and_otherwise_the_price_alone()
    {
        var price = JsonDocument.Parse("""{"id":"p","type":"price","x":2,"y":2,"width":46,"height":20,"fontSizePt":30}""").RootElement;
        // Decodes the TSPL output as Windows-1254 and keeps only the element commands: +5 skips
        // past "CLS\r\n", and the slice stops where PRINT begins.
        string Build(bool campaign)
        {
            // Prices are integer minor units: 14950 renders as "149,50 TL" and 17995 as "179,95
            // TL", with a comma decimal separator. discountPercent 17 becomes "%17 İNDİRİM".
            var fields = new Dictionary<string, object?>
            {
                ["product.salePrice"] = 14950L, ["product.oldPrice"] = 17995L, ["computed.discountPercent"] = 17, ["campaign.active"] = campaign,
            };
            var label = new ResolvedLabelDocument(50m, 30m, 203, fields, [new(price, "p", "price", true, null, null, null, null)]);
            var text = RawCommandEncoding.Cp1254().GetString(new TsplCommandBuilder().Build(label, new RawCommandPrinterOptions(203, "GAP", 2m, 0m, null, null, 0m, 1)));
            return text[(text.IndexOf("CLS\r\n") + 5)..text.IndexOf("PRINT")];
        }

        // ₺ is not in Windows-1254, so it prints as TL.
        Assert.Equal("""
            TEXT 16,72,"3",0,3,3,"149,50 TL"
            TEXT 16,16,"3",0,1,1,"179,95 TL"
            BAR 16,27,144,2
            TEXT 204,20,"3",0,1,1,"%17 İNDİRİM"
            REVERSE 200,16,184,32

            """.ReplaceLineEndings("\r\n"), Build(true));
        // With campaign.active false only the sale price remains, and it moves up to the element's
        // corner at 16,16 instead of 16,72.
        Assert.Equal("TEXT 16,16,\"3\",0,3,3,\"149,50 TL\"\r\n", Build(false));
    }

    [Fact]
    public void A_price_given_as_decimal_text_is_left_off_and_the_label_still_builds()
    {
        var price = JsonDocument.Parse("""{"id":"p","type":"price","x":2,"y":2,"width":46,"height":20,"fontSizePt":30}""").RootElement;
        // salePrice is the string "179,95" rather than a long, so the price element is dropped
        // instead of the build failing.
        var label = new ResolvedLabelDocument(50m, 30m, 203, new Dictionary<string, object?> { ["product.salePrice"] = "179,95" },
            [new(price, "p", "price", true, null, null, null, null)]);

        var text = RawCommandEncoding.Cp1254().GetString(new TsplCommandBuilder().Build(label, new RawCommandPrinterOptions(203, "GAP", 2m, 0m, null, null, 0m, 1)));

        // Nothing sits between CLS and PRINT; the copies value of 1 in the options gives PRINT
        // 1,1.
        Assert.EndsWith("CLS\r\nPRINT 1,1\r\n", text);
    }
}
