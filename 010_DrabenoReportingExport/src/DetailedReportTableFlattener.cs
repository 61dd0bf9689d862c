/*
 * Turns a detailed report model into a table document of preformatted strings: a metadata block,
 * then fifteen sections, added in a fixed order. Flatten resolves the report time zone once. It
 * passes that zone to every section that prints timestamps and also stores it on the returned
 * document. Each section builder maps one part of the model into either a two-column label/value
 * table or a table with one row per source item. All numbers go through the shared Money, Qty and
 * Percent helpers, which use Turkish culture. Monetary values arrive in minor units and are shown
 * in TL.
 */
using System.Globalization;
using Drabeno.Reporting;

namespace Drabeno.Reporting.Export;

/// <summary>Detaylı rapor modelini sayı biçimlendirilmiş satırlara indirger.</summary>
public static class DetailedReportTableFlattener
{
    /// <summary>
    /// Turkish culture groups thousands with '.' and separates decimals with ',', so every number
    /// in the export reads like "1.234,56" rather than "1,234.56".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static TableExportDocument Flatten(DetailedReportExportModel report)
    {
        var c = report.Context;
        // Resolving the zone once keeps the date range in the metadata, each row timestamp and the
        // document's TimeZone consistent with one another.
        var zone = ReportTime.Resolve(c.Timezone);
        // A null branch, terminal, cashier or shift filter means the report was not narrowed on
        // that dimension, so it is shown as "Tümü" (all).
        var meta = new List<TableExportMetaField>
        {
            new("İşletme", c.BusinessName),
            new("Şube", c.BranchName ?? "Tümü"),
            new("Terminal", c.TerminalName ?? "Tümü"),
            new("Kasiyer", c.CashierName ?? "Tümü"),
            new("Vardiya", c.ShiftName ?? "Tümü"),
            new("Tarih aralığı", ReportTime.FormatRange(c.FromUtc, c.ToUtc, zone)),
            new("Para birimi", c.CurrencyCode),
            new("Senkronizasyon", c.IsComplete ? "Tam" : "Eksik olabilir"),
        };

        // The output sections appear in the order of these Add calls, so reordering the calls
        // reorders the exported tables.
        var sections = new List<TableExportSection>();
        sections.Add(EndOfDaySummary(report.EndOfDay));
        sections.Add(VatSection(report.EndOfDay));
        sections.Add(PaymentSection(report.EndOfDay));
        sections.Add(ChannelPaymentSection(report.EndOfDay));
        sections.Add(IkramReasonSection(report.EndOfDay));
        sections.Add(CashSummary(report.Cash));
        sections.Add(ShiftsSection(report.Cash, zone));
        sections.Add(MovementsSection(report.Cash, zone));
        sections.Add(ExpenseSummary(report.Expense));
        sections.Add(ExpenseCategoriesSection(report.Expense));
        sections.Add(ExpenseItemsSection(report.Expense, zone));
        sections.Add(CashiersSection(report.Cashier));
        sections.Add(ProductSalesSection(report.Sales));
        sections.Add(CategorySalesSection(report.Sales));
        sections.Add(HourlySalesSection(report.Sales));

        // Besides the formatted metadata, the document also receives the raw UTC bounds, the
        // generation time and the terminal name, so consumers can use them without parsing the
        // formatted text.
        return new TableExportDocument("Detaylı Rapor", meta, sections, c.GeneratedAtUtc, c.FromUtc, c.ToUtc, c.TerminalName)
        {
            TimeZone = zone,
        };
    }

