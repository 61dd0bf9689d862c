/*
 * Renders a detailed report as a Word (.docx) document in memory with the Open XML SDK and returns
 * the bytes, a generated file name and the WordprocessingML content type. RenderAsync resolves the
 * report's time zone once and passes it to section builders. These append to one Body in a fixed
 * order: a header with reconciliation figures, then the end-of-day, cash, expense, cashier and
 * sales sections. Every section writes headings and paragraphs, and writes lists through the
 * generic Table helper, which turns each item into one row of string cells. Amounts arrive in
 * minor units and are formatted with Turkish culture, and the returned Task is already completed.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Drabeno.Reporting.Export;

/// <summary>
/// Uygulamada üretilen detaylı raporların Word karşılığı (.docx).
/// DevExpress ödeme zincirine girmez; render entegrasyon çağrılarını (payment
/// tamponu, slip yazdırma, mali fiş, POS satışı) ASLA tetiklemez.
/// </summary>
public sealed class OpenXmlReportWordRenderer : IReportWordRenderer
{
    /// <summary>
    /// Turkish number formatting uses a dot for grouping and a comma for decimals, so 1234567 minor
    /// units print as "12.345,67".
    /// </summary>
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Twips are 1/20 of a point, so 11906 × 16838 twips is 210 × 297 mm.
    /// </summary>
    private const int PageWidthTwips = 11906; // A4 dikey
    private const int PageHeightTwips = 16838;
    private const int MarginTwips = 850; // ~1,5 cm
    /// <summary>
    /// The content width is 11906 − 2 × 850 = 10206 twips, so a 9500-twip table fits inside the
    /// margins with about 706 twips to spare.
    /// </summary>
    private const int TableWidthTwips = 9500;

    public Task<ReportExportFile> RenderAsync(
        DetailedReportExportModel report,
        CancellationToken ct)
    {
        // An already-cancelled token stops the call before any document is allocated.
        ct.ThrowIfCancellationRequested();

        using var stream = new MemoryStream();

        // Disposing the WordprocessingDocument at the end of this block writes the package into
        // the stream, so stream.ToArray must run after the block closes or the bytes would be an
        // incomplete package.
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var mainPart = document.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = new Body();
            mainPart.Document.Append(body);
            // One resolved zone is shared by every section so that all timestamps in the document
            // use the same offset rules.
            var zone = ReportTime.Resolve(report.Context.Timezone);

            BuildHeader(body, report, zone);
            // Cancellation is only checked between sections, so a section that has started,
            // including all of its table rows, always finishes before the token is seen again.
            ct.ThrowIfCancellationRequested();

            BuildEndOfDay(body, report.EndOfDay);
            ct.ThrowIfCancellationRequested();
            BuildCash(body, report.Cash, zone);
            ct.ThrowIfCancellationRequested();
            BuildExpense(body, report.Expense, zone);
            ct.ThrowIfCancellationRequested();
            BuildCashier(body, report.Cashier);
            ct.ThrowIfCancellationRequested();
            BuildSales(body, report.Sales);

            // The final SectionProperties must be the last child of the body, because in
            // WordprocessingML it sets the page size and margins for the whole document.
            body.Append(new SectionProperties(
                new PageSize
                {
                    Width = PageWidthTwips,
                    Height = PageHeightTwips,
                    Orient = PageOrientationValues.Portrait,
                },
                new PageMargin
                {
                    Top = MarginTwips,
                    Bottom = MarginTwips,
                    Left = MarginTwips,
                    Right = MarginTwips,
                }));

            mainPart.Document.Save();
        }

        // The zone is resolved again here for the file name, independently of the document
        // content.
        var file = ReportExportFileNaming.BuildDetailedReportFileName(
            report.Context.FromUtc,
            report.Context.ToUtc,
            ReportTime.Resolve(report.Context.Timezone),
            report.Context.TerminalName,
            "docx");

        // ToArray copies the buffer before the using-declared stream is disposed when the method
        // returns.
        return Task.FromResult(new ReportExportFile(
            stream.ToArray(),
            file,
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document"));
    }

    // ------------------------------------------------------------------
    // Bölümler
    // ------------------------------------------------------------------

    private static void BuildHeader(Body body, DetailedReportExportModel report, TimeZoneInfo zone)
    {
        // Writes the title, the context lines, any warnings and the reconciliation block. Names
        // the user entered go through Sanitize, but DataSource and zone.Id are written as they
        // are.
        var ctx = report.Context;
        body.Append(Heading("Detaylı Rapor", 1));
        body.Append(Paragraph($"İşletme: {Sanitize(ctx.BusinessName)}"));
        body.Append(Paragraph($"Şube: {Sanitize(ctx.BranchName) ?? "-"}"));
        body.Append(Paragraph($"Terminal: {Sanitize(ctx.TerminalName) ?? "-"}"));
        body.Append(Paragraph($"Kasiyer filtresi: {Sanitize(ctx.CashierName) ?? "(tümü)"}"));
        // Shows the formatted range followed by both endpoints in local time, and the label marks
        // the end instant as excluded.
        body.Append(Paragraph($"Dönem: {ReportTime.FormatRange(ctx.FromUtc, ctx.ToUtc, zone)} " +
                              $"({FormatDateTime(ctx.FromUtc, zone)} – {FormatDateTime(ctx.ToUtc, zone)}, bitiş hariç)"));
        body.Append(Paragraph($"Oluşturulma: {FormatDateTime(ctx.GeneratedAtUtc, zone)} · Saat dilimi: {zone.Id}"));
        body.Append(Paragraph($"Veri kaynağı: {ctx.DataSource} · Tam mı: {(ctx.IsComplete ? "Evet" : "Hayır")}"));

        // The warnings heading only appears when at least one warning exists, so an empty list
        // leaves no empty section.
        if (ctx.Warnings.Count > 0)
        {
            body.Append(Heading("Uyarılar", 2));
            foreach (var warning in ctx.Warnings)
            {
                body.Append(Paragraph($"• {Sanitize(warning.Message)}"));
            }
        }

        body.Append(Heading("Mutabakat", 2));
        var rec = report.Reconciliation;
        // Each reconciliation difference is in minor units and may be negative, and FormatMoney
        // keeps the sign, e.g. −250 prints as "-2,50".
        body.Append(Paragraph($"Satış/ödeme farkı: {FormatMoney(rec.SalesPaymentDifferenceMinor)}"));
        body.Append(Paragraph($"Kasa hareket farkı: {FormatMoney(rec.CashMovementDifferenceMinor)}"));
        body.Append(Paragraph($"İade/ödeme farkı: {FormatMoney(rec.RefundPaymentDifferenceMinor)}"));
        body.Append(Paragraph($"Vardiya farkı: {FormatMoney(rec.ShiftDifferenceMinor)}"));
        body.Append(Paragraph($"Uyuşmazlık var mı: {(rec.HasMismatch ? "Evet" : "Hayır")}"));
    }

    /// <summary>
    /// Writes the end-of-day totals as paragraphs, then four breakdown tables; any empty list
    /// becomes a single "no records" row.
    /// </summary>
    private static void BuildEndOfDay(Body body, EndOfDayExportModel m)
    {
        body.Append(Heading("1. Operasyonel Gün Sonu Raporu", 1));
        body.Append(Paragraph($"Brüt satış: {FormatMoney(m.GrossSalesMinor)}"));
        body.Append(Paragraph($"İade toplamı: {FormatMoney(m.ReturnTotalMinor)}"));
        body.Append(Paragraph($"İndirim toplamı: {FormatMoney(m.DiscountTotalMinor)}"));
        body.Append(Paragraph($"Ödenmez toplamı: {FormatMoney(m.IkramPaymentTotalMinor)} " +
                              $"({m.IkramPaymentCount} işlem, satışa dahil, tahsil edilmedi)"));
        body.Append(Paragraph($"Satır ikramı toplamı: {FormatMoney(m.IkramLineTotalMinor)} " +
                              $"({m.IkramLineCount} satır, indirime dahil)"));
        body.Append(Paragraph($"Net satış: {FormatMoney(m.NetSalesMinor)}"));
        body.Append(Paragraph($"Fiş sayısı: {m.ReceiptCount} · İade edilen: {m.ReturnedReceiptCount}"));
        body.Append(Paragraph($"Ortalama sepet: {FormatMoney(m.AverageBasketMinor)}"));
        // Counted cash and its difference are nullable and print "Bilinmiyor" when absent, while
        // the expected total is always a number.
        body.Append(Paragraph($"Beklenen kasa: {FormatMoney(m.ExpectedCashTotalMinor)} · " +
                              $"Sayılan: {FormatMoneyNullable(m.CountedCashTotalMinor)} · " +
                              $"Fark: {FormatMoneyNullable(m.DifferenceTotalMinor)}"));
        // The code relies on HasCourierCash being true only when both the collected and settled
        // amounts have values; otherwise the `!.Value` reads throw InvalidOperationException. A
        // missing package count prints as 0.
        if (m.HasCourierCash)
        {
            body.Append(Paragraph(
                $"Kurye nakdi (bilgi, beklenen kasaya ayrıca eklenmez): tahsil edilen " +
                $"{FormatMoney(m.CourierCashCollectedMinor!.Value)} " +
                $"({m.CourierCashCollectedCount.GetValueOrDefault()} paket) · " +
                $"kasaya teslim {FormatMoney(m.CourierCashSettledMinor!.Value)}"));
        }

        body.Append(Heading("KDV Kırılımı", 2));
        // VAT rates are stored in basis points, so 2000 prints as "20,00%".
        body.Append(Table(
            ["Oran", "Matrah", "KDV", "Brüt"],
            m.VatBreakdown,
            item => new[]
            {
                FormatPercent(item.VatRateBasisPoints),
                FormatMoney(item.TaxableAmountMinor),
                FormatMoney(item.VatAmountMinor),
                FormatMoney(item.GrossAmountMinor),
            }));

        body.Append(Heading("Ödeme Türü Kırılımı", 2));
        // The breakdown is flattened by PaymentMethodSubRows.Flatten into a single list before
        // each entry is projected into a row.
        body.Append(Table(
            ["Ödeme türü", "Tutar", "İşlem sayısı"],
            PaymentMethodSubRows.Flatten(m.PaymentBreakdown),
            item => new[]
            {
                Sanitize(item.Name) ?? "",
                FormatMoney(item.AmountMinor),
                item.TransactionCount.ToString(CultureInfo.InvariantCulture),
            }));

        body.Append(Heading("Kanal / Ödeme Kırılımı", 2));
        // The unfiscalized cell is left blank when its value is null, unlike other nullable
        // amounts that print "Bilinmiyor".
        body.Append(Table(
            ["Kanal", "Ödeme türü", "Tutar", "İşlem sayısı", "Mali fişsiz"],
            PaymentMethodSubRows.Flatten(m.ChannelPaymentBreakdown),
            item => new[]
            {
                Sanitize(item.ChannelName) ?? "",
                Sanitize(item.Name) ?? "",
                FormatMoney(item.AmountMinor),
                item.TransactionCount.ToString(CultureInfo.InvariantCulture),
                item.UnfiscalizedMinor is { } u ? FormatMoney(u) : "",
            }));

        body.Append(Heading("İkram Gerekçe Kırılımı", 2));
        // Only a Kind exactly equal to "PAYMENT" gets the payment label; any other value,
        // including null or different casing, is shown as a line ikram.
        body.Append(Table(
            ["Gerekçe", "Tür", "Tutar", "Adet"],
            m.IkramByReason,
            item => new[]
            {
                Sanitize(item.Reason) ?? "",
                item.Kind == "PAYMENT" ? "Ödenmez" : "Satır ikramı",
                FormatMoney(item.AmountMinor),
                item.Count.ToString(CultureInfo.InvariantCulture),
            }));
    }

    /// <summary>
    /// Writes the cash totals, then the shift and movement tables, with times converted through the
    /// shared zone.
    /// </summary>
    private static void BuildCash(Body body, CashExportModel c, TimeZoneInfo zone)
    {
        body.Append(Heading("2. Kasa Raporu", 1));
        body.Append(Paragraph($"Vardiya sayısı: {c.ShiftCount} · Açık: {c.OpenShiftCount}"));
        body.Append(Paragraph($"Açılış toplamı: {FormatMoney(c.OpeningTotalMinor)}"));
        body.Append(Paragraph($"Nakit satış: {FormatMoney(c.CashSalesTotalMinor)} · Nakit iade: {FormatMoney(c.CashRefundTotalMinor)}"));
        body.Append(Paragraph($"Gider çıkışı: {FormatMoney(c.ExpenseOutTotalMinor)} · Cari tahsilat (nakit): {FormatMoney(c.CurrentAccountCollectionTotalMinor)} · " +
                               $"Cari tahsilat (kredi kartı): {FormatMoney(c.CurrentAccountCardCollectionTotalMinor)}"));
        body.Append(Paragraph($"Kasaya giren: {FormatMoney(c.CashInTotalMinor)} · Kasadan çıkan: {FormatMoney(c.CashOutTotalMinor)}"));
        var branchCash = c.BranchCash;
        // The branch cash line is written only when the data is present and Separated;
        // IncludedInExpected then picks which of two texts explains how it affects the expected
        // total.
        if (branchCash is not null && branchCash.Separated)
        {
            body.Append(Paragraph(
                $"Şube kasası — giriş: {FormatMoney(branchCash.CashInMinor)} · çıkış: {FormatMoney(branchCash.CashOutMinor)} · " +
                (branchCash.IncludedInExpected
                    ? "beklenen toplama dahil (tüm kasalar)"
                    : "beklenen toplama dahil değil (tek kasa görünümü)")));
        }
        body.Append(Paragraph($"Beklenen: {FormatMoney(c.ExpectedTotalMinor)} · Sayılan: {FormatMoneyNullable(c.CountedTotalMinor)} · Fark: {FormatMoneyNullable(c.DifferenceTotalMinor)}"));

        body.Append(Heading("Vardiyalar", 2));
        // A shift with no close time shows "-" in the closing column, and its counted and
        // difference cells fall back to "Bilinmiyor".
        body.Append(Table(
            ["Kasiyer", "Açılış", "Kapanış", "Beklenen", "Sayılan", "Fark"],
            c.Shifts,
            s => new[]
            {
                Sanitize(s.CashierName) ?? "-",
                FormatDateTime(s.OpenedAtUtc, zone),
                s.ClosedAtUtc is { } closed ? FormatDateTime(closed, zone) : "-",
                FormatMoney(s.ExpectedAmountMinor),
                FormatMoneyNullable(s.CountedAmountMinor),
                FormatMoneyNullable(s.DifferenceMinor),
            }));

        body.Append(Heading("Kasa Hareketleri", 2));
        // The direction value is written into its cell without passing through Sanitize.
        body.Append(Table(
            ["Tarih", "Tür", "Açıklama", "Yön", "Tutar"],
            c.Movements,
            m => new[]
            {
                FormatDateTime(m.OccurredAtUtc, zone),
                Sanitize(m.MovementTypeName) ?? "",
                Sanitize(m.Description) ?? "-",
                m.Direction,
                FormatMoney(m.AmountMinor),
            }));
    }

    /// <summary>
    /// Writes the expense total and count, then a per-category summary table and a dated table of
    /// individual items.
    /// </summary>
    private static void BuildExpense(Body body, ExpenseExportModel ex, TimeZoneInfo zone)
    {
        body.Append(Heading("3. Gider Raporu", 1));
        body.Append(Paragraph($"Toplam gider: {FormatMoney(ex.TotalExpenseMinor)} · Gider sayısı: {ex.ExpenseCount}"));

        body.Append(Heading("Kategoriler", 2));
        body.Append(Table(
            ["Kategori", "Tutar", "Kalem sayısı"],
            ex.Categories,
            c => new[]
            {
                Sanitize(c.CategoryName) ?? "",
                FormatMoney(c.AmountMinor),
                c.ItemCount.ToString(CultureInfo.InvariantCulture),
            }));

        body.Append(Heading("Gider Kalemleri", 2));
        body.Append(Table(
            ["Tarih", "Kategori", "Açıklama", "Tutar"],
            ex.Items,
            it => new[]
            {
                FormatDateTime(it.OccurredAtUtc, zone),
                Sanitize(it.CategoryName) ?? "",
                Sanitize(it.Description) ?? "-",
                FormatMoney(it.AmountMinor),
            }));
    }

    /// <summary>
    /// Writes the cashier count and one row per cashier with receipt count, gross, net and average
    /// basket.
    /// </summary>
    private static void BuildCashier(Body body, CashierExportModel ca)
    {
        body.Append(Heading("4. Kasiyer Raporu", 1));
        body.Append(Paragraph($"Kasiyer sayısı: {ca.CashierCount}"));
        body.Append(Table(
            ["Kasiyer", "Fiş", "Brüt", "Net", "Ort. sepet"],
            ca.Cashiers,
            c => new[]
            {
                Sanitize(c.CashierName) ?? "",
                c.ReceiptCount.ToString(CultureInfo.InvariantCulture),
                FormatMoney(c.GrossSalesMinor),
                FormatMoney(c.NetSalesMinor),
                FormatMoney(c.AverageBasketMinor),
            }));
    }

    /// <summary>
    /// Writes product rows, category rows and an hourly distribution; the summary counts are the
    /// list lengths, not values from the model.
    /// </summary>
    private static void BuildSales(Body body, SalesExportModel s)
    {
        body.Append(Heading("5. Satış Raporu", 1));
        body.Append(Paragraph($"Ürün çeşidi: {s.ProductSales.Count} · Kategori: {s.CategorySales.Count}"));
        // Each product quantity is divided by its own scale, so mixed units can appear in one
        // column.
        body.Append(Table(
            ["Ürün", "Kategori", "Miktar", "Brüt", "İndirim", "İkram", "İade", "Net"],
            s.ProductSales,
            p => new[]
            {
                Sanitize(p.ProductName) ?? "",
                Sanitize(p.CategoryName) ?? "",
                FormatQty(p.QuantityMinor, p.QuantityScale),
                FormatMoney(p.GrossAmountMinor),
                FormatMoney(p.DiscountAmountMinor),
                FormatMoney(p.IkramAmountMinor),
                FormatMoney(p.ReturnAmountMinor),
                FormatMoney(p.NetAmountMinor),
            }));

        body.Append(Heading("Kategori Bazında Satışlar", 2));
        // A category quantity appears only when both QuantityMinor and QuantityScale have values,
        // with the unit code appended after a space if present; otherwise an em dash is shown.
        body.Append(Table(
            ["Kategori", "Miktar", "Brüt", "İndirim", "İkram", "İade", "Net", "KDV"],
            s.CategorySales,
            c => new[]
            {
                Sanitize(c.CategoryName) ?? "",
                c is { QuantityMinor: { } qm, QuantityScale: { } qs }
                    ? FormatQty(qm, qs) + (c.UnitCode is null ? "" : " " + c.UnitCode)
                    : "—",
                FormatMoney(c.GrossAmountMinor),
                FormatMoney(c.DiscountAmountMinor),
                FormatMoney(c.IkramAmountMinor),
                FormatMoney(c.ReturnAmountMinor),
                FormatMoney(c.NetAmountMinor),
                FormatMoney(c.VatAmountMinor),
            }));

        body.Append(Heading("Saatlik Dağılım", 2));
        // Hours are padded to two digits, so LocalHour 7 prints as "07:00".
        body.Append(Table(
            ["Saat", "Fiş sayısı", "Net satış"],
            s.HourlySales,
            h => new[]
            {
                $"{h.LocalHour:00}:00",
                h.ReceiptCount.ToString(CultureInfo.InvariantCulture),
                FormatMoney(h.NetSalesMinor),
            }));
    }

    // ------------------------------------------------------------------
    // Tablo yardımcıları
    // ------------------------------------------------------------------

    private static Paragraph Heading(string text, int level)
    {
        // Level 1 uses size 28 half-points (14 pt) and any other level uses 24 (12 pt); spacing is
        // 240 twips before and 120 after, which is 12 pt and 6 pt.
        return new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines { Before = "240", After = "120" }),
            new Run(
                new RunProperties(
                    new Bold(),
                    new FontSize { Val = level == 1 ? "28" : "24" }),
                new Text(text)));
    }

    private static Paragraph Paragraph(string text)
    {
        return new Paragraph(new Run(new Text(text)));
    }

    /// <summary>
    /// Builds a bordered table of fixed width with one grid column per header, a bold header row,
    /// and either one row per item or a single placeholder row.
    /// </summary>
    private static Table Table<T>(
        string[] headers,
        IReadOnlyList<T> items,
        Func<T, string[]> project)
    {
        var table = new Table();
        table.Append(new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }),
            new TableWidth { Width = TableWidthTwips.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa }));

        // Columns get equal integer widths, e.g. 8 headers give 9500 / 8 = 1187 twips each and the
        // 4-twip remainder is dropped; Math.Max stops a division by zero when there are no
        // headers.
        var colWidth = TableWidthTwips / Math.Max(1, headers.Length);
        var grid = new TableGrid();
        for (var i = 0; i < headers.Length; i++)
        {
            grid.Append(new GridColumn { Width = colWidth.ToString(CultureInfo.InvariantCulture) });
        }

        table.Append(grid);
        table.Append(TableRow(headers, colWidth, header: true));

        // An empty list produces one row with a single cell as wide as the whole table instead of
        // one cell per column.
        if (items.Count == 0)
        {
            table.Append(TableRow(["Kayıt bulunmuyor."], TableWidthTwips, header: false));
        }
        else
        {
            foreach (var item in items)
            {
                // A row gets exactly the cells the projection returns; nothing pads or trims them
                // to the header count, so each projection must match its headers.
                table.Append(TableRow(project(item), colWidth, header: false));
            }
        }

        return table;
    }

    /// <summary>
    /// Builds one row in which every cell gets the same width and its text in a single run, in bold
    /// when header is true.
    /// </summary>
    private static TableRow TableRow(string[] cells, int colWidth, bool header)
    {
        var row = new TableRow();
        foreach (var value in cells)
        {
            // A new RunProperties is created for each cell because an Open XML element can have
            // only one parent, so appending a shared instance to a second run would throw.
            var runProps = header
                ? new RunProperties(new Bold())
                : new RunProperties();

            row.Append(new TableCell(
                new TableCellProperties(
                    new TableCellWidth { Width = colWidth.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa }),
                new Paragraph(new Run(runProps, new Text(value)))));
        }

        return row;
    }

    private static string Sanitize(string? value) => ExcelFormulaGuard.SanitizeText(value);

    private static string FormatMoney(long minor)
    {
        // Converting to decimal before dividing avoids binary rounding, so 1999 prints exactly as
        // "19,99".
        return ((decimal)minor / 100m).ToString("N2", TrCulture);
    }

    private static string FormatMoneyNullable(long? minor)
    {
        return minor is { } value ? FormatMoney(value) : "Bilinmiyor";
    }

    private static string FormatPercent(long basisPoints)
    {
        // Basis points divided by 100 give the percent with two decimals, e.g. 1800 prints as
        // "18,00%".
        return ((decimal)basisPoints / 100m).ToString("0.00", TrCulture) + "%";
    }

    private static string FormatQty(long minor, long scale)
    {
        // A scale of zero or less is treated as 1. The "0.###" format drops trailing zeros and
        // rounds to at most three decimals, so 1500 with scale 1000 prints "1,5" and 3 with scale
        // 0 prints "3".
        var divisor = scale <= 0 ? 1m : scale;
        return ((decimal)minor / divisor).ToString("0.###", TrCulture);
    }

    private static string FormatDateTime(DateTimeOffset value, TimeZoneInfo zone)
    {
        // Date formatting is delegated to ReportTime so that table cells and header lines share
        // the same format for the given zone.
        return ReportTime.FormatDateTime(value, zone);
    }

}
