/*
 * Turns a receipt document into a flat list of anonymous objects for a preview, one per recognised
 * element, in the document's order. Each object carries a lowercase "type" tag plus that element's
 * own fields. Logos become base64 data URLs, and text alignment becomes a lowercase word.
 */
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.LocalCore.Receipts;

public static class ReceiptPreviewModel
{
    public static IReadOnlyList<object> From(ReceiptDocument document)
    {
        // Capacity is preset to the element count because each element adds at most one entry.
        var elements = new List<object>(document.Elements.Count);
        foreach (var element in document.Elements)
        {
            // An element whose type matches no case adds nothing, so the result can be shorter
            // than the document.
            switch (element)
            {
                case ReceiptElement.TextLine text:
                    elements.Add(new
                    {
                        type = "text",
                        text = text.Content,
                        align = Align(text.Align),
                        bold = text.Bold,
                        underline = text.Underline,
                        widthMultiplier = text.WidthMultiplier,
                        heightMultiplier = text.HeightMultiplier
                    });
                    break;
                case ReceiptElement.Rule rule:
                    elements.Add(new { type = "rule", character = rule.Character.ToString() });
                    break;
                case ReceiptElement.Feed feed:
                    elements.Add(new { type = "feed", lines = feed.Lines });
                    break;
                case ReceiptElement.QrMark qr:
                    elements.Add(new { type = "qr", content = qr.Content });
                    break;
                case ReceiptElement.BarcodeMark barcode:
                    elements.Add(new { type = "barcode", data = barcode.Data });
                    break;
                case ReceiptElement.LogoMark logo:
                    elements.Add(new { type = "image", dataUrl = DataUrl(logo.PngBytes), width = logo.TargetWidthDots });
                    break;
                case ReceiptElement.CutMark:
                    elements.Add(new { type = "cut" });
                    break;
                case ReceiptElement.DrawerPulse:
                    elements.Add(new { type = "drawer" });
                    break;
            }
        }
        return elements;
    }

    /// <summary>
    /// Left, or any value other than Center or Right, yields "left".
    /// </summary>
    private static string Align(TextAlign align) => align switch
    {
        TextAlign.Center => "center",
        TextAlign.Right => "right",
        _ => "left"
    };

    private static string DataUrl(byte[] bytes)
    {
        // The MIME type is chosen from the leading bytes: FF D8 gives image/jpeg and 47 49 46
        // gives image/gif. Arrays too short for either check, or with other leading bytes, are
        // labelled image/png.
        var mime = bytes is { Length: >= 2 } && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg" :
            bytes is { Length: >= 3 } && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 ? "image/gif" :
            "image/png";
        return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
    }
}
