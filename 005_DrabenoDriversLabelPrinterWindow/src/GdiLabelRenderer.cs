/*
 * Draws resolved label documents onto GDI+ surfaces, either into a preview bitmap or through
 * PrintDocument jobs for single labels, batches, or tiled sheets. Each element is a JSON object
 * positioned in millimetres. The bitmap and label print paths set millimetre page units and apply
 * the same calibration transform (mirror, 180° turn, offset, scale). They then pass the document
 * to an element loop that sorts by zIndex and sends each visible element to a drawer for its type.
 * Print jobs size the paper from the first label's millimetres in hundredths of an inch, and the
 * PrintPage handler advances through the documents with a captured page counter. An element whose
 * drawing throws is skipped so the rest of the label still appears.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text.Json;
using Drabeno.DeviceSdk.Labels;

namespace Drabeno.Drivers.LabelPrinter.WindowsDriver;

/// <summary>
/// Renders a resolved etiket sablonu (tam genislik/yukseklik, milimetre) cozunurluk
/// bagimsiz bir sekilde <see cref="Graphics"/> nesnesine cizer. Ayni ongorunum
/// hem onizleme (bitmap) hem de gercek basim (<see cref="PrintDocument"/>) icin
/// paylasilir; boylece ekranda gordugun pikseli yazicidan da sadik olarak alirsin.
/// Alan ofseti/olcegi ve ayna/180 derece dondurme baski aninda uygulanir.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class GdiLabelRenderer
{
    /// <summary>
    /// Base directory for "productImage" image elements; when null, those elements draw nothing.
    /// </summary>
    private readonly string? _productImagesDirectory;
    /// <summary>
    /// Base directory for "companyLogo" image elements; when null, those elements draw nothing.
    /// </summary>
    private readonly string? _tenantLogoDirectory;
    /// <summary>
    /// Base directory for "custom" image elements, joined with the element's customAssetId; when
    /// null, those elements draw nothing.
    /// </summary>
    private readonly string? _labelAssetsDirectory;

    // GetDeviceCaps indeksleri.
    private const int LogPixelsX = 88;
    private const int LogPixelsY = 90;
    /// <summary>
    /// The Physical* indices give the full sheet size and the left unprintable offset in device
    /// pixels; ReadPhysicalPage divides them by the LogPixels DPI values to get millimetres.
    /// </summary>
    private const int PhysicalWidth = 110;
    private const int PhysicalHeight = 111;
    private const int PhysicalOffsetX = 112;
    private const float BadgePaddingMm = 0.5f;

    /// <summary>
    /// Any directory may be null; a null directory turns off only the image source it serves.
    /// </summary>
    public GdiLabelRenderer(string? productImagesDirectory, string? tenantLogoDirectory = null, string? labelAssetsDirectory = null)
    {
        _productImagesDirectory = productImagesDirectory;
        _tenantLogoDirectory = tenantLogoDirectory;
        _labelAssetsDirectory = labelAssetsDirectory;
    }

    /// <summary>
    /// Tek etiket basimi; surucu kagit formu kullanilmaz.
    /// </summary>
    public GdiLabelPrintResult PrintOne(
        ResolvedLabelDocument document,
        string windowsPrinterName,
        decimal offsetXMm,
        decimal offsetYMm,
        decimal scaleX,
        decimal scaleY,
        bool mirror,
        bool rotate180,
        int copies,
        string? printToFilePath = null,
        bool forcePortrait = false,
        bool centerOnPage = false)
    {
        // Wraps the single document in a one-element list and passes useDriverForm false, so the
        // job always uses a custom paper size built from the label's own dimensions.
        return PrintMany(
            [document],
            windowsPrinterName,
            offsetXMm,
            offsetYMm,
            scaleX,
            scaleY,
            mirror,
            rotate180,
            copies,
            printToFilePath,
            forcePortrait,
            centerOnPage: centerOnPage,
            useDriverForm: false);
    }

    /// <summary>
    /// Birden cok etiketi tek bir PrintDocument isinde basar. Her etiket, ayni kagit
    /// formu ve ayni kalibrasyon donusumuyle ayri bir PrintPage cizimi olarak islenir.
    /// </summary>
    public GdiLabelPrintResult PrintMany(
        IReadOnlyList<ResolvedLabelDocument> documents,
        string windowsPrinterName,
        decimal offsetXMm,
        decimal offsetYMm,
        decimal scaleX,
        decimal scaleY,
        bool mirror,
        bool rotate180,
        int copies,
        string? printToFilePath = null,
        bool forcePortrait = false,
        bool centerOnPage = false,
        bool useDriverForm = false)
    {
        // The empty case returns before any PrintDocument exists, so documents[0] below always has
        // an element.
        if (documents.Count == 0)
        {
            return new GdiLabelPrintResult(false, "Basılacak etiket yok.", null);
        }

        // Only the first label decides the paper size; later labels in the batch print on that
        // same paper size whatever their own dimensions are.
        var first = documents[0];

        try
        {
            using var pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = windowsPrinterName;
            // An unknown or unusable printer name becomes a failed result with a message instead
            // of an exception.
            if (!pd.PrinterSettings.IsValid)
            {
                return new GdiLabelPrintResult(false, $"'{windowsPrinterName}' adlı Windows yazıcısı bulunamadı veya kullanılamıyor.", null);
            }

            // Istenirse cikti yaziciya degil dosyaya yazilir.
            if (printToFilePath != null)
            {
                pd.PrinterSettings.PrintToFile = true;
                pd.PrinterSettings.PrintFileName = printToFilePath;
            }

            // Clamping happens before the cast to short, so the cast cannot overflow: 0 becomes 1
            // and 5000 becomes 999. The count applies to the whole job.
            pd.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 999);

            // Kagit boyutu ilk etiketin olculerinden, incin yuzde biri cinsinden hesaplanir.
             var widthHundredths = (int)Math.Round(first.WidthMm / 25.4m * 100m);
            // Example: 40 mm gives 40 / 25.4 × 100 ≈ 157.48, which rounds to 157. Math.Round on
            // decimal rounds exact halves to the even neighbour.
            var heightHundredths = (int)Math.Round(first.HeightMm / 25.4m * 100m);

            // Istenirse surucunun kendi kagit formu kullanilir; bulunamazsa ozel boyut.
            var driverForm = useDriverForm
                ? DriverPaperForms.Find(pd.PrinterSettings, widthHundredths, heightHundredths)
                : null;

            // A form found by DriverPaperForms replaces the custom "Etiket" size, and its
            // PaperName is later copied into the returned page geometry.
            pd.DefaultPageSettings.PaperSize = driverForm
                ?? new PaperSize("Etiket", widthHundredths, heightHundredths);
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // With OriginAtMargins false, drawing coordinates start at the printable area rather
            // than at the (zero) margins. That is why RenderPage reads the device's physical left
            // offset.
            pd.OriginAtMargins = false;

            // Only clears Landscape; without forcePortrait the driver's default orientation stays
            // in effect.
            if (forcePortrait)
            {
                pd.DefaultPageSettings.Landscape = false;
            }

            // Shared by the PrintPage handler across every page: page keeps the first page's
            // geometry, and pageIndex selects the next document.
            GdiPageGeometry? page = null;
            var pageIndex = 0;

            pd.PrintPage += (_, e) =>
            {
                // Raised once per page during Print; pageIndex picks which document this page
                // draws.
                var rendered = RenderPage(e, documents[pageIndex], offsetXMm, offsetYMm, scaleX, scaleY, mirror, rotate180, centerOnPage);
                // The ??= keeps only the first page's geometry. With a driver form, the record
                // copy adds that form's name.
                page ??= driverForm is null ? rendered : rendered with { DriverFormName = driverForm.PaperName };
                pageIndex++;
                // Example with three documents: after the third call pageIndex is 3, HasMorePages
                // turns false, and the job ends.
                e.HasMorePages = pageIndex < documents.Count;
            };

            // PrintDocument.Print raises the PrintPage events before returning, so page has been
            // set by the handler by the time the result is built.
            pd.Print();
            return new GdiLabelPrintResult(true, null, page);
        }
        catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception or IOException)
        {
            // Only invalid-printer, Win32 and IO exceptions become failure results; any other
            // exception, including one thrown from the page handler, reaches the caller.
            return new GdiLabelPrintResult(false, ex.Message, null);
        }
    }

    /// <summary>
    /// Draws one label page: it measures the physical page, optionally shifts right to centre the
    /// label, then applies the calibration transform and draws the elements. The measured geometry
    /// is returned for the print result.
    /// </summary>
    private GdiPageGeometry RenderPage(
        PrintPageEventArgs e,
        ResolvedLabelDocument document,
        decimal offsetXMm,
        decimal offsetYMm,
        decimal scaleX,
        decimal scaleY,
        bool mirror,
        bool rotate180,
        bool centerOnPage)
    {
        var g = e.Graphics;
        var (pageWidthMm, pageHeightMm, marginXMm) = ReadPhysicalPage(g, e);
        // LabelPageCentering computes the shift from the physical page width, left hard margin and
        // label width; when centerOnPage is false the shift is 0.
        var centeringOffsetMm = centerOnPage
            ? LabelPageCentering.ShiftMm(pageWidthMm, marginXMm, (float)document.WidthMm)
            : 0f;

        // GDI+ prepends later transforms, so this translation is applied last to element
        // coordinates. The centering shift is therefore in page millimetres, unaffected by the
        // calibration scale or mirror applied afterwards.
        if (centeringOffsetMm > 0)
        {
            g.PageUnit = GraphicsUnit.Millimeter;
            g.TranslateTransform(centeringOffsetMm, 0);
        }

        ApplyPageTransform(g, document, offsetXMm, offsetYMm, scaleX, scaleY, mirror, rotate180);
        RenderDocumentElements(g, document);

        return new GdiPageGeometry(pageWidthMm, pageHeightMm, marginXMm, centeringOffsetMm, DriverFormName: null);
    }

    /// <summary>
    /// Prefers the device's own capabilities: pixels divided by DPI times 25.4 gives millimetres.
    /// Example: 463 pixels at 203 DPI → 463 × 25.4 / 203 ≈ 57.93 mm.
    /// </summary>
    private static (float pageWidthMm, float pageHeightMm, float marginXMm) ReadPhysicalPage(Graphics g, PrintPageEventArgs e)
    {
        // PageBounds and HardMarginX are in hundredths of an inch, and 0.01 inch is 0.254 mm; for
        // example 228 → 57.91 mm.
        var fallback = (
            pageWidthMm: e.PageBounds.Width * 0.254f,
            pageHeightMm: e.PageBounds.Height * 0.254f,
            marginXMm: e.PageSettings.HardMarginX * 0.254f);

        // The Graphics cannot be drawn on while its device context handle is held, so the finally
        // block releases it before any element drawing starts.
        var hdc = g.GetHdc();
        try
        {
            var pixelsPerInchX = GetDeviceCaps(hdc, LogPixelsX);
            var pixelsPerInchY = GetDeviceCaps(hdc, LogPixelsY);
            var pixelsWidth = GetDeviceCaps(hdc, PhysicalWidth);
            var pixelsHeight = GetDeviceCaps(hdc, PhysicalHeight);
            // If any capability comes back as zero or negative, the fallback values from
            // PageSettings are used.
            if (pixelsPerInchX <= 0 || pixelsPerInchY <= 0 || pixelsWidth <= 0 || pixelsHeight <= 0)
            {
                return fallback;
            }

            return (
                pageWidthMm: pixelsWidth * 25.4f / pixelsPerInchX,
                pageHeightMm: pixelsHeight * 25.4f / pixelsPerInchY,
                marginXMm: GetDeviceCaps(hdc, PhysicalOffsetX) * 25.4f / pixelsPerInchX);
        }
        finally
        {
            g.ReleaseHdc(hdc);
        }
    }

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);

    /// <summary>
    /// Onizleme icin belirlenen DPI'de ayni ongorunumu bitmap'e basar. Boyut
    /// etiketin milimetresinden hesaplanir.
    /// </summary>
    public Bitmap RenderToBitmap(
        ResolvedLabelDocument document,
        int dpi,
        decimal offsetXMm = 0m,
        decimal offsetYMm = 0m,
        decimal scaleX = 1m,
        decimal scaleY = 1m,
        bool mirror = false,
        bool rotate180 = false)
    {
        // Example: 50 mm at 203 dpi → 50 / 25.4 × 203 ≈ 399.6 → 400 pixels. Math.Max keeps a
        // zero-size label from asking for a zero-pixel bitmap.
        var widthPx = Math.Max(1, (int)Math.Round((double)document.WidthMm / 25.4 * dpi));
        var heightPx = Math.Max(1, (int)Math.Round((double)document.HeightMm / 25.4 * dpi));

        // The caller owns and must dispose the returned bitmap; only the Graphics is disposed
        // here.
        var bitmap = new Bitmap(widthPx, heightPx, PixelFormat.Format24bppRgb);
        // Setting the bitmap's DPI makes millimetre page units map onto pixels at that same
        // resolution.
        bitmap.SetResolution(dpi, dpi);

        using var g = Graphics.FromImage(bitmap);
        // Paints the whole bitmap white first, so areas that no element covers show as white
        // paper.
        g.Clear(Color.White);

        ApplyPageTransform(g, document, offsetXMm, offsetYMm, scaleX, scaleY, mirror, rotate180);
        RenderDocumentElements(g, document);

        return bitmap;
    }

    /// <summary>
    /// Yazdirma ve onizleme icin ortak donusum: once etiket genisligine gore
    /// aynalama/180 derece dondurme, sonra ofset ve olcek uygulanir.
    /// </summary>
    private static void ApplyPageTransform(Graphics g, ResolvedLabelDocument document, decimal offsetXMm, decimal offsetYMm, decimal scaleX, decimal scaleY, bool mirror, bool rotate180)
    {
        // GDI+ prepends each transform call, so the one called last acts first on element
        // coordinates: points are scaled, then offset, then rotated, then mirrored.
        g.PageUnit = GraphicsUnit.Millimeter;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var widthMm = (float)document.WidthMm;
        var heightMm = (float)document.HeightMm;

        // Translating by the width and then flipping maps x to widthMm − x, which keeps the label
        // inside its own area. Example: x = 10 on a 50 mm label lands at 40.
        if (mirror)
        {
            g.TranslateTransform(widthMm, 0);
            g.ScaleTransform(-1, 1);
        }

        // Maps (x, y) to (widthMm − x, heightMm − y). Example: (10, 5) on a 50 × 30 label lands at
        // (40, 25).
        if (rotate180)
        {
            g.TranslateTransform(widthMm, heightMm);
            g.RotateTransform(180);
        }

        // Offset and scale act on label coordinates before mirroring or rotation. A positive X
        // offset therefore moves content right on the unmirrored label, which shows as a move to
        // the left on paper when mirror is on.
        g.TranslateTransform((float)offsetXMm, (float)offsetYMm);
        g.ScaleTransform((float)scaleX, (float)scaleY);
    }

    private void RenderDocumentElements(Graphics g, ResolvedLabelDocument document)
    {
        // OrderBy is a stable sort: elements with equal zIndex keep document order, and higher
        // zIndex values are drawn later, on top.
        foreach (var resolved in document.Elements.OrderBy(GetZIndex))
        {
            // Invisible elements are not drawn, but they stay in document.Elements, which is
            // passed on so price discounts can still look them up.
            if (!resolved.Visible)
            {
                continue;
            }

            try
            {
                // DrawElement restores any rotation state in its finally block even when it
                // throws, so a failing element leaves no transform behind for the next one.
                DrawElement(g, resolved, document.Fields, document.Elements);
            }
            catch (Exception)
            {
                // Tek bir hatali eleman (ornegin yuklenemeyen ozel gorsel) tüm etiketi
                // dusurmesin; calisan alanlar yine basilsin.
            }
        }
    }

    /// <summary>
    /// Etiketleri hucre konumlarina yerlestirerek sayfa sayfa A4 yapraklarina basar.
    /// </summary>
    public GdiLabelPrintResult PrintSheet(
        IReadOnlyList<(ResolvedLabelDocument Document, A4LayoutResolver.TileCell Cell)> tiles,
        string windowsPrinterName,
        decimal pageWidthMm,
        decimal pageHeightMm,
        string? printToFilePath = null)
    {
        // Nothing is printed and no PrintDocument is created for an empty tile list.
        if (tiles.Count == 0)
        {
            return new GdiLabelPrintResult(false, "Basılacak etiket yok.", null);
        }

        try
        {
            using var pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = windowsPrinterName;
            if (!pd.PrinterSettings.IsValid)
            {
                return new GdiLabelPrintResult(false, $"'{windowsPrinterName}' adlı Windows yazıcısı bulunamadı veya kullanılamıyor.", null);
            }

            if (printToFilePath != null)
            {
                pd.PrinterSettings.PrintToFile = true;
                pd.PrinterSettings.PrintFileName = printToFilePath;
            }

            // The sheet size comes from the caller, not from a label; for example 210 × 297 mm
            // gives 827 × 1169 hundredths of an inch.
            var widthHundredths = (int)Math.Round(pageWidthMm / 25.4m * 100m);
            var heightHundredths = (int)Math.Round(pageHeightMm / 25.4m * 100m);
            pd.DefaultPageSettings.PaperSize = new PaperSize("A4 Etiket Sayfası", widthHundredths, heightHundredths);
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            pd.OriginAtMargins = false;

            // Groups tiles by their cell's PageIndex in ascending order, so each list entry is one
            // printed sheet. Index gaps collapse: page indices 0 and 2 print as two consecutive
            // sheets.
            var pages = tiles
                .GroupBy(t => t.Cell.PageIndex)
                .OrderBy(grp => grp.Key)
                .Select(grp => grp.ToList())
                .ToList();

            var pageIndex = 0;

            // Sheet pages get no calibration transform, mirror, rotation or centering; each label
            // is only moved to its cell position.
            pd.PrintPage += (_, e) =>
            {
                var g = e.Graphics;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                foreach (var (document, cell) in pages[pageIndex])
                {
                    // Save and Restore around each tile stop one cell's translation from adding
                    // onto the next cell's.
                    var state = g.Save();
                    g.TranslateTransform((float)cell.XMm, (float)cell.YMm);
                    RenderDocumentElements(g, document);
                    g.Restore(state);
                }

                pageIndex++;
                e.HasMorePages = pageIndex < pages.Count;
            };

            pd.Print();
            // Sheet jobs report no page geometry.
            return new GdiLabelPrintResult(true, null, null);
        }
        catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception or IOException)
        {
            return new GdiLabelPrintResult(false, ex.Message, null);
        }
    }

    // GetInt rounds and clamps numbers that are not whole or fall outside the int range.
    private static int GetZIndex(ResolvedLabelElement element) =>
        LabelContentFormatter.GetInt(element.Element, "zIndex");

    /// <summary>
    /// Reads the box and the rotation in degrees from the element JSON; missing numbers become 0.
    /// An unknown type draws nothing.
    /// </summary>
    private void DrawElement(Graphics g, ResolvedLabelElement resolved, IReadOnlyDictionary<string, object?> fields, IReadOnlyList<ResolvedLabelElement> allElements)
    {
        var el = resolved.Element;
        var x = GetFloat(el, "x");
        var y = GetFloat(el, "y");
        var width = GetFloat(el, "width");
        var height = GetFloat(el, "height");
        var rotation = GetFloat(el, "rotationDeg");

        GraphicsState? rotationState = null;
        // Rotates about the box centre by moving there, rotating, and moving back. Example: a 20 ×
        // 10 box at (10, 5) turns around (20, 10).
        if (rotation != 0)
        {
            rotationState = g.Save();
            g.TranslateTransform(x + width / 2f, y + height / 2f);
            g.RotateTransform(rotation);
            g.TranslateTransform(-(x + width / 2f), -(y + height / 2f));
        }

        try
        {
            switch (resolved.Type)
            {
                case "text":
                    DrawText(g, el, x, y, width, height, resolved, fields);
                    break;
                case "price":
                    DrawPrice(g, resolved, x, y, width, height, fields, allElements);
                    break;
                case "date":
                    DrawDate(g, el, x, y, width, height, resolved);
                    break;
                case "sequenceNumber":
                    DrawSequenceNumber(g, el, x, y, width, height);
                    break;
                case "badge":
                    DrawBadge(g, el, x, y, width, height, resolved);
                    break;
                case "shape":
                    DrawShape(g, el, x, y, width, height);
                    break;
                case "barcode":
                    DrawBarcode(g, el, x, y, width, height, resolved);
                    break;
                case "qr":
                    DrawQr(g, el, x, y, width, height, resolved);
                    break;
                case "image":
                    DrawImage(g, el, x, y, width, height, fields);
                    break;
            }
        }
        finally
        {
            if (rotationState is not null)
            {
                g.Restore(rotationState);
            }
        }
    }

    private static void DrawText(Graphics g, JsonElement el, float x, float y, float width, float height, ResolvedLabelElement resolved, IReadOnlyDictionary<string, object?> fields)
    {
        // An empty result returns before the background and border are drawn, so an empty text
        // element leaves no trace.
        var content = LabelContentFormatter.Resolve(el, "text", resolved.BindingValue, fields);
        if (string.IsNullOrEmpty(content))
        {
            return;
        }

        // Fonts below are created with GraphicsUnit.Millimeter, so a value of 10 gives a 10 mm em
        // size.
        var initialFontSize = GetFloat(el, "fontSizePt", 10f);
        var minFontSize = GetFloat(el, "minFontSizePt", 6f);
        var bold = GetBool(el, "bold");
        var italic = GetBool(el, "italic");
        var underline = GetBool(el, "underline");
        var strikethrough = GetBool(el, "strikethrough");

        var fontStyle = FontStyle.Regular;
        if (bold) fontStyle |= FontStyle.Bold;
        if (italic) fontStyle |= FontStyle.Italic;
        if (underline) fontStyle |= FontStyle.Underline;
        if (strikethrough) fontStyle |= FontStyle.Strikeout;

        var align = GetString(el, "align") ?? "left";
        var verticalAlign = GetString(el, "verticalAlign") ?? "top";
        var overflow = GetString(el, "overflow") ?? "clip";
        // The cast truncates, so 2.7 becomes 2. The value is used only in the shrink fit test.
        var maxLines = (int)GetFloat(el, "maxLines", 1f);

        // Unrecognised align or verticalAlign values fall back to near/top. Every overflow mode
        // except "ellipsis", including "shrink", uses character trimming.
        using var sf = new StringFormat
        {
            Alignment = align == "center" ? StringAlignment.Center : align == "right" ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = verticalAlign == "middle" ? StringAlignment.Center : verticalAlign == "bottom" ? StringAlignment.Far : StringAlignment.Near,
            Trimming = overflow == "ellipsis" ? StringTrimming.EllipsisCharacter : StringTrimming.Character
        };

        if (GetBool(el, "noWrap"))
        {
            sf.FormatFlags |= StringFormatFlags.NoWrap;
        }

        if (GetBool(el, "lineLimit"))
        {
            sf.FormatFlags |= StringFormatFlags.LineLimit;
        }

        var rect = new RectangleF(x, y, width, height);

        var fontFamily = ResolveFontFamily(GetString(el, "fontFamily"));
        var fontSize = initialFontSize;
        // Steps down 0.5 at a time until the text fits or the minimum is reached. Example: 10 and
        // a minimum of 6 tries 10, 9.5 … 6.5; if none fits, the loop stops at 6 and draws at 6
        // without measuring. If the start size is not above the minimum, the size is left
        // unchanged.
        if (overflow == "shrink")
        {
            var noWrap = GetBool(el, "noWrap");
            while (fontSize > minFontSize)
            {
                using var measureFont = new Font(fontFamily, fontSize, fontStyle, GraphicsUnit.Millimeter);
                // Without noWrap, the layout width is truncated to whole millimetres (30.8 → 30).
                // With noWrap, the string is measured on one line at its full width.
                var measured = noWrap
                    ? g.MeasureString(content, measureFont, PointF.Empty, sf)
                    : g.MeasureString(content, measureFont, (int)width, sf);

                // The width limit is the box width times maxLines (at least 1). This lets an
                // unwrapped line count as fitting when its length would fill that many rows.
                if (measured.Height <= height && measured.Width <= width * Math.Max(1, maxLines))
                {
                    break;
                }

                fontSize -= 0.5f;
            }
        }

        using var font = new Font(fontFamily, fontSize, fontStyle, GraphicsUnit.Millimeter);
        using var brush = new SolidBrush(ResolveColor(GetStyleString(el, "color"), Color.Black));
        // Background and border are painted before the text so the text sits on top.
        DrawBackgroundAndBorder(g, el, x, y, width, height);
        g.DrawString(content, font, brush, rect, sf);
    }

    private static void DrawPrice(Graphics g, ResolvedLabelElement resolved, float x, float y, float width, float height, IReadOnlyDictionary<string, object?> fields, IReadOnlyList<ResolvedLabelElement> allElements)
    {
        var el = resolved.Element;
        // A null price means nothing is drawn, not even the background.
        var display = LabelContentFormatter.ResolvePrice(el, fields);

        if (display is null)
        {
            return;
        }

        var fontSizePt = GetFloat(el, "fontSizePt", 18f);
        // Prices always use bold sans-serif; the default size is 18, in millimetres like every
        // font here.
        using var font = new Font(FontFamily.GenericSansSerif, fontSizePt, FontStyle.Bold, GraphicsUnit.Millimeter);
        using var brush = new SolidBrush(ResolveColor(GetStyleString(el, "color"), Color.Black));

        var align = GetString(el, "align") ?? "left";
        using var sf = new StringFormat
        {
            Alignment = align == "center" ? StringAlignment.Center : align == "right" ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = StringAlignment.Center
        };

        DrawBackgroundAndBorder(g, el, x, y, width, height);

        // The discount is looked up with all of the document's elements, including invisible ones.
        var discount = LabelContentFormatter.ResolvePriceDiscount(resolved, fields, allElements);
        if (discount is not null)
        {
            // A null fit falls through to the plain single-line price below.
            var fitted = FitTopBand(g, discount, fontSizePt, height);

            if (fitted is not null)
            {
                DrawDiscountedPrice(g, display, fitted, fontSizePt, brush, sf, x, y, width, height);
                return;
            }
        }

        // Indirim yoksa veya ust bant sigmiyorsa fiyat tek satir, tam yukseklikte basilir.
        g.DrawString(display, font, brush, new RectangleF(x, y, width, height), sf);
    }

    /// <summary>
    /// Ust bandin (etiket yuksekliginin %35'i) eski fiyat ve indirim rozeti icin
    /// yetip yetmedigini olcer. Hiç bant yoksa null döndürür: the caller prints
    /// the unchanged single full-height line, exactly as if no discount existed.
    /// </summary>
    private static LabelContentFormatter.PriceDiscountParts? FitTopBand(Graphics g, LabelContentFormatter.PriceDiscountParts discount, float fontSizePt, float height)
    {
        // The band is 35% of the element height (3.5 mm for a 10 mm element). The badge height
        // gets 1 mm of padding before PriceDiscountParts decides whether the band works.
        var bandFontSize = LabelContentFormatter.PriceDiscountParts.SmallFontPt(fontSizePt);

        using var oldFont = new Font(FontFamily.GenericSansSerif, bandFontSize, FontStyle.Strikeout, GraphicsUnit.Millimeter);
        using var badgeFont = new Font(FontFamily.GenericSansSerif, bandFontSize, FontStyle.Bold, GraphicsUnit.Millimeter);

        return discount.FitTopBand(height * 0.35f, oldFont.GetHeight(g), badgeFont.GetHeight(g) + 1f);
    }

    /// <summary>
    /// Indirimli fiyatin cizimi: alt kisminda ana fiyat, ust kisminda eski fiyatin ustu cizilmis
    /// hali ve sagda indirim kutucugu. Ana metnin yazi boyutu alt banda sigana kadar kucultulur.
    /// </summary>
    private static void DrawDiscountedPrice(Graphics g, string display, LabelContentFormatter.PriceDiscountParts discount, float fontSizePt, Brush brush, StringFormat mainFormat, float x, float y, float width, float height)
    {
        // Example: height 10 gives a 3.5 mm top band and a 6.5 mm main area starting at y + 3.5.
        var topBandHeight = height * 0.35f;
        var mainY = y + topBandHeight;
        var mainHeight = height - topBandHeight;

        var mainFontSize = fontSizePt;

        // Shrinks the bold main font in 0.5 steps until its line height fits the lower area.
        // Math.Max keeps it from going below 6.
        while (mainFontSize > 6f)
        {
            using var measureFont = new Font(FontFamily.GenericSansSerif, mainFontSize, FontStyle.Bold, GraphicsUnit.Millimeter);

            if (measureFont.GetHeight(g) <= mainHeight)
            {
                break;
            }

            mainFontSize = Math.Max(6f, mainFontSize - 0.5f);
        }

        using (var font = new Font(FontFamily.GenericSansSerif, mainFontSize, FontStyle.Bold, GraphicsUnit.Millimeter))
        {
            // Uses the caller's format, so the main price keeps the element's horizontal alignment
            // and is centred vertically in the lower area.
            g.DrawString(display, font, brush, new RectangleF(x, mainY, width, mainHeight), mainFormat);
        }

        var bandFontSize = LabelContentFormatter.PriceDiscountParts.SmallFontPt(fontSizePt);

        using var bandFormat = new StringFormat(StringFormatFlags.NoWrap)
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Center
        };

        // The old price is drawn struck through, left-aligned on one line across the top band.
        if (discount.OldPriceText is not null)
        {
            using var oldFont = new Font(FontFamily.GenericSansSerif, bandFontSize, FontStyle.Strikeout, GraphicsUnit.Millimeter);
            g.DrawString(discount.OldPriceText, oldFont, brush, new RectangleF(x, y, width, topBandHeight), bandFormat);
        }

        // A badge is drawn only when both the full and the short text exist.
        if (discount.BadgeText is not null && discount.BadgeShortText is not null)
        {
            var badgeText = discount.BadgeText;

            using var badgeFont = new Font(FontFamily.GenericSansSerif, bandFontSize, FontStyle.Bold, GraphicsUnit.Millimeter);

            var maxBadgeWidth = discount.BadgeAvailableWidth(width);
            var badgeMeasured = g.MeasureString(badgeText, badgeFont, PointF.Empty, bandFormat);

            // When the full text plus 1 mm of padding is wider than the space PriceDiscountParts
            // allows, the short text is used. The short text is not checked again; the next line
            // caps it at the element width.
            if (badgeMeasured.Width + 1f > maxBadgeWidth)
            {
                badgeText = discount.BadgeShortText;
                badgeMeasured = g.MeasureString(badgeText, badgeFont, PointF.Empty, bandFormat);
            }

            var badgeWidth = Math.Min(width, badgeMeasured.Width + 1f);
            var badgeHeight = Math.Min(topBandHeight, badgeMeasured.Height + 1f);
            // The badge sits flush with the right edge and is centred vertically in the top band,
            // as a black box with white text whatever the element colour is.
            var badgeX = x + width - badgeWidth;
            var badgeY = y + (topBandHeight - badgeHeight) / 2f;

            g.FillRectangle(Brushes.Black, badgeX, badgeY, badgeWidth, badgeHeight);

            using var badgeTextFormat = new StringFormat(StringFormatFlags.NoWrap)
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            g.DrawString(badgeText, badgeFont, Brushes.White, new RectangleF(badgeX, badgeY, badgeWidth, badgeHeight), badgeTextFormat);
        }
    }

    private static void DrawDate(Graphics g, JsonElement el, float x, float y, float width, float height, ResolvedLabelElement resolved)
    {
        // Passes EmptyFields, so the date comes only from the element and its binding value, never
        // from record fields.
        var content = LabelContentFormatter.Resolve(el, "date", resolved.BindingValue, EmptyFields);

        if (content is null)
        {
            return;
        }

        // Dates are drawn in black, left-aligned and centred vertically; the default size is 6.
        var fontSize = GetFloat(el, "fontSizePt", 6f);

        using var font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Regular, GraphicsUnit.Millimeter);
        using var brush = new SolidBrush(Color.Black);
        using var sf = new StringFormat { LineAlignment = StringAlignment.Center };

        g.DrawString(content, font, brush, new RectangleF(x, y, width, height), sf);
    }

    private static void DrawSequenceNumber(Graphics g, JsonElement el, float x, float y, float width, float height)
    {
        // Resolved with no binding value and no fields, so the number depends only on the element
        // JSON.
        var content = LabelContentFormatter.Resolve(el, "sequenceNumber", null, EmptyFields);
        var fontSize = GetFloat(el, "fontSizePt", 6f);

        using var font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Regular, GraphicsUnit.Millimeter);
        using var brush = new SolidBrush(Color.Black);
        using var sf = new StringFormat { LineAlignment = StringAlignment.Center };

        g.DrawString(content, font, brush, new RectangleF(x, y, width, height), sf);
    }

    private static void DrawBadge(Graphics g, JsonElement el, float x, float y, float width, float height, ResolvedLabelElement resolved)
    {
        // A null result becomes an empty string, so the badge shape is still painted with no text.
        var content = LabelContentFormatter.Resolve(el, "badge", resolved.BindingValue, EmptyFields) ?? string.Empty;
        var backgroundColor = ResolveColor(GetStyleString(el, "backgroundColor"), Color.FromArgb(192, 57, 43));
        var shapeType = GetString(el, "shapeType") ?? "roundedRect";

        using var backgroundBrush = new SolidBrush(backgroundColor);

        if (shapeType == "circle")
        {
            g.FillEllipse(backgroundBrush, x, y, width, height);
        }
        else if (shapeType == "roundedRect")
        {
            // The corner radius is a quarter of the height, capped at 2 mm: height 6 gives 1.5 and
            // height 12 gives 2. Shape types other than circle and roundedRect fill a plain
            // rectangle.
            FillRoundedRect(g, backgroundBrush, x, y, width, height, Math.Min(2f, height / 4f));
        }
        else
        {
            g.FillRectangle(backgroundBrush, x, y, width, height);
        }

        var fontSize = GetFloat(el, "fontSizePt", 6f);
        using var font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Bold, GraphicsUnit.Millimeter);
        // Badge text defaults to white, centred both ways.
        using var textBrush = new SolidBrush(ResolveColor(GetStyleString(el, "color"), Color.White));
        using var sf = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };

        g.DrawString(content, font, textBrush, new RectangleF(x, y, width, height), sf);
    }

    private static void DrawShape(Graphics g, JsonElement el, float x, float y, float width, float height)
    {
        var shapeType = GetString(el, "shapeType") ?? "rect";
        var borderColor = ResolveColor(GetStyleString(el, "borderColor"), Color.Black);
        // style.borderWidthPt is converted from points (1 pt → about 0.353 mm); when it is absent
        // the pen is 0.3 mm.
        var borderWidthMm = GetStyleFloat(el, "borderWidthPt") is { } borderWidthPt ? PtToMm(borderWidthPt) : 0.3f;

        using var pen = new Pen(borderColor, borderWidthMm);

        if (shapeType == "dashedLine")
        {
            pen.DashStyle = DashStyle.Dash;
        }

        switch (shapeType)
        {
            case "line":
            case "dashedLine":
                // Both line types are drawn horizontally through the box's vertical middle,
                // whatever its height.
                g.DrawLine(pen, x, y + height / 2f, x + width, y + height / 2f);
                break;
            case "circle":
                g.DrawEllipse(pen, x, y, width, height);
                {
                    var fill = GetStyleString(el, "backgroundColor");
                    if (fill is not null)
                    {
                        g.FillEllipse(new SolidBrush(ResolveColor(fill, Color.Transparent)), x, y, width, height);
                    }
                }
                break;
            case "roundedRect":
                FillOrDrawRoundedRect(g, pen, el, x, y, width, height);
                break;
            // Plain rectangles get their fill first and the outline drawn over it.
            default:
                {
                    var rectFill = GetStyleString(el, "backgroundColor");
                    if (rectFill is not null)
                    {
                        g.FillRectangle(new SolidBrush(ResolveColor(rectFill, Color.Transparent)), x, y, width, height);
                    }
                    g.DrawRectangle(pen, x, y, width, height);
                    break;
                }
        }
    }

    private static void FillOrDrawRoundedRect(Graphics g, Pen pen, JsonElement el, float x, float y, float width, float height)
    {
        // style.cornerRadiusPt is converted from points; without it the radius is 1.5 mm. The fill
        // is painted before the outline.
        var radius = GetStyleFloat(el, "cornerRadiusPt") is { } cornerRadiusPt ? PtToMm(cornerRadiusPt) : 1.5f;
        var fill = GetStyleString(el, "backgroundColor");

        if (fill is not null)
        {
            FillRoundedRect(g, new SolidBrush(ResolveColor(fill, Color.Transparent)), x, y, width, height, radius);
        }

        using var path = RoundedRectPath(x, y, width, height, radius);
        g.DrawPath(pen, path);
    }

    private static void FillRoundedRect(Graphics g, Brush brush, float x, float y, float width, float height, float radius)
    {
        using var path = RoundedRectPath(x, y, width, height, radius);
        g.FillPath(brush, path);
    }

    /// <summary>
    /// Adds four quarter-circle arcs of diameter 2 × radius, clockwise from the top-left corner.
    /// CloseFigure joins them with the straight edges.
    /// </summary>
    private static GraphicsPath RoundedRectPath(float x, float y, float width, float height, float radius)
    {
        var diameter = radius * 2f;
        var path = new GraphicsPath();
        path.AddArc(x, y, diameter, diameter, 180, 90);
        path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
        path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
        path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static void DrawBarcode(Graphics g, JsonElement el, float x, float y, float width, float height, ResolvedLabelElement resolved)
    {
        // Each true module is one dark bar unit; an absent or empty list draws nothing.
        var modules = resolved.BarcodeModules;
        if (modules is null || modules.Count == 0)
        {
            return;
        }

        var showHumanReadable = GetBool(el, "showHumanReadable", true);
        var humanReadablePosition = GetString(el, "humanReadablePosition") ?? "bottom";
        // A zero or negative height falls back to 10 mm.
        var barsHeight = height > 0 ? height : 10f;
        // The text strip is 20% of the bar height, capped at 2.2 mm: 15 mm gives 2.2 and 8 mm
        // gives 1.6. The bars shrink by that amount.
        var textHeight = showHumanReadable && humanReadablePosition != "hidden"
            ? Math.Min(2.2f, barsHeight * 0.2f)
            : 0f;
        var barsY = humanReadablePosition == "top" ? y + textHeight : y;

        // Every module gets an equal slice of the width; for example 95 modules in 38 mm gives 0.4
        // mm each.
        var unit = width / modules.Count;

        using var barBrush = new SolidBrush(Color.Black);

        for (var i = 0; i < modules.Count; i++)
        {
            if (!modules[i])
            {
                continue;
            }

            g.FillRectangle(barBrush, x + i * unit, barsY, unit, barsHeight - textHeight);
        }

        // The strip is reserved even when there is no binding value to print in it.
        if (showHumanReadable && humanReadablePosition != "hidden" && resolved.BindingValue is { Length: > 0 })
        {
            // The font is 1.4 times the strip height, capped at 2.4 mm, so a 2.2 mm strip gets 2.4
            // mm type.
            using var textFont = new Font(FontFamily.GenericMonospace, Math.Min(2.4f, textHeight * 1.4f), FontStyle.Regular, GraphicsUnit.Millimeter);
            using var sf = new StringFormat { Alignment = StringAlignment.Center };

            var textY = humanReadablePosition == "top" ? y : y + barsHeight - textHeight;
            g.DrawString(resolved.BindingValue, textFont, barBrush, new RectangleF(x, textY, width, textHeight), sf);
        }
    }

    private static void DrawQr(Graphics g, JsonElement el, float x, float y, float width, float height, ResolvedLabelElement resolved)
    {
        var matrix = resolved.QrMatrix;
        if (matrix is null || matrix.Length == 0)
        {
            return;
        }

        // The row count sets the grid size; the cell size uses the smaller side so the code stays
        // square, for example 25 modules in a 20 × 30 box gives 0.8 mm cells.
        var size = matrix.GetLength(0);
        var cell = Math.Min(width / size, height / size);

        using var brush = new SolidBrush(Color.Black);

        // Without pixelSnap, each dark cell is filled on its own with antialiasing still on.
        if (!GetBool(el, "pixelSnap"))
        {
            for (var r = 0; r < size; r++)
            {
                for (var c = 0; c < size; c++)
                {
                    if (matrix[r, c])
                    {
                        g.FillRectangle(brush, x + c * cell, y + r * cell, cell, cell);
                    }
                }
            }

            return;
        }

        // Turning antialiasing off and using half-pixel offset keeps cell edges on whole pixels;
        // the saved state brings the earlier modes back afterwards.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.None;
        g.PixelOffsetMode = PixelOffsetMode.Half;

        for (var r = 0; r < size; r++)
        {
            var startCol = 0;
            while (startCol < size)
            {
                if (!matrix[r, startCol])
                {
                    startCol++;
                    continue;
                }

                // Merges each horizontal run of dark cells into one rectangle, so neighbouring
                // cells have no seams; a row of 0 1 1 1 0 becomes one rectangle three cells wide
                // starting at column 1.
                var endCol = startCol;
                while (endCol < size && matrix[r, endCol])
                {
                    endCol++;
                }

                g.FillRectangle(brush, x + startCol * cell, y + r * cell, (endCol - startCol) * cell, cell);
                startCol = endCol;
            }
        }

        g.Restore(state);
    }

    private void DrawImage(Graphics g, JsonElement el, float x, float y, float width, float height, IReadOnlyDictionary<string, object?> fields)
    {
        // Without a source the element is treated as a product image; an unrecognised source
        // yields no directory and draws nothing.
        var source = GetString(el, "source") ?? "productImage";

        var (sourceDirectory, fieldName) = source switch
        {
            "productImage" => (_productImagesDirectory, fields.TryGetValue("product.imagePath", out var v) ? v as string : null),
            "companyLogo" => (_tenantLogoDirectory, fields.TryGetValue("company.logoPath", out var v) ? v as string : null),
            "custom" => (_labelAssetsDirectory, GetString(el, "customAssetId")),
            _ => ((string?)null, (string?)null)
        };

        if (sourceDirectory is null || string.IsNullOrEmpty(fieldName))
        {
            return;
        }

        // Path.GetFileName keeps only the file-name part, so a value such as sub/x.png is looked
        // up as x.png directly inside the configured directory.
        var fullPath = Path.Combine(sourceDirectory, Path.GetFileName(fieldName));
        if (!File.Exists(fullPath))
        {
            return;
        }

        // Disposing the image releases the file that Image.FromFile keeps open while the image is
        // in use.
        using var image = Image.FromFile(fullPath);

        var fit = GetString(el, "fit") ?? "contain";
        var grayscale = GetBool(el, "grayscale", true);

        using var attributes = new ImageAttributes();
        if (grayscale)
        {
            // Each output colour channel becomes 0.3 R + 0.59 G + 0.11 B, giving a gray image;
            // alpha passes through unchanged.
            var matrix = new ColorMatrix(new[]
            {
                new[] { 0.3f, 0.3f, 0.3f, 0, 0 },
                new[] { 0.59f, 0.59f, 0.59f, 0, 0 },
                new[] { 0.11f, 0.11f, 0.11f, 0, 0 },
                new[] { 0f, 0f, 0f, 1, 0 },
                new[] { 0f, 0f, 0f, 0, 1 }
            });

            attributes.SetColorMatrix(matrix);
        }

        var destRect = ComputeFitRect(x, y, width, height, image.Width, image.Height, fit);
        // Rectangle.Round rounds the target box to whole millimetres, since millimetres are the
        // world unit here; for example 12.4 becomes 12.
        g.DrawImage(image, Rectangle.Round(destRect), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
    }

    private static RectangleF ComputeFitRect(float x, float y, float width, float height, int imageWidth, int imageHeight, string fit)
    {
        // "stretch", or an image with a zero dimension, fills the whole box.
        if (fit == "stretch" || imageWidth == 0 || imageHeight == 0)
        {
            return new RectangleF(x, y, width, height);
        }

        var imageRatio = (float)imageWidth / imageHeight;
        var boxRatio = width / height;

        float drawWidth, drawHeight;
        // This reads as (fit is "contain") == (image is wider than box). For contain, a wider
        // image fits the width; for any other fit, a taller image fits the width and overflows
        // vertically. Example: 200 × 100 into 40 × 40 gives 40 × 20 at y + 10 for contain, and 80
        // × 40 at x − 20 otherwise.
        if (fit == "contain" == imageRatio > boxRatio)
        {
            drawWidth = width;
            drawHeight = width / imageRatio;
        }
        else
        {
            drawHeight = height;
            drawWidth = height * imageRatio;
        }

        return new RectangleF(x + (width - drawWidth) / 2f, y + (height - drawHeight) / 2f, drawWidth, drawHeight);
    }

    private static void DrawBackgroundAndBorder(Graphics g, JsonElement el, float x, float y, float width, float height)
    {
        // The fill is painted only when style.backgroundColor is present.
        var background = GetStyleString(el, "backgroundColor");
        if (background is not null)
        {
            g.FillRectangle(new SolidBrush(ResolveColor(background, Color.Transparent)), x, y, width, height);
        }

        var borderColor = GetStyleString(el, "borderColor");
        var borderWidthPt = GetStyleFloat(el, "borderWidthPt");

        // A border needs both a colour and a width above zero.
        if (borderColor is not null && borderWidthPt is > 0)
        {
            using var pen = new Pen(ResolveColor(borderColor, Color.Black), PtToMm(borderWidthPt.GetValueOrDefault()));
            g.DrawRectangle(pen, x, y, width, height);
        }
    }

    /// <summary>
    /// One point is 1/72 inch, which is about 0.3528 mm.
    /// </summary>
    private static float PtToMm(float pt) => pt * 0.352777778f;

    private static FontFamily ResolveFontFamily(string? name)
    {
        if (name is null)
        {
            return FontFamily.GenericSansSerif;
        }

        try
        {
            // The FontFamily constructor throws ArgumentException for a family that is not
            // installed, and the catch turns that into sans-serif.
            return new FontFamily(name);
        }
        catch (ArgumentException)
        {
            return FontFamily.GenericSansSerif;
        }
    }

    private static Color ResolveColor(string? cssColor, Color fallback)
    {
        if (cssColor is null)
        {
            return fallback;
        }

        try
        {
            // TrimStart removes every leading '#'. Six remaining hex digits are parsed directly,
            // for example "#1A2B3C" → (26, 43, 60); any other form goes to
            // ColorTranslator.FromHtml, and a parse failure returns the fallback.
            var trimmed = cssColor.TrimStart('#');

            if (trimmed.Length == 6)
            {
                var red = Convert.ToInt32(trimmed[..2], 16);
                var green = Convert.ToInt32(trimmed[2..4], 16);
                var blue = Convert.ToInt32(trimmed[4..6], 16);
                return Color.FromArgb(red, green, blue);
            }

            return ColorTranslator.FromHtml(cssColor);
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private static string? GetString(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only JSON numbers count; a number written as a string, or a missing property, gives the
    /// fallback.
    /// </summary>
    private static float GetFloat(JsonElement el, string name, float fallback = 0f)
        => el.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetSingle() : fallback;

    /// <summary>
    /// Only the JSON literals true and false are accepted; the string "true" gives the fallback.
    /// </summary>
    private static bool GetBool(JsonElement el, string name, bool fallback = false)
        => el.TryGetProperty(name, out var v) && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False ? v.GetBoolean() : fallback;

    /// <summary>
    /// Style values are read from the element's nested "style" object; a missing or non-object
    /// style gives null.
    /// </summary>
    private static string? GetStyleString(JsonElement el, string name)
        => el.TryGetProperty("style", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.Object ? GetString(st, name) : null;

    /// <summary>
    /// Returns null rather than 0 when the value is absent, so callers can apply their own defaults
    /// and tell a missing value apart from an explicit zero.
    /// </summary>
    private static float? GetStyleFloat(JsonElement el, string name)
        => el.TryGetProperty("style", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.Object && st.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
            ? v.GetSingle()
            : null;

    /// <summary>
    /// One shared empty field map, passed to the date, sequence and badge resolvers so they see no
    /// record fields.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> EmptyFields = new Dictionary<string, object?>();
}
