using System.Linq;
using System.Text;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Diagnostic receipt that visually verifies Turkish code-page bytes by
/// cycling code pages 0–63 and 255 in both supported character sets.
/// </summary>
public static class CodePageScanReceipt
{
    private static readonly ReceiptEncoding[] Encodings =
        [ReceiptEncoding.Cp857, ReceiptEncoding.Cp1254];

    // ESC t pages 0..63 plus 255.
    private static readonly int[] CodePageNumbers =
        [.. Enumerable.Range(0, 64), 255];

    public static byte[] Build()
    {
        var commands = new EscPosCommandBuilder();
        commands.Initialize().CancelKanjiMode().AlignLeft();
        commands.Raw(Encoding.ASCII.GetBytes("KOD SAYFASI TARAMASI")).LineFeed();
        commands.Raw(Encoding.ASCII.GetBytes("Turkce harflerin dogru ciktigi satirin")).LineFeed();
        commands.Raw(Encoding.ASCII.GetBytes("etiketini Yazici Ayarlari'na girin:")).LineFeed();
        commands.Raw(Encoding.ASCII.GetBytes("857#13 -> Karakter seti CP857, Code Page 13")).LineFeed();
        commands.Raw(Encoding.ASCII.GetBytes(new string('-', 40))).LineFeed();

        // Each character set yields one block of 65 lines, pages 0 to 63 then 255, closed by a
        // dashed rule, so the receipt holds 130 sample lines.
        foreach (var encoding in Encodings)
        {
            // The sample text is encoded once per character set and reused unchanged on every
            // page, so only the ESC t selection differs between lines of a block.
            var turkish = TurkishEncoding.Resolve(encoding)
                .GetBytes("ÇĞİÖŞÜ çğıöşü İstanbul, Şanlıurfa, Gaziantep");
            // CP857 (Turkish IBM) -> "857"; CP1254 (Turkish Windows) -> "1254".
            var encodingCharset = encoding == ReceiptEncoding.Cp857 ? "857" : "1254";
            foreach (var codePage in CodePageNumbers)
            {
                // Apply ESC t explicitly before each line so the ASCII prefix
                // names the page the following bytes were printed with.
                commands.SelectCodePage(codePage);
                // The prefix stays ASCII so the label reads the same on any page, for example
                // "857#13: ".
                var prefix = Encoding.ASCII.GetBytes($"{encodingCharset}#{codePage}: ");
                commands.Raw(prefix).Raw(turkish).LineFeed();
            }
            commands.Raw(Encoding.ASCII.GetBytes(new string('-', 40))).LineFeed();
        }

        // Extra feeds push the last sample line past the cutter before the cut.
        commands.FeedLines(4).CutFull();
        return commands.Build();
    }
}