    /// <summary>
    /// Builds a label/value table of end-of-day totals, with optional courier rows appended at the
    /// end.
    /// </summary>
    private static TableExportSection EndOfDaySummary(EndOfDayExportModel e)
    {
        const string heading = "Operasyonel Gün Sonu Raporu";
        var pairs = new List<(string Label, string Value)>
        {
            ("Brüt satış", Money(e.GrossSalesMinor)),
            ("İade toplamı", Money(e.ReturnTotalMinor)),
            ("İndirim toplamı", Money(e.DiscountTotalMinor)),
            ("Ödenmez toplamı", Money(e.IkramPaymentTotalMinor)),
            ("Ödenmez işlem sayısı", e.IkramPaymentCount.ToString(Tr)),
            ("Satır ikramı toplamı (indirime dahil)", Money(e.IkramLineTotalMinor)),
            ("Satır ikramı adedi", e.IkramLineCount.ToString(Tr)),
            ("Net satış", Money(e.NetSalesMinor)),
            ("Fiş sayısı", e.ReceiptCount.ToString(Tr)),
            ("İade edilen fiş sayısı", e.ReturnedReceiptCount.ToString(Tr)),
            ("Ortalama sepet", Money(e.AverageBasketMinor)),
            ("Vardiya sayısı", e.ShiftCount.ToString(Tr)),
            ("Açık vardiya sayısı", e.OpenShiftCount.ToString(Tr)),
            ("Açılış kasa toplamı", Money(e.OpeningCashTotalMinor)),
            ("Beklenen kasa toplamı", Money(e.ExpectedCashTotalMinor)),
            ("Sayılan kasa toplamı", MoneyNullable(e.CountedCashTotalMinor)),
            ("Fark toplamı", MoneyNullable(e.DifferenceTotalMinor)),
            ("Cihazdan yapılamayan kart iadesi", Money(e.PendingCardRefundTotalMinor)),
            ("Cihazdan yapılamayan kart iadesi (adet)", e.PendingCardRefundCount.ToString(Tr)),
            ("Mali fişi kesilmemiş satış", Money(e.UnfiscalizedSalesTotalMinor)),
            ("Mali fişi kesilmemiş satış (adet)", e.UnfiscalizedSalesCount.ToString(Tr)),
        };
        // When HasCourierCash is true, both courier amounts must be non-null, because .Value
        // throws on null. A null courier count is printed as 0 through GetValueOrDefault.
        if (e.HasCourierCash)
        {
            pairs.AddRange(new (string, string)[]
            {
                ("Kuryenin tahsil ettiği nakit (bilgi)", Money(e.CourierCashCollectedMinor!.Value)),
                ("Kuryenin tahsil ettiği nakit (paket)", e.CourierCashCollectedCount!.GetValueOrDefault().ToString(Tr)),
                ("Kuryeden kasaya teslim (bilgi)", Money(e.CourierCashSettledMinor!.Value)),
            });
        }

        return KeyValueSection(heading, pairs);
    }

