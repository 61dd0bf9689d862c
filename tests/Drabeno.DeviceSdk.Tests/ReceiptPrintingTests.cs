/*
 * Exercises the receipt pipeline. ReceiptRenderer turns ReceiptData into a document of
 * printer-neutral elements, and EscPosReceiptWriter or PlainTextReceiptWriter then turns that
 * document into printer bytes or text. The tests also cover the renderer's total consistency
 * check, JSON block templates with placeholders and conditions, and kitchen and report tickets.
 * Sale builds one fixture whose totals reconcile, so a test changes a single field with `with` to
 * break it.
 */
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Tests;

public class ReceiptPrintingTests
{
    /// <summary>
    /// The profile is for 80 mm paper with 48 characters per row and a partial cut.
    /// </summary>
    private static readonly ReceiptPrinterProfile Profile80 = new(PaperWidth.Mm80, 48, CutType.Partial, 3, 1, null, 0);

    /// <summary>
    /// One line of 1.5 kg at 200.00 gives 300.00 gross at 10%, which is 272.73 net plus 27.27 VAT.
    /// The 500.00 cash tendered leaves 200.00 change. The blocks argument is passed through so that
    /// template tests can reuse the same data.
    /// </summary>
    private static ReceiptData Sale(IReadOnlyList<ReceiptBlock>? blocks = null) => new(
        ReceiptKind.Sale,
        new ReceiptCompanyInfo("Çiçek Şarküteri", "Çiçek Gıda Ltd.", "Atatürk Cad. 1 İzmir", "0232 000 00 00", "Konak", "1234567890", "", ""),
        "Merkez", "Kasa 1", "Ayşe", "S-0001", "sale-1",
        new DateTimeOffset(2026, 3, 5, 14, 30, 0, TimeSpan.FromHours(3)),
        null, null, null,
        [new ReceiptLine("Kaşar Peyniri", null, new QuantityScaled(1500), "KG", new MoneyMinor(20000), MoneyMinor.Zero, new VatRateBp(1000), new MoneyMinor(30000))],
        SubtotalNet: new MoneyMinor(27273), TotalDiscount: MoneyMinor.Zero,
        VatBreakdown: [new ReceiptVatBucket(new VatRateBp(1000), new MoneyMinor(27273), new MoneyMinor(2727))],
        TotalVat: new MoneyMinor(2727), GrandTotal: new MoneyMinor(30000),
        Payments: [new ReceiptPayment("CASH", new MoneyMinor(50000), new MoneyMinor(20000))],
        FiscalReceiptNo: null, HeaderText: null, FooterText: "Yine bekleriz", QrContent: null,
        IsReprint: false, ReprintedAtLocal: null, Blocks: blocks);

    [Fact]
    public void Sale_receipt_renders_to_escpos_in_cp857_and_to_plain_text()
    {
        // The drawer is opened on pin 2 with times of 100 and 100. ESC/POS counts pulse times in 2
        // ms units, so each becomes 50 in the ESC p sequence checked below.
        var document = ReceiptRenderer.Render(Sale(), Profile80, true, DrawerPin.Pin2, 100, 100);

        var bytes = EscPosReceiptWriter.Write(document, Profile80, ReceiptEncoding.Cp857,
            TurkishEncoding.DefaultCodePageNumber(ReceiptEncoding.Cp857));
        var cp857 = TurkishEncoding.Resolve(ReceiptEncoding.Cp857);
        Assert.True(Contains(bytes, [0x1B, 0x74, 13]));                          // ESC t 13 = CP857
        // Item text is encoded with the same CP857 encoding the printer was switched to, so the
        // Turkish letters print correctly.
        Assert.True(Contains(bytes, cp857.GetBytes("Kaşar Peyniri")));
        Assert.True(Contains(bytes, [0x1B, 0x70, 0x00, 50, 50]));                // drawer pulse on pin 2
        Assert.True(Contains(bytes, [0x1D, 0x56]));                              // GS V cut

        // The same rendered document is written again as text. Amounts there use the Turkish comma
        // format.
        var text = PlainTextReceiptWriter.Write(document, Profile80);
        Assert.Matches(@"KDV %10\s+27,27", text);
        Assert.Matches(@"Para Üstü\s+200,00", text);
        Assert.Contains("Çiçek Şarküteri", text);
    }

