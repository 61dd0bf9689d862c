/*
 * Adds a fixed branding footer to a receipt's elements: a dashed rule, then the footer text.
 */
namespace Drabeno.DeviceSdk.Printing;

public static class ReceiptBranding
{
    public const string FooterLine = "Demo Software 0500 000 00 00";

    public static void Append(List<ReceiptElement> elements, int width)
    {
        elements.Add(new ReceiptElement.Rule('-'));
        // The footer is wrapped to the given width, and each wrapped line becomes its own centred
        // text element.
        foreach (var line in ReceiptRenderer.WrapText(FooterLine, width))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, false, false, 1, 1));
    }
}