    private static TableExportSection VatSection(EndOfDayExportModel e)
    {
        const string heading = "KDV Kırılımı";
        var headers = new[] { "Oran", "Matrah", "KDV", "Brüt" };
        // Produces one row per VAT rate in source order. For example, a rate of 2000 basis points
        // prints as "%20".
        var rows = new List<IReadOnlyList<string>>(e.VatBreakdown.Select(v => (IReadOnlyList<string>)new[]
        {
            Percent(v.VatRateBasisPoints),
            Money(v.TaxableAmountMinor),
            Money(v.VatAmountMinor),
            Money(v.GrossAmountMinor),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection PaymentSection(EndOfDayExportModel e)
    {
        const string heading = "Ödeme Türü Kırılımı";
        var headers = new[] { "Ödeme türü", "Tutar", "İşlem sayısı" };
        // Rows come from whatever PaymentMethodSubRows.Flatten yields for the breakdown, one table
        // row per yielded item, with name, amount and count.
        var rows = new List<IReadOnlyList<string>>(PaymentMethodSubRows.Flatten(e.PaymentBreakdown)
            .Select(p => (IReadOnlyList<string>)new[]
        {
            p.Name, Money(p.AmountMinor), p.TransactionCount.ToString(Tr),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection ChannelPaymentSection(EndOfDayExportModel e)
    {
        const string heading = "Kanal / Ödeme Kırılımı";
        var headers = new[] { "Kanal", "Ödeme türü", "Tutar", "İşlem sayısı", "Mali fişsiz" };
        // A missing channel name or unfiscalized amount leaves an empty cell rather than "-" or
        // "Bilinmiyor", so a blank cell here means the value is absent, not zero.
        var rows = new List<IReadOnlyList<string>>(PaymentMethodSubRows.Flatten(e.ChannelPaymentBreakdown)
            .Select(c => (IReadOnlyList<string>)new[]
        {
            c.ChannelName ?? "",
            c.Name,
            Money(c.AmountMinor),
            c.TransactionCount.ToString(Tr),
            c.UnfiscalizedMinor.HasValue ? Money(c.UnfiscalizedMinor.Value) : "",
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection IkramReasonSection(EndOfDayExportModel e)
    {
        const string heading = "İkram Gerekçe Kırılımı";
        var headers = new[] { "Gerekçe", "Tür", "Tutar", "Adet" };
        // Only the exact string "PAYMENT" maps to "Ödenmez". Every other Kind value, including
        // null or different casing, is labeled as a line ikram.
        var rows = new List<IReadOnlyList<string>>(e.IkramByReason.Select(r => (IReadOnlyList<string>)new[]
        {
            r.Reason,
            r.Kind == "PAYMENT" ? "Ödenmez" : "Satır ikramı",
            Money(r.AmountMinor),
            r.Count.ToString(Tr),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection CashSummary(CashExportModel c)
    {
        const string heading = "Kasa Raporu";
        var pairs = new List<(string, string)>
        {
            ("Vardiya sayısı", c.ShiftCount.ToString(Tr)),
            ("Açık vardiya sayısı", c.OpenShiftCount.ToString(Tr)),
            ("Açılış toplamı", Money(c.OpeningTotalMinor)),
            ("Nakit satış toplamı", Money(c.CashSalesTotalMinor)),
            ("Nakit iade toplamı", Money(c.CashRefundTotalMinor)),
            ("Gider çıkışı toplamı", Money(c.ExpenseOutTotalMinor)),
            ("Cari tahsilat (nakit)", Money(c.CurrentAccountCollectionTotalMinor)),
            ("Cari tahsilat (kredi kartı)", Money(c.CurrentAccountCardCollectionTotalMinor)),
            ("Kasaya giren toplamı", Money(c.CashInTotalMinor)),
            ("Kasadan çıkan toplamı", Money(c.CashOutTotalMinor)),
        };
        // The property pattern requires BranchCash to be non-null and Separated to be true.
        // Otherwise the three branch-cash rows are left out entirely.
        if (c.BranchCash is { Separated: true })
        {
            pairs.AddRange(new (string, string)[]
            {
                ("Şube kasası girişi", Money(c.BranchCash.CashInMinor)),
                ("Şube kasası çıkışı", Money(c.BranchCash.CashOutMinor)),
                ("Şube kasası beklenene dahil", c.BranchCash.IncludedInExpected ? "Evet (tüm kasalar)" : "Hayır (tek kasa görünümü)"),
            });
        }

        // These three rows are appended after the optional branch rows, so expected, counted and
        // difference always end the cash summary.
        pairs.Add(("Beklenen toplam", Money(c.ExpectedTotalMinor)));
        pairs.Add(("Sayılan toplam", MoneyNullable(c.CountedTotalMinor)));
        pairs.Add(("Fark toplamı", MoneyNullable(c.DifferenceTotalMinor)));
        return KeyValueSection(heading, pairs);
    }

    private static TableExportSection ShiftsSection(CashExportModel c, TimeZoneInfo zone)
    {
        const string heading = "Vardiyalar";
        // "Açılış" appears twice. The first is the opening time (column 3) and the second is the
        // opening cash amount (column 6), matching the order of the row array below.
        var headers = new[] { "Kasiyer", "Terminal", "Açılış", "Kapanış", "Açık mı", "Açılış", "Nakit satış", "Beklenen", "Sayılan", "Fark" };
        // Produces one row per shift. A shift with no close time shows "-" in the closing column,
        // and a missing counted or difference value shows "Bilinmiyor".
        var rows = new List<IReadOnlyList<string>>(c.Shifts.Select(s => (IReadOnlyList<string>)new[]
        {
            s.CashierName ?? "-",
            s.TerminalName ?? "-",
            DateTime(s.OpenedAtUtc, zone),
            s.ClosedAtUtc.HasValue ? DateTime(s.ClosedAtUtc.Value, zone) : "-",
            s.IsOpen ? "Evet" : "Hayır",
            Money(s.OpeningAmountMinor),
            Money(s.CashSalesMinor),
            Money(s.ExpectedAmountMinor),
            MoneyNullable(s.CountedAmountMinor),
            MoneyNullable(s.DifferenceMinor),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection MovementsSection(CashExportModel c, TimeZoneInfo zone)
    {
        const string heading = "Kasa Hareketleri";
        var headers = new[] { "Tarih", "Tür", "Açıklama", "Yön", "Tutar", "Ödeme türü", "Kasiyer" };
        // MovementTypeName and Direction are copied through as given. Only the optional
        // description, payment type and cashier fall back to "-".
        var rows = new List<IReadOnlyList<string>>(c.Movements.Select(m => (IReadOnlyList<string>)new[]
        {
            DateTime(m.OccurredAtUtc, zone),
            m.MovementTypeName,
            m.Description ?? "-",
            m.Direction,
            Money(m.AmountMinor),
            m.PaymentTypeName ?? "-",
            m.CashierName ?? "-",
        }));
        return new TableExportSection(heading, headers, rows);
    }

    /// <summary>
    /// Produces a two-row summary holding the total expense amount and the number of expenses.
    /// </summary>
    private static TableExportSection ExpenseSummary(ExpenseExportModel e) =>
        KeyValueSection("Gider Raporu",
            new[] { ("Toplam gider", Money(e.TotalExpenseMinor)), ("Gider sayısı", e.ExpenseCount.ToString(Tr)) });

    private static TableExportSection ExpenseCategoriesSection(ExpenseExportModel e)
    {
        const string heading = "Gider Kategorileri";
        var headers = new[] { "Kategori", "Tutar", "Kalem sayısı" };
        var rows = new List<IReadOnlyList<string>>(e.Categories.Select(c => (IReadOnlyList<string>)new[]
        {
            c.CategoryName, Money(c.AmountMinor), c.ItemCount.ToString(Tr),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection ExpenseItemsSection(ExpenseExportModel e, TimeZoneInfo zone)
    {
        const string heading = "Gider Kalemleri";
        var headers = new[] { "Tarih", "Kategori", "Açıklama", "Ödeme türü", "Tutar", "Kasiyer", "Terminal" };
        // Produces one row per expense item, with its timestamp converted to the report zone. The
        // seven cells follow the header order.
        var rows = new List<IReadOnlyList<string>>(e.Items.Select(it => (IReadOnlyList<string>)new[]
        {
            DateTime(it.OccurredAtUtc, zone),
            it.CategoryName,
            it.Description ?? "-",
            it.PaymentTypeName ?? "-",
            Money(it.AmountMinor),
            it.CashierName ?? "-",
            it.TerminalName ?? "-",
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection CashiersSection(CashierExportModel ca)
    {
        const string heading = "Kasiyer Raporu";
        var headers = new[]
        {
            "Kasiyer", "Fiş", "İade fiş", "Brüt", "İade", "İndirim", "Ödenmez", "Satır ikramı", "Net", "Ort. sepet", "Açık vardiya",
        };
        // Produces one row per cashier, with eleven cells in the same order as the headers. The
        // open-shift flag is rendered as "Evet" or "Hayır".
        var rows = new List<IReadOnlyList<string>>(ca.Cashiers.Select(c => (IReadOnlyList<string>)new[]
        {
            c.CashierName,
            c.ReceiptCount.ToString(Tr),
            c.ReturnedReceiptCount.ToString(Tr),
            Money(c.GrossSalesMinor),
            Money(c.ReturnTotalMinor),
            Money(c.DiscountTotalMinor),
            Money(c.IkramPaymentTotalMinor),
            Money(c.IkramLineTotalMinor),
            Money(c.NetSalesMinor),
            Money(c.AverageBasketMinor),
            c.HasOpenShift ? "Evet" : "Hayır",
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection ProductSalesSection(SalesExportModel s)
    {
        const string heading = "Ürün Bazında Satışlar";
        var headers = new[]
        {
            "Ürün", "Kategori", "Miktar", "Brüt", "İndirim", "İkram", "İade", "Net", "KDV",
        };
        // The quantity is scaled and suffixed with the product's unit code by Qty, so "1,5 kg" and
        // "3 adet" can appear in the same column.
        var rows = new List<IReadOnlyList<string>>(s.ProductSales.Select(p => (IReadOnlyList<string>)new[]
        {
            p.ProductName,
            p.CategoryName,
            Qty(p.QuantityMinor, p.QuantityScale, p.UnitCode),
            Money(p.GrossAmountMinor),
            Money(p.DiscountAmountMinor),
            Money(p.IkramAmountMinor),
            Money(p.ReturnAmountMinor),
            Money(p.NetAmountMinor),
            Money(p.VatAmountMinor),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection CategorySalesSection(SalesExportModel s)
    {
        const string heading = "Kategori Bazında Satışlar";
        var headers = new[]
        {
            "Kategori", "Miktar", "Brüt", "İndirim", "İkram", "İade", "Net", "KDV",
        };
        var rows = new List<IReadOnlyList<string>>(s.CategorySales.Select(c => (IReadOnlyList<string>)new[]
        {
            c.CategoryName,
            c.QuantityMinor is { } qm && c.QuantityScale is { } qs && c.UnitCode is { } unit
                ? Qty(qm, qs, unit)
                : "—",
            Money(c.GrossAmountMinor),
            Money(c.DiscountAmountMinor),
            Money(c.IkramAmountMinor),
            Money(c.ReturnAmountMinor),
            Money(c.NetAmountMinor),
            Money(c.VatAmountMinor),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    private static TableExportSection HourlySalesSection(SalesExportModel s)
    {
        const string heading = "Saatlik Dağılım";
        var headers = new[] { "Saat", "Fiş sayısı", "Net satış" };
        // The hour is zero-padded to two digits, so 9 prints as "09:00".
        var rows = new List<IReadOnlyList<string>>(s.HourlySales.Select(h => (IReadOnlyList<string>)new[]
        {
            $"{h.LocalHour:00}:00",
            h.ReceiptCount.ToString(Tr),
            Money(h.NetSalesMinor),
        }));
        return new TableExportSection(heading, headers, rows);
    }

    /// <summary>
    /// Wraps label/value pairs into a two-column "Alan"/"Değer" table. ToArray materializes the
    /// rows immediately, so the pairs are read once, at build time.
    /// </summary>
    private static TableExportSection KeyValueSection(
        string heading,
        IReadOnlyList<(string Label, string Value)> pairs) =>
        new(heading, new[] { "Alan", "Değer" }, pairs.Select(p => (IReadOnlyList<string>)new[] { p.Label, p.Value }).ToArray());

    /// <summary>
    /// Dividing by the decimal 100m keeps the cents. For example, 123456 minor gives 1234.56, which
    /// prints as "1.234,56 TL", and -500 prints as "-5,00 TL".
    /// </summary>
    private static string Money(long minor) => (minor / 100m).ToString("N2", Tr) + " TL";

    /// <summary>
    /// A null amount means no value was recorded, and it prints as "Bilinmiyor" (unknown) instead
    /// of 0,00 TL.
    /// </summary>
    private static string MoneyNullable(long? minor) => minor.HasValue ? Money(minor.Value) : "Bilinmiyor";

    private static string Qty(long minor, long scale, string unit)
    {
        // A zero or negative scale is treated as 1, so the raw minor value is printed instead of
        // dividing by zero or flipping the sign.
        var denom = scale <= 0 ? 1m : scale;
        // "0.###" keeps at most three decimals and no grouping. For example, 1500 with scale 1000
        // and unit "kg" prints as "1,5 kg", and 1234567 with scale 1000 prints as "1234,567 kg".
        return (minor / denom).ToString("0.###", Tr) + " " + unit;
    }

    /// <summary>
    /// Basis points divided by 100 give the percent, with up to two decimals. For example, 1800
    /// prints as "%18" and 850 prints as "%8,5".
    /// </summary>
    private static string Percent(long basisPoints) => "%" + (basisPoints / 100m).ToString("0.##", Tr);

    /// <summary>
    /// Inside this class, a call to DateTime(...) binds to this method, which delegates to
    /// ReportTime.FormatDateTime with the report zone.
    /// </summary>
    private static string DateTime(DateTimeOffset value, TimeZoneInfo zone) =>
        ReportTime.FormatDateTime(value, zone);
}