    [Fact]
    public void Sale_receipt_with_mismatched_totals_is_refused()
    {
        // A grand total one minor unit away from the lines is enough for the renderer to refuse to
        // produce a document.
        var broken = Sale() with { GrandTotal = new MoneyMinor(30001) };
        Assert.Throws<ReceiptTotalMismatchException>(() =>
            ReceiptRenderer.Render(broken, Profile80, false, DrawerPin.Pin2, 0, 0));
    }

    [Fact]
    public void Receipt_template_is_parsed_and_rendered_by_the_block_engine()
    {
        // The template has four blocks. The first is a centred bold greeting with a {kasiyer.adi}
        // placeholder, and the second is shown only when satis.toplam, in minor units, is above
        // 50000. The third has an unknown type, and the fourth is a "lines" block marked hidden.
        using var json = JsonDocument.Parse("""
        {"blocks":[
          {"id":"t","type":"text","props":{"text":"Hoş geldiniz {kasiyer.adi}"},"style":{"align":"center","bold":true}},
          {"id":"c","type":"text","props":{"text":"İADE YOK"},"condition":{"kind":"single","field":"satis.toplam","operator":"GREATER_THAN","value":"50000"}},
          {"id":"x","type":"unknownThing"},
          {"id":"l","type":"lines","hidden":true}
        ]}
        """);
        var blocks = ReceiptBlockParser.FromConfig(json.RootElement)!;
        // Parsing keeps all four entries, including the unknown type, without failing.
        Assert.Equal(4, blocks.Count);

        var document = ReceiptRenderer.Render(Sale(blocks), Profile80, false, DrawerPin.Pin2, 0, 0);
        // Only text lines are inspected; any other element kinds are ignored.
        var lines = document.Elements.OfType<ReceiptElement.TextLine>().ToList();

        var greeting = Assert.Single(lines, l => l.Content.Contains("Hoş geldiniz Ayşe"));
        Assert.Equal(TextAlign.Center, greeting.Align);
        Assert.True(greeting.Bold);
        Assert.DoesNotContain(lines, l => l.Content.Contains("İADE YOK"));      // 300,00 is not above 500,00
        Assert.Contains(lines, l => l.Content == "Kaşar Peyniri");             // required "lines" prints although hidden
    }

    [Fact]
    public void Kitchen_ticket_and_report_ticket_render()
    {
        // The ticket is marked as a reprint and has a delivery address, and both must show in the
        // text. The item name is printed in capitals.
        var ticket = new PreparationTicketData(
            "sale-1", "S-0001", "p1", "MUTFAK", new DateTimeOffset(2026, 3, 5, 14, 30, 0, TimeSpan.Zero),
            "Ayşe", "Kasa 1", "Delivery", "", "Mehmet", "Acı olmasın",
            [new PreparationTicketItem("l1", "prd1", "Lahmacun", null, new QuantityScaled(2000), "ADET", "bol limon", [])],
            IsReprint: true, DeliveryAddress: "Gül Sok. 3");
        var kitchen = PlainTextReceiptWriter.Write(PreparationTicketRenderer.Render(ticket, Profile80), Profile80);
        Assert.Contains("LAHMACUN", kitchen);
        Assert.Contains("Gül Sok. 3", kitchen);
        Assert.Contains(ReceiptStrings.Turkish.ReprintStamp, kitchen);

        // A report ticket has a header, meta pairs and table sections. The "Ödemeler" rows must
        // print label and amount on one line.
        var report = new ReportTicketData(
            "X Raporu", new ReportTicketHeader("Çiçek", "Merkez", "Kasa 1", "Ayşe"),
            new DateTimeOffset(2026, 3, 5, 18, 0, 0, TimeSpan.Zero), [new ReportTicketMeta("Vardiya", "1")],
            [new ReportTicketSection("Ödemeler", ["Tür", "Tutar"], [["Nakit", "300,00"], ["Kart", "120,00"]])]);
        var reportText = PlainTextReceiptWriter.Write(ReportTicketRenderer.Render(report, Profile80), Profile80);
        Assert.Contains("X Raporu", reportText);
        Assert.Matches(@"Nakit\s+300,00", reportText);
        Assert.Contains("Vardiya", reportText);
    }

    /// <summary>
    /// Tries every start offset where the needle still fits. For a 10-byte haystack and a 3-byte
    /// needle those are offsets 0 through 7, so it never reads past the end.
    /// </summary>
    private static bool Contains(byte[] haystack, byte[] needle)
    {
        for (var i = 0; i + needle.Length <= haystack.Length; i++)
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle)) return true;
        return false;
    }
}
