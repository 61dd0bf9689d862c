/*
 * Builds the fixed 58 x 40 mm parked-sale label as a list of resolved elements: a title, an
 * optional customer line, an info line, the total and a Code128 barcode, stacked down from the top
 * margin. Every element is shifted by the content's X/Y offsets, each clamped to ±10 mm. The raw
 * command mode flag changes how the total is sized and which separator the info line uses.
 * ParkedSaleLabelTemplate also reuses Title and InfoText for its fields.
 */
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;

namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Yerleşik (sistem) bekletilen satış etiketi: 58 x 40 mm.
/// Müşteri adı, ürün adedi, tarih, cihaz, tutar ve barkod taşır.</summary>
public static class ParkedSaleLabelLayout
{
    public const string Title = "BEKLETİLEN SATIŞ";

    /// <summary>
    /// Margin plus FullWidth (1.5 + 55) leaves 1.5 mm on each side of the 58 mm Width, so text rows
    /// and the barcode share the same centre line at 29 mm.
    /// </summary>
    private const float Width = 58, Margin = 1.5f;
    private const float FullWidth = 55;
    private const float RowHeight = 3;

    private const float TitleTop = 1.5f;     // y=1.5..4.5
    private const float TotalTop = 11.2f, TotalHeight = 8;
    private const float BarcodeTop = 20.6f, BarcodeHeight = 13;      // barkod 20.6..33.6
    private const float TargetModuleMm = 0.25f;

    public static ResolvedLabelDocument Build(ParkedSaleLabelContent content, int dpi, bool rawCommandMode)
    {
        var elements = new List<ResolvedLabelElement>();
        float ox = (float)Math.Clamp(content.OffsetXMm, -10m, 10m);
        float oy = (float)Math.Clamp(content.OffsetYMm, -10m, 10m);
        // top advances by RowHeight only for rows actually emitted, so without a customer name the
        // info line moves up from 7.5 mm to 4.5 mm.
        float top = Margin;

        elements.Add(SaleLabelLayout.Centered("title", Title, Margin + ox, FullWidth,
            top + oy, RowHeight, 9, bold: true, rawCommandMode));
        top += RowHeight;

        if (!string.IsNullOrWhiteSpace(content.CustomerName))
        {
            elements.Add(SaleLabelLayout.Centered("customer", content.CustomerName!.Trim(), Margin + ox, FullWidth,
                top + oy, RowHeight, 8, bold: true, rawCommandMode));
            top += RowHeight;
        }

        elements.Add(SaleLabelLayout.Centered("info", InfoText(content, rawCommandMode), Margin + ox, FullWidth,
            top + oy, RowHeight, 7, bold: false, rawCommandMode));

        string total = SaleLabelLayout.FormatPrice(content.TotalMinor, rawCommandMode);
        if (rawCommandMode)
        {
            // In raw mode the total is sized by an estimate of 6 mm per character at size 3. A
            // 9-character total needs 54 mm, which fits in 55, so it gets size 3: 9 mm high with
            // top 11.2 + (8 − 9)/2 = 10.7. A 10-character total needs 60 mm, so it drops to size
            // 2: 6 mm high with top 12.2.
            int totalSize = total.Length * 3 * 2.0f <= FullWidth ? 3 : 2;
            float totalHeight = totalSize * 3f;
            elements.Add(SaleLabelLayout.Centered("total", total, Margin + ox, FullWidth,
                TotalTop + (TotalHeight - totalHeight) / 2f + oy,
                totalHeight, totalSize * 10, bold: true, rawCommandMode));
        }
        else
        {
            // Outside raw mode no size is computed here; the total keeps the full 8 mm box at
            // TotalTop.
            elements.Add(SaleLabelLayout.Text("total", total, Margin + ox, TotalTop + oy, FullWidth,
                TotalHeight, 22, true, "center", "middle", "shrink", 10, 1, true, false));
        }

        elements.Add(Barcode(content.Code, dpi, ox, oy));

        return new ResolvedLabelDocument(
            58m,
            40m,
            dpi,
            new Dictionary<string, object>(),
            elements);
    }

    internal static string InfoText(ParkedSaleLabelContent content, bool rawCommandMode)
    {
        var parts = new List<string>(3)
        {
            $"{content.LineCount} ürün",
            SaleLabelLayout.FormatSoldAt(content.ParkedAtLocal)
        };
        if (!string.IsNullOrWhiteSpace(content.TerminalName))
            parts.Add(content.TerminalName!.Trim());

        // Raw command mode joins with a plain " - " instead of the middle dot.
        return string.Join(rawCommandMode ? " - " : " · ", parts);
    }

    private static ResolvedLabelElement Barcode(string? code, int dpi, float ox, float oy)
    {
        bool[] modules = BarcodeRasterizer.Encode(LabelBarcodeSymbology.Code128, code).ToArray();
        float dotMm = 25.4f / Math.Max(1, dpi);
        // At 203 dpi a dot is about 0.125 mm, so the 0.25 mm target rounds to 2 dots; at 300 dpi
        // (about 0.085 mm) it rounds to 3. Math.Max(1, dpi) keeps a zero or negative dpi from
        // dividing by zero.
        int moduleWidthDots = Math.Max(1, (int)Math.Round(TargetModuleMm / dotMm));
        float barcodeWidth = modules.Length * moduleWidthDots * dotMm;
        // The barcode width follows from its module count rather than a fixed box, so it is
        // centred on the 58 mm label and then snapped to the dot grid.
        float x = SaleLabelLayout.SnapToDots((Width - barcodeWidth) / 2f + ox, dpi);
        JsonElement element = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
        {
            ["id"] = "barcode",
            ["type"] = "barcode",
            ["symbology"] = "CODE128",
            ["x"] = x,
            ["y"] = BarcodeTop + oy,
            ["width"] = barcodeWidth,
            ["height"] = BarcodeHeight,
            ["showHumanReadable"] = true
        });

        // The element carries both the JSON geometry and the encoded modules, with the code as its
        // value.
        return new ResolvedLabelElement(element, "barcode", "barcode", true, code, modules, null, null);
    }
}
