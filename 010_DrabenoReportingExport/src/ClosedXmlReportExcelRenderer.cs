/*
 * Builds a six-sheet .xlsx detailed report from a DetailedReportExportModel with ClosedXML and
 * returns it as an in-memory file. RenderAsync resolves the report's timezone once and passes it
 * to each sheet writer that shows dates or periods. It then calls one writer per sheet in a fixed
 * order, and each writer fills its sheet top-down with a local row counter. The writers share a
 * small set of cell helpers: Title and Subtitle for headings, KeyValue variants that write a
 * label/value pair and advance the row by reference, and Table, which writes a header row plus one
 * row per item and returns the next free row. Amounts arrive as integer minor units and are stored
 * as decimal numbers with a number format, so the workbook holds real numbers rather than
 * preformatted text; free text goes through ExcelFormulaGuard.SanitizeText.
 */
using ClosedXML.Excel;
using Drabeno.Reporting;

namespace Drabeno.Reporting.Export;

/// <summary>
/// ClosedXML tabanlı Excel raporu üretici. Hücreler hiçbir zaman formül olarak yazılmaz.
/// </summary>
public sealed class ClosedXmlReportExcelRenderer : IReportExcelRenderer
{
    /// <summary>
    /// Thousands grouping with exactly two decimals; Money stores minor/100, so 123456 displays as
    /// 1,234.56.
    /// </summary>
    private const string MoneyFormat = "#,##0.00";
    /// <summary>
    /// Up to three optional decimals, so a quantity of 1.5 shows as 1.5 and 2 shows without
    /// trailing zeros.
    /// </summary>
    private const string QtyFormat = "#,##0.###";
    /// <summary>
    /// The percent sign is a quoted literal rather than Excel's % code, so the stored value is not
    /// multiplied by 100. Percent stores 18 for 1800 basis points, and it displays as 18.00%.
    /// </summary>
    private const string PercentFormat = "0.00\"%\"";
    /// <summary>
    /// Applied to the local DateTime from ReportTime.ToLocal; the mm that follows hh is read by
    /// Excel as minutes, while the first mm is the month.
    /// </summary>
    private const string DateTimeFormat = "dd.mm.yyyy hh:mm";

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task. The token is only checked
    /// before the first sheet and between sheets, so a cancellation requested while the sales sheet
    /// or the save runs is not observed.
    /// </summary>
    public Task<ReportExportFile> RenderAsync(DetailedReportExportModel report, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The zone is resolved once and reused for every date cell, the summary texts and the file
        // name, so every local time in the output agrees.
        var zone = ReportTime.Resolve(report.Context.Timezone);
        // The workbook is disposed when the method returns; its bytes are copied out with ToArray
        // before that, so the returned file does not depend on it.
        using var wb = new XLWorkbook();

        // Sheets appear in the workbook in the order they are added here, and each writer starts
        // at row 1 of its own fresh sheet.
        WriteSummarySheet(wb.Worksheets.Add("Özet"), report, zone);
        ct.ThrowIfCancellationRequested();
        WriteEndOfDaySheet(wb.Worksheets.Add("Gün Sonu"), report.EndOfDay);
        ct.ThrowIfCancellationRequested();
        WriteCashSheet(wb.Worksheets.Add("Kasa"), report.Cash, zone);
        ct.ThrowIfCancellationRequested();
        WriteExpenseSheet(wb.Worksheets.Add("Gider"), report.Expense, zone);
        ct.ThrowIfCancellationRequested();
        WriteCashierSheet(wb.Worksheets.Add("Kasiyer"), report.Cashier);
        ct.ThrowIfCancellationRequested();
        WriteSalesSheet(wb.Worksheets.Add("Satış"), report.Sales);

        // The whole file is built in memory, and ToArray returns a copy of the written bytes for
        // the result.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        // The name uses the same period bounds and zone as the summary sheet, plus the terminal
        // name, with the xlsx extension.
        var name = ReportExportFileNaming.BuildDetailedReportFileName(
            report.Context.FromUtc, report.Context.ToUtc, zone, report.Context.TerminalName, "xlsx");
        return Task.FromResult(new ReportExportFile(
            ms.ToArray(), name,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
    }

    // --- Sheet: Özet --------------------------------------------------------

    private static void WriteSummarySheet(IXLWorksheet ws, DetailedReportExportModel report, TimeZoneInfo zone)
    {
        // row always holds the next free row. The title uses row 1, and the skipped row after it
        // separates the title from the context block; KeyValue and its money variants advance row
        // themselves through ref.
        var ctx = report.Context;
        var row = 1;
        Title(ws, row++, "Detaylı Rapor");
        row++;
        KeyValue(ws, ref row, "İşletme", ctx.BusinessName);
        // Optional context values fall back to a dash, and the cashier and shift filters fall back
        // to "(tümü)" when no filter is set, so the value cell is never left empty.
        KeyValue(ws, ref row, "Şube", ctx.BranchName ?? "-");
        KeyValue(ws, ref row, "Terminal", ctx.TerminalName ?? "-");
        KeyValue(ws, ref row, "Kasiyer filtresi", ctx.CashierName ?? "(tümü)");
        KeyValue(ws, ref row, "Vardiya filtresi", ctx.ShiftName ?? "(tümü)");
        KeyValue(ws, ref row, "Dönem", ReportTime.FormatRange(ctx.FromUtc, ctx.ToUtc, zone));
        KeyValue(ws, ref row, "Dönem başlangıcı", ReportTime.FormatDateTime(ctx.FromUtc, zone));
        // The label marks ToUtc as excluded, matching a half-open period from FromUtc up to ToUtc.
        KeyValue(ws, ref row, "Dönem bitişi (hariç)", ReportTime.FormatDateTime(ctx.ToUtc, zone));
        KeyValue(ws, ref row, "Oluşturulma", ReportTime.FormatDateTime(ctx.GeneratedAtUtc, zone));
        KeyValue(ws, ref row, "Saat dilimi", zone.Id);
        KeyValue(ws, ref row, "Veri kaynağı", ctx.DataSource);
        KeyValue(ws, ref row, "Tam mı", ctx.IsComplete ? "Evet" : "Hayır");
        row++;

        // The warnings block, with its subtitle and trailing blank row, is written only when there
        // is at least one warning; otherwise the reconciliation block moves up.
        if (ctx.Warnings.Count > 0)
        {
            Subtitle(ws, row++, "Uyarılar");
            foreach (var w in ctx.Warnings)
            {
                var c = ws.Cell(row, 1);
                // Warning messages are free text, so they are sanitized like other text cells, and
                // wrapping lets a long message span several lines inside its cell.
                c.Value = ExcelFormulaGuard.SanitizeText(w.Message);
                c.Style.Alignment.WrapText = true;
                row++;
            }
            row++;
        }

        Subtitle(ws, row++, "Mutabakat");
        var rec = report.Reconciliation;
        // Reconciliation differences are money cells, so a zero difference shows as 0.00 and a
        // negative difference keeps its sign.
        KeyValueMoney(ws, ref row, "Satış/ödeme farkı", rec.SalesPaymentDifferenceMinor);
        KeyValueMoney(ws, ref row, "Kasa hareket farkı", rec.CashMovementDifferenceMinor);
        KeyValueMoney(ws, ref row, "İade/ödeme farkı", rec.RefundPaymentDifferenceMinor);
        KeyValueMoney(ws, ref row, "Vardiya farkı", rec.ShiftDifferenceMinor);
        KeyValue(ws, ref row, "Bilinmeyen ödeme türü sayısı", rec.UnknownPaymentTypeCount.ToString());
        KeyValue(ws, ref row, "Senkronize olmayan kayıt sayısı", rec.UnsyncedRecordCount.ToString());
        KeyValue(ws, ref row, "Uyuşmazlık var mı", rec.HasMismatch ? "Evet" : "Hayır");
        row++;

        // Repeats a subset of the Gün Sonu sheet's header figures from the same EndOfDay model, so
        // the summary sheet can be read on its own.
        Subtitle(ws, row++, "Gün Sonu Özeti");
        var eod = report.EndOfDay;
        KeyValueMoney(ws, ref row, "Brüt satış", eod.GrossSalesMinor);
        KeyValueMoney(ws, ref row, "İade toplamı", eod.ReturnTotalMinor);
        KeyValueMoney(ws, ref row, "İndirim toplamı", eod.DiscountTotalMinor);
        KeyValueMoney(ws, ref row, "Ödenmez toplamı", eod.IkramPaymentTotalMinor);
        KeyValueMoney(ws, ref row, "Satır ikramı toplamı (indirime dahil)", eod.IkramLineTotalMinor);
        KeyValueMoney(ws, ref row, "Net satış", eod.NetSalesMinor);
        KeyValue(ws, ref row, "Fiş sayısı", eod.ReceiptCount.ToString());
        KeyValueMoney(ws, ref row, "Ortalama sepet", eod.AverageBasketMinor);

        // Only the label and value columns are resized. FreezeRows(1) keeps the title row visible
        // while scrolling.
        ws.Columns(1, 2).AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }

    // --- Sheet: Gün Sonu ----------------------------------------------------

    private static void WriteEndOfDaySheet(IXLWorksheet ws, EndOfDayExportModel eod)
    {
        var row = 1;
        Title(ws, row++, "Gün Sonu Raporu");
        row++;
        KeyValueMoney(ws, ref row, "Brüt satış", eod.GrossSalesMinor);
        KeyValueMoney(ws, ref row, "İade toplamı", eod.ReturnTotalMinor);
        KeyValueMoney(ws, ref row, "İndirim toplamı", eod.DiscountTotalMinor);
        KeyValueMoney(ws, ref row, "Ödenmez toplamı", eod.IkramPaymentTotalMinor);
        KeyValueMoney(ws, ref row, "Satır ikramı toplamı (indirime dahil)", eod.IkramLineTotalMinor);
        KeyValueMoney(ws, ref row, "Net satış", eod.NetSalesMinor);
        KeyValue(ws, ref row, "Fiş sayısı", eod.ReceiptCount.ToString());
        KeyValue(ws, ref row, "İade edilen fiş sayısı", eod.ReturnedReceiptCount.ToString());
        KeyValueMoney(ws, ref row, "Ortalama sepet", eod.AverageBasketMinor);
        KeyValue(ws, ref row, "Vardiya sayısı", eod.ShiftCount.ToString());
        KeyValue(ws, ref row, "Açık vardiya sayısı", eod.OpenShiftCount.ToString());
        KeyValueMoney(ws, ref row, "Açılış kasa toplamı", eod.OpeningCashTotalMinor);
        KeyValueMoney(ws, ref row, "Beklenen kasa toplamı", eod.ExpectedCashTotalMinor);
        // Counted cash and the difference may be null. KeyValueMoneyNullable then writes
        // "Bilinmiyor" instead of an amount, which keeps an uncounted till distinct from a zero
        // difference.
        KeyValueMoneyNullable(ws, ref row, "Sayılan kasa toplamı", eod.CountedCashTotalMinor);
        KeyValueMoneyNullable(ws, ref row, "Fark toplamı", eod.DifferenceTotalMinor);
        KeyValueMoney(ws, ref row, "Cihazdan yapılamayan kart iadesi", eod.PendingCardRefundTotalMinor);
        KeyValue(ws, ref row, "Cihazdan yapılamayan kart iadesi (adet)", eod.PendingCardRefundCount.ToString());
        KeyValueMoney(ws, ref row, "Mali fişi kesilmemiş satış", eod.UnfiscalizedSalesTotalMinor);
        KeyValue(ws, ref row, "Mali fişi kesilmemiş satış (adet)", eod.UnfiscalizedSalesCount.ToString());
        // The courier lines appear only when HasCourierCash is set. Both courier amounts must then
        // have values, because .Value on a null long? throws InvalidOperationException; a missing
        // package count is shown as 0.
        if (eod.HasCourierCash)
        {
            KeyValueMoney(ws, ref row, "Kuryenin tahsil ettiği nakit (bilgi)", eod.CourierCashCollectedMinor!.Value);
            KeyValue(ws, ref row, "Kuryenin tahsil ettiği nakit (paket)", (eod.CourierCashCollectedCount ?? 0).ToString());
            KeyValueMoney(ws, ref row, "Kuryeden kasaya teslim (bilgi)", eod.CourierCashSettledMinor!.Value);
        }
        row++;

        Subtitle(ws, row++, "KDV Kırılımı");
        // Table returns the first row after the table, whether that follows the data or the
        // empty-list placeholder. The row++ after it leaves one blank row before the next
        // subtitle.
        row = Table(ws, row, new[] { "Oran", "Matrah", "KDV", "Brüt" },
            eod.VatBreakdown, (w, r, item) =>
            {
                // VAT rates come in basis points and are shown as plain percentages; for example,
                // 1000 becomes 10 and displays as 10.00%.
                Percent(w.Cell(r, 1), item.VatRateBasisPoints);
                Money(w.Cell(r, 2), item.TaxableAmountMinor);
                Money(w.Cell(r, 3), item.VatAmountMinor);
                Money(w.Cell(r, 4), item.GrossAmountMinor);
            });
        row++;

        Subtitle(ws, row++, "Ödeme Türü Kırılımı");
        // Alt kırılım satırları küçük yazı tipiyle gösterilir.
        row = Table(ws, row, new[] { "Ödeme türü", "Tutar", "İşlem sayısı" },
            PaymentMethodSubRows.Flatten(eod.PaymentBreakdown), (w, r, item) =>
            {
                Text(w.Cell(r, 1), item.Name);
                Money(w.Cell(r, 2), item.AmountMinor);
                w.Cell(r, 3).Value = item.TransactionCount;
                // The smaller font is applied across exactly this table's three columns, so the
                // range must grow if a column is added.
                if (item.IsSub) w.Range(r, 1, r, 3).Style.Font.FontSize = 9;
            });
        row++;

        Subtitle(ws, row++, "Kanal / Ödeme Kırılımı");
        row = Table(ws, row, new[] { "Kanal", "Ödeme türü", "Tutar", "İşlem sayısı", "Mali fişsiz" },
            PaymentMethodSubRows.Flatten(eod.ChannelPaymentBreakdown), (w, r, item) =>
            {
                // A missing channel name is written as an empty string, leaving the cell blank.
                // The unfiscalized column is filled only when the item carries a value.
                Text(w.Cell(r, 1), item.ChannelName ?? "");
                Text(w.Cell(r, 2), item.Name);
                Money(w.Cell(r, 3), item.AmountMinor);
                w.Cell(r, 4).Value = item.TransactionCount;
                if (item.UnfiscalizedMinor is { } unf) Money(w.Cell(r, 5), unf);
                // This range spans five columns to match this table's header.
                if (item.IsSub) w.Range(r, 1, r, 5).Style.Font.FontSize = 9;
            });
        row++;

        Subtitle(ws, row++, "İkram Gerekçe Kırılımı");
        row = Table(ws, row, new[] { "Gerekçe", "Tür", "Tutar", "Adet" },
            eod.IkramByReason, (w, r, item) =>
            {
                Text(w.Cell(r, 1), item.Reason);
                // Any kind other than the exact string PAYMENT is labelled "Satır ikramı", and
                // that includes null and different casing.
                Text(w.Cell(r, 2), item.Kind == "PAYMENT" ? "Ödenmez" : "Satır ikramı");
                Money(w.Cell(r, 3), item.AmountMinor);
                w.Cell(r, 4).Value = item.Count;
            });

        ws.Columns(1, 4).AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }

    // --- Sheet: Kasa --------------------------------------------------------

    private static void WriteCashSheet(IXLWorksheet ws, CashExportModel c, TimeZoneInfo zone)
    {
        var row = 1;
        Title(ws, row++, "Kasa Raporu");
        row++;
        KeyValue(ws, ref row, "Vardiya sayısı", c.ShiftCount.ToString());
        KeyValue(ws, ref row, "Açık vardiya sayısı", c.OpenShiftCount.ToString());
        KeyValueMoney(ws, ref row, "Açılış toplamı", c.OpeningTotalMinor);
        KeyValueMoney(ws, ref row, "Nakit satış toplamı", c.CashSalesTotalMinor);
        KeyValueMoney(ws, ref row, "Nakit iade toplamı", c.CashRefundTotalMinor);
        KeyValueMoney(ws, ref row, "Gider çıkışı toplamı", c.ExpenseOutTotalMinor);
        KeyValueMoney(ws, ref row, "Cari tahsilat (nakit)", c.CurrentAccountCollectionTotalMinor);
        KeyValueMoney(ws, ref row, "Cari tahsilat (kredi kartı)", c.CurrentAccountCardCollectionTotalMinor);
        KeyValueMoney(ws, ref row, "Kasaya giren toplamı", c.CashInTotalMinor);
        KeyValueMoney(ws, ref row, "Kasadan çıkan toplamı", c.CashOutTotalMinor);
        // The property pattern matches only when BranchCash is non-null and Separated is true;
        // otherwise the three branch-till lines are omitted entirely.
        if (c.BranchCash is { Separated: true } bc)
        {
            KeyValueMoney(ws, ref row, "Şube kasası girişi", bc.CashInMinor);
            KeyValueMoney(ws, ref row, "Şube kasası çıkışı", bc.CashOutMinor);
            KeyValue(ws, ref row, "Şube kasası beklenene dahil",
                bc.IncludedInExpected ? "Evet (tüm kasalar)" : "Hayır (tek kasa görünümü)");
        }
        KeyValueMoney(ws, ref row, "Beklenen toplam", c.ExpectedTotalMinor);
        // As on the end-of-day sheet, a null counted or difference total becomes "Bilinmiyor".
        KeyValueMoneyNullable(ws, ref row, "Sayılan toplam", c.CountedTotalMinor);
        KeyValueMoneyNullable(ws, ref row, "Fark toplamı", c.DifferenceTotalMinor);
        row++;

        Subtitle(ws, row++, "Vardiyalar");
        // The header repeats "Açılış": column 3 holds the opening time and column 6 the opening
        // amount.
        row = Table(ws, row,
            new[] { "Kasiyer", "Terminal", "Açılış", "Kapanış", "Açık mı", "Açılış", "Nakit satış", "Nakit iade",
                    "Gider", "Giren", "Çıkan", "Cari tahsilat", "Beklenen", "Sayılan", "Fark" },
            c.Shifts, (w, r, s) =>
            {
                Text(w.Cell(r, 1), s.CashierName);
                Text(w.Cell(r, 2), s.TerminalName);
                DateTimeCell(w.Cell(r, 3), s.OpenedAtUtc, zone);
                // Closing time, counted amount and difference are written only when present. An
                // open or uncounted shift therefore leaves those cells empty rather than showing a
                // zero.
                if (s.ClosedAtUtc is { } cl) DateTimeCell(w.Cell(r, 4), cl, zone);
                w.Cell(r, 5).Value = s.IsOpen ? "Evet" : "Hayır";
                Money(w.Cell(r, 6), s.OpeningAmountMinor);
                Money(w.Cell(r, 7), s.CashSalesMinor);
                Money(w.Cell(r, 8), s.CashRefundsMinor);
                Money(w.Cell(r, 9), s.CashExpensesMinor);
                Money(w.Cell(r, 10), s.CashInMinor);
                Money(w.Cell(r, 11), s.CashOutMinor);
                Money(w.Cell(r, 12), s.CurrentAccountCollectionsMinor);
                Money(w.Cell(r, 13), s.ExpectedAmountMinor);
                if (s.CountedAmountMinor is { } cnt) Money(w.Cell(r, 14), cnt);
                if (s.DifferenceMinor is { } diff) Money(w.Cell(r, 15), diff);
            });
        row++;

        Subtitle(ws, row++, "Kasa Hareketleri");
        row = Table(ws, row,
            new[] { "Tarih", "Tür", "Açıklama", "Yön", "Tutar", "Ödeme türü", "Kasiyer" },
            c.Movements, (w, r, m) =>
            {
                DateTimeCell(w.Cell(r, 1), m.OccurredAtUtc, zone);
                Text(w.Cell(r, 2), m.MovementTypeName);
                Text(w.Cell(r, 3), m.Description);
                w.Cell(r, 4).Value = m.Direction;
                Money(w.Cell(r, 5), m.AmountMinor);
                Text(w.Cell(r, 6), m.PaymentTypeName);
                Text(w.Cell(r, 7), m.CashierName);
            });

        // Fifteen columns are resized to cover the shift table, the widest table on this sheet.
        ws.Columns(1, 15).AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }

    // --- Sheet: Gider -------------------------------------------------------

    private static void WriteExpenseSheet(IXLWorksheet ws, ExpenseExportModel ex, TimeZoneInfo zone)
    {
        var row = 1;
        Title(ws, row++, "Gider Raporu");
        row++;
        KeyValueMoney(ws, ref row, "Toplam gider", ex.TotalExpenseMinor);
        KeyValue(ws, ref row, "Gider sayısı", ex.ExpenseCount.ToString());
        row++;

        Subtitle(ws, row++, "Kategoriler");
        // Category rows hold the amount as a money cell and the item count as a plain number.
        row = Table(ws, row, new[] { "Kategori", "Tutar", "Kalem sayısı" },
            ex.Categories, (w, r, c) =>
            {
                Text(w.Cell(r, 1), c.CategoryName);
                Money(w.Cell(r, 2), c.AmountMinor);
                w.Cell(r, 3).Value = c.ItemCount;
            });
        row++;

        Subtitle(ws, row++, "Gider Kalemleri");
        row = Table(ws, row, new[] { "Tarih", "Kategori", "Açıklama", "Ödeme türü", "Tutar", "Kasiyer", "Terminal" },
            ex.Items, (w, r, it) =>
            {
                // Expense dates are converted to the report zone through DateTimeCell, the same
                // way as cash movements.
                DateTimeCell(w.Cell(r, 1), it.OccurredAtUtc, zone);
                Text(w.Cell(r, 2), it.CategoryName);
                Text(w.Cell(r, 3), it.Description);
                Text(w.Cell(r, 4), it.PaymentTypeName);
                Money(w.Cell(r, 5), it.AmountMinor);
                Text(w.Cell(r, 6), it.CashierName);
                Text(w.Cell(r, 7), it.TerminalName);
            });

        ws.Columns(1, 7).AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }

    // --- Sheet: Kasiyer -----------------------------------------------------

    private static void WriteCashierSheet(IXLWorksheet ws, CashierExportModel ca)
    {
        var row = 1;
        Title(ws, row++, "Kasiyer Raporu");
        row++;
        KeyValue(ws, ref row, "Kasiyer sayısı", ca.CashierCount.ToString());
        row++;

        // The returned next row is not needed because this table is the last block on the sheet.
        Table(ws, row,
            new[] { "Kasiyer", "Fiş", "İade fiş", "Brüt", "İade", "İndirim",
                    "Ödenmez", "Satır ikramı", "Net", "Ort. sepet", "Açık vardiya", "Açık vardiyası var mı" },
            ca.Cashiers, (w, r, c) =>
            {
                Text(w.Cell(r, 1), c.CashierName);
                // Counts are written as plain numbers without a format, while the monetary columns
                // go through Money.
                w.Cell(r, 2).Value = c.ReceiptCount;
                w.Cell(r, 3).Value = c.ReturnedReceiptCount;
                Money(w.Cell(r, 4), c.GrossSalesMinor);
                Money(w.Cell(r, 5), c.ReturnTotalMinor);
                Money(w.Cell(r, 6), c.DiscountTotalMinor);
                Money(w.Cell(r, 7), c.IkramPaymentTotalMinor);
                Money(w.Cell(r, 8), c.IkramLineTotalMinor);
                Money(w.Cell(r, 9), c.NetSalesMinor);
                Money(w.Cell(r, 10), c.AverageBasketMinor);
                w.Cell(r, 11).Value = c.OpenShiftCount;
                w.Cell(r, 12).Value = c.HasOpenShift ? "Evet" : "Hayır";
            });

        ws.Columns(1, 10).AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }

    // --- Sheet: Satış -------------------------------------------------------

    private static void WriteSalesSheet(IXLWorksheet ws, SalesExportModel s)
    {
        var row = 1;
        Title(ws, row++, "Satış Raporu");
        row++;
        // These header figures are list lengths, so they give the number of rows in each table
        // below, not summed quantities.
        KeyValue(ws, ref row, "Ürün çeşidi", s.ProductSales.Count.ToString());
        KeyValue(ws, ref row, "Kategori sayısı", s.CategorySales.Count.ToString());
        KeyValue(ws, ref row, "Saatlik dilim sayısı", s.HourlySales.Count.ToString());
        row++;

        Subtitle(ws, row++, "Ürün Bazında Satışlar");
        row = Table(ws, row,
            new[] { "Ürün", "Kategori", "Miktar", "Brüt", "İndirim", "İkram", "İade", "Net", "KDV" },
            s.ProductSales, (w, r, p) =>
            {
                Text(w.Cell(r, 1), p.ProductName);
                Text(w.Cell(r, 2), p.CategoryName);
                // Quantities are fixed-point: QuantityMinor divided by QuantityScale, so 2500 with
                // scale 1000 gives 2.5.
                Qty(w.Cell(r, 3), p.QuantityMinor, p.QuantityScale);
                Money(w.Cell(r, 4), p.GrossAmountMinor);
                Money(w.Cell(r, 5), p.DiscountAmountMinor);
                Money(w.Cell(r, 6), p.IkramAmountMinor);
                Money(w.Cell(r, 7), p.ReturnAmountMinor);
                Money(w.Cell(r, 8), p.NetAmountMinor);
                Money(w.Cell(r, 9), p.VatAmountMinor);
            });
        row++;

        Subtitle(ws, row++, "Kategori Bazında Satışlar");
        row = Table(ws, row,
            new[] { "Kategori", "Miktar", "Brüt", "İndirim", "İkram", "İade", "Net", "KDV" },
            s.CategorySales, (w, r, c) =>
            {
                Text(w.Cell(r, 1), c.CategoryName);
                // The category quantity is written only when both the amount and the scale are
                // present; otherwise the cell stays empty.
                if (c.QuantityMinor is { } qm && c.QuantityScale is { } qs) Qty(w.Cell(r, 2), qm, qs);
                Money(w.Cell(r, 3), c.GrossAmountMinor);
                Money(w.Cell(r, 4), c.DiscountAmountMinor);
                Money(w.Cell(r, 5), c.IkramAmountMinor);
                Money(w.Cell(r, 6), c.ReturnAmountMinor);
                Money(w.Cell(r, 7), c.NetAmountMinor);
                Money(w.Cell(r, 8), c.VatAmountMinor);
            });
        row++;

        Subtitle(ws, row++, "Saatlik Dağılım");
        // The returned row is ignored because the hourly table is the last block on the sheet.
        Table(ws, row, new[] { "Saat", "Fiş sayısı", "Net satış" },
            s.HourlySales, (w, r, h) =>
            {
                // LocalHour is written as a raw number without a time format.
                w.Cell(r, 1).Value = h.LocalHour;
                w.Cell(r, 2).Value = h.ReceiptCount;
                Money(w.Cell(r, 3), h.NetSalesMinor);
            });

        ws.Columns(1, 8).AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }

    // --- Küçük hücre yazma yardımcıları ------------------------------------

    private static void Title(IXLWorksheet ws, int row, string text)
    {
        // Title and Subtitle differ only in font size, 14 against 11. Both write to column 1 and
        // neither advances the row, so callers pass row++.
        var c = ws.Cell(row, 1);
        c.Value = text;
        c.Style.Font.Bold = true;
        c.Style.Font.FontSize = 14;
    }

    private static void Subtitle(IXLWorksheet ws, int row, string text)
    {
        var c = ws.Cell(row, 1);
        c.Value = text;
        c.Style.Font.Bold = true;
        c.Style.Font.FontSize = 11;
    }

    /// <summary>
    /// Only the value is sanitized; the key is written directly, and every caller here passes a
    /// literal label. The ref parameter advances the caller's row by one.
    /// </summary>
    private static void KeyValue(IXLWorksheet ws, ref int row, string key, string value)
    {
        ws.Cell(row, 1).Value = key;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 2).Value = ExcelFormulaGuard.SanitizeText(value);
        row++;
    }

    /// <summary>
    /// Same layout as KeyValue, but the value is a numeric money cell rather than sanitized text.
    /// </summary>
    private static void KeyValueMoney(IXLWorksheet ws, ref int row, string key, long minor)
    {
        ws.Cell(row, 1).Value = key;
        ws.Cell(row, 1).Style.Font.Bold = true;
        Money(ws.Cell(row, 2), minor);
        row++;
    }

    private static void KeyValueMoneyNullable(IXLWorksheet ws, ref int row, string key, long? minor)
    {
        ws.Cell(row, 1).Value = key;
        ws.Cell(row, 1).Style.Font.Bold = true;
        // A null amount becomes the text "Bilinmiyor" in the value cell, not an empty or zero
        // cell.
        if (minor is { } v) Money(ws.Cell(row, 2), v);
        else ws.Cell(row, 2).Value = "Bilinmiyor";
        row++;
    }

    private static void Money(IXLCell cell, long minor)
    {
        // Assumes two fractional digits per unit, so 123456 minor becomes 1234.56m. Decimal
        // division keeps the result exact, and negative amounts keep their sign.
        cell.Value = minor / 100m;
        cell.Style.NumberFormat.Format = MoneyFormat;
    }

    private static void Qty(IXLCell cell, long minor, long scale)
    {
        // A scale of zero or below is treated as 1, so the division cannot throw
        // DivideByZeroException; the raw minor count is then shown as the quantity.
        decimal divisor = scale <= 0 ? 1m : scale;
        cell.Value = minor / divisor;
        cell.Style.NumberFormat.Format = QtyFormat;
    }

    private static void Percent(IXLCell cell, long vatRateBasisPoints)
    {
        // Dividing by 100 turns basis points into a percent number, so 850 becomes 8.5 and
        // displays as 8.50% through the literal-sign format.
        cell.Value = vatRateBasisPoints / 100m;
        cell.Style.NumberFormat.Format = PercentFormat;
    }

    private static void DateTimeCell(IXLCell cell, DateTimeOffset value, TimeZoneInfo zone)
    {
        // The stored value comes from ReportTime.ToLocal, so the workbook shows report-zone local
        // time rather than UTC.
        cell.Value = ReportTime.ToLocal(value, zone);
        cell.Style.NumberFormat.Format = DateTimeFormat;
    }

    private static void Text(IXLCell cell, string? value)
    {
        // A null value leaves the cell untouched and therefore empty; non-null text is sanitized
        // before it is stored.
        if (value is null) return;
        cell.Value = ExcelFormulaGuard.SanitizeText(value);
    }

    /// <summary>
    /// Bir tabloyu başlık + veri satırlarıyla yazar; bir sonraki boş satırı
    /// döndürür. Boş listede bile bir başlık satırı yazılır (anlaşılır rapor).
    /// </summary>
    private static int Table<T>(
        IXLWorksheet ws,
        int startRow,
        string[] columns,
        IReadOnlyList<T> items,
        Action<IXLWorksheet, int, T> writeRow)
    {
        // Example: with startRow 10 and three items, the header goes on row 10, the data on rows
        // 11 to 13, and 14 is returned. With no items, the placeholder goes on row 11 and 12 is
        // returned.
        var row = startRow;
        for (var col = 0; col < columns.Length; col++)
        {
            var h = ws.Cell(row, col + 1);
            h.Value = columns[col];
            h.Style.Font.Bold = true;
            // Each entry in columns becomes a bold header cell on a light grey fill. writeRow is
            // expected to fill data cells under these same column positions.
            h.Style.Fill.BackgroundColor = XLColor.FromArgb(230, 230, 230);
        }
        row++;

        if (items.Count == 0)
        {
            ws.Cell(row, 1).Value = "Kayıt bulunmuyor.";
            return row + 1;
        }

        foreach (var item in items)
        {
            // writeRow receives the worksheet, the absolute row number and the item, and addresses
            // cells by absolute column numbers starting at 1.
            writeRow(ws, row, item);
            row++;
        }

        return row;
    }
}
