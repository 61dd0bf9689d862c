/*
 * Renders a receipt document's elements, in order, as newline-separated text sized to the
 * profile's characters per line. Text lines and rules are drawn as characters and feeds as blank
 * lines. Cut, drawer, barcode, QR and logo elements become centred marker lines, and any element
 * type the switch does not match adds nothing.
 */
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Fiş belgesini düz metne dönüştürür. <see cref="ReceiptElement.TextLine"/> ve <see cref="ReceiptElement.Rule"/>
/// elemanları karakter olarak yazılır; kesim, para çekmecesi, barkod, QR ve logo tek satırlık
/// işaretçi olarak gösterilir.
/// </summary>
public static class PlainTextReceiptWriter
{
    /// <summary>Fiş düğümlerini düz metin dizgesine dönüştürür: satır genişliği <paramref name="profile"/>'dan okunur.</summary>
    public static string Write(ReceiptDocument document, ReceiptPrinterProfile profile)
    {
        // This one width drives all alignment, rule length and QR truncation, so 32 characters per
        // line gives a 32-character rule.
        var width = profile.CharactersPerLine;
        var builder = new System.Text.StringBuilder();
        foreach (var element in document.Elements)
        {
            switch (element)
            {
                case ReceiptElement.TextLine text:
                    builder.AppendLine(AlignText(text.Content, text.Align, width));
                    break;
                case ReceiptElement.Rule rule:
                    builder.AppendLine(new string(rule.Character, width));
                    break;
                case ReceiptElement.Feed feed:
                    // A feed with zero or fewer lines appends no blank lines.
                    for (var i = 0; i < feed.Lines; i++)
                    {
                        builder.AppendLine();
                    }

                    break;
                case ReceiptElement.CutMark cut:
                    builder.AppendLine(AlignText(cut.Type == CutType.Full ? "✂ TAM KESİM" : "✂ KISMİ KESİM", TextAlign.Center, width));
                    break;
                case ReceiptElement.DrawerPulse:
                    builder.AppendLine(AlignText("⌐ PARA ÇEKMECESİ AÇILIYOR", TextAlign.Center, width));
                    break;
                case ReceiptElement.BarcodeMark barcode:
                    // Barcode data is not truncated, so if the marker is longer than the width it
                    // is written unaligned on one line.
                    builder.AppendLine(AlignText("|||‖| " + barcode.Data + " |‖|||", TextAlign.Center, width));
                    break;
                case ReceiptElement.QrMark qr:
                    builder.AppendLine(AlignText("[QR KOD]", TextAlign.Center, width));
                    // QR content is cut to the width before centring, so a long payload shows only
                    // its first width characters.
                    builder.AppendLine(AlignText(Truncate(qr.Content, width), TextAlign.Center, width));
                    break;
                case ReceiptElement.LogoMark:
                    builder.AppendLine(AlignText("[LOGO]", TextAlign.Center, width));
                    break;
            }
        }

        return builder.ToString();
    }

    private static string AlignText(string content, TextAlign align, int width)
    {
        // Content at or over the width comes back unchanged, with no wrapping or cutting.
        if (content.Length >= width)
        {
            return content;
        }

        // Centring puts only half of the spare space before the text and adds no trailing spaces:
        // "[LOGO]" at width 32 gets 13 leading spaces, and an odd spare count rounds down. Left
        // and any other alignment return the content unpadded.
        var padding = width - content.Length;
        return align switch
        {
            TextAlign.Center => new string(' ', padding / 2) + content,
            TextAlign.Right => new string(' ', padding) + content,
            _ => content,
        };
    }

    /// <summary>
    /// Keeps only the first width characters, using a range slice.
    /// </summary>
    private static string Truncate(string text, int width) =>
        text.Length <= width ? text : text[..width];
}
