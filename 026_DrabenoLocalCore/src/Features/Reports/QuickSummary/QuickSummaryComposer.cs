/*
 * Builds the Quick Summary report from one consistent read of the database. ComposeAsync opens a
 * connection and starts one transaction: RepeatableRead on Postgres, the default isolation level
 * otherwise. Inside it, it runs the detailed report, the unified breakdown, per-unit item
 * quantities and the tenant's industry lookup. Check-discount rows are read only for tenants that
 * use restaurant checks. It then commits and passes everything to Build, which has no database
 * access and turns the data into numbered sections and a header. ItemTotals, ItemsPerReceipt,
 * BreakDownDiscounts and PercentLabel are small helpers that Build calls.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Features.Reports.Unified;
using Drabeno.LocalCore.Industry;

namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

/// <summary>
/// Hızlı Özet içeriğini kurar: aynı detaylı/birleşik anlık görüntü (REPEATABLE READ /
/// tek anlık görüntü), kapsam üzerinden (tenant/branch/terminal) sorgulanan
/// adisyon-indirim/ürün dökümleri. Hiçbir şey kaydedilmez.
/// </summary>
public static class QuickSummaryComposer
{
    /// <summary>
    /// Section ids. SalesSectionId is also passed as the fourth Section argument of the discounts
    /// section, so both sections share that value.
    /// </summary>
    public const string SalesSectionId = "sales";
    public const string AccountsSectionId = "accounts";
    public const string PaymentsSectionId = "payments";
    public const string DiscountsSectionId = "discounts";
    public const string OtherSectionId = "other";
    /// <summary>
    /// Label of the discounts row that gathers whatever the percent buckets do not cover.
    /// </summary>
    public const string OtherDiscountsLabel = "Diğer indirimler";

    /// <summary>
    /// Every query gets the same connection and transaction, so all figures come from one read. The
    /// caller's cancellation token and the options' query timeout go to each query.
    /// </summary>
    public static async Task<QuickSummaryContent> ComposeAsync(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthenticatedScope scope,
        ReportFilterRange filter,
        ReportsOptions options,
        TimeProvider clock,
        string userName,
        CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // Tüm Dapper okumaları, tutarlı bir anlık görünüm için TEK bir işlemde.
        using var tx = dialect == SqlDialect.Postgres
            ? conn.BeginTransaction(IsolationLevel.RepeatableRead)
            : conn.BeginTransaction();

        // Any exception, including cancellation, rolls the transaction back and is rethrown. The
        // using declarations then dispose the transaction and the connection.
        try
        {
            // Taken once, before any query, and shown in the header as the generation time.
            var generatedAt = clock.GetUtcNow();
            var detailed = await DetailedReportComposer.RunAllAsync(
                conn, tx, dialect, scope, filter, options, clock,
                options.PdfRendererAvailable, ct);
            // Courier cash is excluded from this breakdown.
            var breakdown = await UnifiedBreakdownQuery.RunAsync(
                conn, tx, scope, filter, options, dialect, includeCourierCash: false, ct);
            var units = await UnifiedBreakdownQuery.ItemQuantitiesByUnitAsync(
                conn, tx, filter, scope, options, dialect, ct);

            // Dapper's QuerySingleOrDefaultAsync returns null when no tenants row has this id and
            // throws if more than one matches. The SQL aliases map onto TenantIndustryRow's
            // properties.
            var industryRow = await conn.QuerySingleOrDefaultAsync<TenantIndustryRow>(
                new CommandDefinition(
                    "SELECT industry_type AS IndustryType, capability_profile AS CapabilityProfile "
                    + "FROM tenants WHERE id=@TenantId",
                    new { scope.TenantId },
                    transaction: tx,
                    commandTimeout: options.QueryTimeoutSeconds,
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct));
            // A missing tenant row passes null for both values to the provider and to
            // UsesRestaurantChecks.
            var industry = IndustryCapabilitiesProvider.GetOrMixed(industryRow?.IndustryType).IndustryType;
            // This flag chooses the check-discount query, the "Hesap"/"Fiş" wording and the
            // restaurant-only rows and notes in Build.
            var restaurant = TenantCapabilities.UsesRestaurantChecks(
                industryRow?.IndustryType, industryRow?.CapabilityProfile);

            // Adisyon-indirimleri sorgusu YALNIZ restoran/adisyon sektöründedir. Perakende → boş.
            var checkDiscounts = restaurant
                ? await UnifiedBreakdownQuery.CheckDiscountsAsync(conn, tx, filter, scope, options, ct)
                : Array.Empty<UnifiedBreakdownQuery.CheckDiscountRow>();

            // Commit happens only after every read has succeeded, and before the content is built.
            tx.Commit();
            return Build(detailed, breakdown, units, checkDiscounts,
                industry, restaurant, userName, generatedAt);
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// Anlık görüntüden içerik — test edilebilir saf kurucu.
    internal static QuickSummaryContent Build(
        DetailedReportReadModel detailed,
        UnifiedBreakdownQuery.Result b,
        IReadOnlyList<UnifiedBreakdownQuery.UnitQuantityRow> units,
        IReadOnlyList<UnifiedBreakdownQuery.CheckDiscountRow> checkDiscounts,
        string industry,
        bool restaurant,
        string userName,
        DateTimeOffset generatedAt)
    {
        var ctx = detailed.Context;
        var eod = detailed.EndOfDay;
        // Facts is built with null as its third argument. Its guest, restaurant-net and payment
        // figures feed the accounts and payments sections.
        var f = new UnifiedReportComposer.Facts(detailed, b, null);
        // For non-restaurant tenants the breakdown is null, so no discounts section and no warning
        // note are produced.
        var discountBreakdown = restaurant ? BreakDownDiscounts(checkDiscounts, eod.DiscountTotalMinor) : null;
        // The discounts section is shown only when the breakdown is reliable and has at least one
        // bucket.
        var hasDiscountBreakdown = discountBreakdown is { Reliable: true, Buckets: { Count: > 0 } };

        // Bölümler eklenme sırasıyla numaralanır.
        var sections = new List<UnifiedSection>();
        // Each number is the list count plus one, read before the Add it feeds. The first section
        // gets 1, the second 2, and so on, so skipped optional sections leave no gaps.
        int Next() => sections.Count + 1;

        var salesNotes = new List<string>
        {
            "Birleşik Rapor'daki Brüt Satış, İndirim, İade ve Net Satış göstergeleriyle aynı tanım.",
        };
        // An unreliable breakdown that still has buckets adds this note to SATIŞ instead of
        // showing the discounts section.
        if (discountBreakdown is { Reliable: false, Buckets.Count: > 0 })
        {
            salesNotes.Add("İndirim oran kırılımı gösterilmedi: oranlı indirimlerin toplamı indirim toplamını aşıyor (kayıtlar incelenmeli).");
        }
        // Discount and return totals are shown negated, as deductions from gross. Net sales is
        // shown as stored.
        sections.Add(UnifiedReportComposer.Section(SalesSectionId, Next(), "SATIŞ", SalesSectionId,
            UnifiedReportComposer.Cols(("label", "İşlem", "text"), ("amount", "Tutar", "money")),
            [UnifiedReportComposer.Row("item", "Brüt satış", [UnifiedCell.Money(eod.GrossSalesMinor)]),
             UnifiedReportComposer.Row("item", "İndirim toplamı", [UnifiedCell.Money(-eod.DiscountTotalMinor)]),
             UnifiedReportComposer.Row("item", "İade", [UnifiedCell.Money(-eod.ReturnTotalMinor)]),
             UnifiedReportComposer.Row("total", "Net satış", [UnifiedCell.Money(eod.NetSalesMinor)])],
            salesNotes, false));

        var (itemQuantityMinor, itemSalesNetMinor) = ItemTotals(units);
        var rName = restaurant ? "Hesap" : "Fiş";
        var rLower = restaurant ? "hesap" : "fiş";
        var ops = new List<UnifiedRow> { UnifiedReportComposer.Row("item", rName + " sayısı", [UnifiedCell.Count(eod.ReceiptCount)]) };
        if (restaurant)
        {
            // An empty cell when no restaurant sales fall in the window.
            ops.Add(UnifiedReportComposer.Row("item", "Misafir sayısı",
                [f.HasRestaurantSalesInWindow ? UnifiedCell.Count(f.Guests) : UnifiedCell.Empty]));
            // Guarded by Guests > 0, so there is no division by zero. Otherwise the cell is empty.
            ops.Add(UnifiedReportComposer.Row("item", "Misafir başı tutar",
                [f.Guests > 0 ? UnifiedCell.Money(UnifiedReportComposer.Divide(f.RestaurantNet, f.Guests)) : UnifiedCell.Empty]));
        }
        ops.Add(UnifiedReportComposer.Row("item", rName + " başı ürün sayısı", [ItemsPerReceipt(itemQuantityMinor, eod.ReceiptCount)]));
        // The net is multiplied by 1000 before Divide, and the quantity is checked for zero. For
        // example, net 5000 with quantity 2000 gives Divide(5,000,000, 2000) = 2500.
        ops.Add(UnifiedReportComposer.Row("item", "Ortalama ürün fiyatı",
            [itemQuantityMinor > 0
                ? UnifiedCell.Money(UnifiedReportComposer.Divide(itemSalesNetMinor * 1000L, itemQuantityMinor))
                : UnifiedCell.Empty]));
        ops.Add(UnifiedReportComposer.Row("item", "Ortalama " + rLower + " tutarı", [UnifiedCell.Money(eod.AverageBasketMinor)]));
        if (restaurant)
        {
            // Open checks come from the breakdown and are summed by GrandTotal. They reflect the
            // moment of the report, not the filter window.
            ops.Add(UnifiedReportComposer.Row("info", "Açık adisyon sayısı (şu an)", [UnifiedCell.Count(b.OpenChecks.Count)]));
            ops.Add(UnifiedReportComposer.Row("info", "Açık adisyon tutarı (şu an)",
                [UnifiedCell.Money(b.OpenChecks.Sum(static c => c.GrandTotal))]));
        }
        var opsNotes = new List<string>
        {
            $"{rName} sayısı: dönemde tamamlanan satış (iade edilenler dahil, iptaller hariç). "
            + $"Ortalama {rLower} tutarı: net satış ÷ iade edilmemiş {rLower}.",
            "Ürün adedi: adet birimli satırlarda miktar, tartılı/ondalıklı birimlerde (kg, lt…) her satır 1 sayılır; dönemde yapılan iade düşülür.",
            "Ortalama ürün fiyatı: ürün satışları net tutarı ÷ ürün adedi.",
            "Servis ücreti, kuver ve teslimat ücreti kalemleri ürün sayılmaz (ne adede ne tutara girer).",
        };
        if (restaurant)
        {
            opsNotes.Add("Açık adisyonlar rapor ANINDAKİ durumdur; dönemden bağımsızdır ve satışa dahil değildir.");
        }
        sections.Add(UnifiedReportComposer.Section(AccountsSectionId, Next(),
            restaurant ? "HESAPLAR" : "FİŞLER", "operations",
            UnifiedReportComposer.Cols(("label", "Bilgi", "text"), ("value", "Değer", "value")),
            ops, opsNotes, false));

        // The shared payments section is reused; a with-expression only sets its number and title.
        sections.Add(UnifiedReportComposer.PaymentsSection(f) with { Number = Next(), Title = "ÖDEMELER" });

        if (hasDiscountBreakdown)
        {
            // Bucket rows come out in ascending percent order, because the buckets come from a
            // SortedDictionary.
            var discountRows = discountBreakdown!.Buckets
                .Select(x => UnifiedReportComposer.Row("item", PercentLabel(x.PercentBp) + " İndirim", [UnifiedCell.Money(x.AmountMinor)]))
                .ToList();
            // Oranlı kırılıma girmeyen indirimler "Diğer" satırında toplanır.
            if (discountBreakdown.OtherMinor != 0)
            {
                // The "Diğer indirimler" row is added only when its amount is non-zero.
                discountRows.Add(UnifiedReportComposer.Row("item", OtherDiscountsLabel,
                    [UnifiedCell.Money(discountBreakdown.OtherMinor)]));
            }
            // The total row uses the end-of-day discount total. Since Other = total − buckets, the
            // visible rows add up to it.
            discountRows.Add(UnifiedReportComposer.Row("total", "İNDİRİM TOPLAMI", [UnifiedCell.Money(eod.DiscountTotalMinor)]));
            var discountNotes = new List<string>
            {
                "Adisyona oranla (%) uygulanan indirimler orana göre gruplanır. "
                + "Tutar indirimi, puan kullanımı, satır ikramı ve perakende indirimleri 'Diğer indirimler'dedir.",
                "Happy Hour fiyata yansıtılmış indirimdir (satış fiyatı düşük kaydedilir); "
                + "İndirim toplamına girmez, burada gösterilmez.",
            };
            // Sales whose rows did not match their recorded discount are counted here. Their
            // discounts fall into "Diğer".
            if (discountBreakdown.UnmatchedSaleCount > 0)
            {
                discountNotes.Add($"{discountBreakdown.UnmatchedSaleCount} adisyonun indirim kaydı satıştaki indirimle eşleşmedi; o adisyonların indirimi 'Diğer indirimler'dedir.");
            }
            sections.Add(UnifiedReportComposer.Section(DiscountsSectionId, Next(), "İNDİRİMLER", SalesSectionId,
                UnifiedReportComposer.Cols(("label", "İndirim", "text"), ("amount", "Tutar", "money")),
                discountRows, discountNotes, false));
        }

        // Collects the two ikram amounts; the DİĞER section is added only if at least one is
        // non-zero.
        var wal = new List<UnifiedRow>();
        if (eod.IkramLineTotalMinor != 0)
        {
            wal.Add(UnifiedReportComposer.Row("item", "Satır ikramı", [UnifiedCell.Money(eod.IkramLineTotalMinor)]));
        }
        if (eod.IkramPaymentTotalMinor != 0)
        {
            wal.Add(UnifiedReportComposer.Row("item", "Fiş ikramı / Ödenmez", [UnifiedCell.Money(eod.IkramPaymentTotalMinor)]));
        }
        if (wal.Count > 0)
        {
            sections.Add(UnifiedReportComposer.Section(OtherSectionId, Next(), "DİĞER", "operations",
                UnifiedReportComposer.Cols(("label", "Bilgi", "text"), ("amount", "Tutar", "money")),
                wal,
                ["Satır ikramı indirim toplamının içindedir; Ödenmez net satışa dahildir. İkisi de ayrıca düşülmez."],
                false));
        }

        // A missing branch name shows "—" and a missing terminal name "Tüm kasalar". The period
        // comes from the detailed report's filter.
        var header = new QuickSummaryHeader(
            ctx.BusinessName, ctx.BranchName ?? "—", ctx.TerminalName ?? "Tüm kasalar",
            detailed.Filter.TerminalId, detailed.Filter.FromUtc, detailed.Filter.ToUtc,
            ctx.Timezone, ctx.CashierName, generatedAt, userName, industry);

        return new QuickSummaryContent(header, sections);
    }

    /// Ürün adedi: adet birimlerinde miktar (QuantityMinor), diğer birimlerde satır sayısı
    /// (LineUnitsMinor); ikinci değer ürün satışları net tutarıdır.
    internal static (long Items, long SalesNetMinor) ItemTotals(
        IReadOnlyList<UnifiedBreakdownQuery.UnitQuantityRow> units)
    {
        // An empty list gives (0, 0). For example, a piece row of quantity 3000 plus a kg row with
        // 2 line units counts 3002.
        long items = units.Sum(static u => UnifiedReportFormat.IsPieceUnit(u.Unit)
            ? u.QuantityMinor
            : u.LineUnitsMinor);
        return (items, units.Sum(static u => u.NetMinor));
    }

    /// Ürün adedi ÷ fiş sayısı; minor değer 10'luk adıma yuvarlanır.
    internal static UnifiedCell ItemsPerReceipt(long itemQtyMinor, long receiptCount)
    {
        // With no receipts the cell is empty rather than dividing by zero.
        if (receiptCount == 0)
        {
            return UnifiedCell.Empty;
        }
        // The average is divided by 10, rounded with midpoints away from zero, then multiplied by
        // 10. For example, 2345 items over 2 receipts: 1172.5 / 10 = 117.25, rounded to 117,
        // giving 1170. 2350 over 2: 117.5, rounded to 118, giving 1180.
        decimal tam = Math.Round(itemQtyMinor / (decimal)receiptCount / 10m, MidpointRounding.AwayFromZero);
        return UnifiedCell.Qty((long)tam * 10L, string.Empty);
    }

    /// Adisyon-indirimlerini satışa göre gruplar; oranlı (%) indirimleri olan ve kayıt toplamı
    /// satıştaki indirimle eşleşen adisyonların oranlı indirimleri orana göre toplanır.
    /// Eşleşmeyen adisyonlar sayılır ve kırılıma katılmaz. Kalan tutar "Diğer"e gider.
    /// Diğer negatifse ya da bir dilim pozitif değilse döküm güvenilmez sayılır.
    internal static DiscountBreakdown BreakDownDiscounts(
        IReadOnlyList<UnifiedBreakdownQuery.CheckDiscountRow> rows,
        long discountTotalMinor)
    {
        int unmatchedSales = 0;
        var byPercent = new SortedDictionary<long, long>();
        // Rows are grouped per sale using ordinal string comparison of SaleId.
        foreach (var g in rows.GroupBy(static r => r.SaleId, StringComparer.Ordinal))
        {
            var discounts = g.ToList();
            // Only "Discount" rows with a positive PercentBp are bucketed. Other row types in the
            // same sale still count in the match check.
            var adj = discounts.Where(static r => r.AdjustmentType == "Discount" && r.PercentBp is > 0).ToList();
            if (adj.Count == 0)
            {
                // Sales with no percent discount are skipped without being counted as unmatched.
                // All of their discount ends up in "Other".
                continue;
            }
            // All of the sale's rows are summed and compared with the SaleDiscount on its first
            // row. For example, a 1000 percent row plus a 500 amount row match a SaleDiscount of
            // 1500.
            if (discounts.Sum(static r => r.Amount) != discounts[0].SaleDiscount)
            {
                unmatchedSales++; // kayıt ≠ satış indirimi — kırılıma katılmaz
                continue;
            }
            foreach (var r in adj)
            {
                // Amounts are added per basis-point value; GetValueOrDefault starts a new
                // percentage at 0.
                byPercent[r.PercentBp!.Value] = byPercent.GetValueOrDefault(r.PercentBp.Value) + r.Amount;
            }
        }
        // Buckets that net to zero are dropped. Other is the discount total minus the remaining
        // buckets: a total of 3000 with one 1000 bucket gives Other = 2000.
        var buckets = byPercent.Where(static kv => kv.Value != 0)
            .Select(static kv => new DiscountBucket(kv.Key, kv.Value)).ToList();
        // Diğer = indirim toplamı − oranlı dilimlerin toplamı.
        var other = discountTotalMinor - buckets.Sum(static x => x.AmountMinor);
        // The breakdown is unreliable if the buckets exceed the total (Other < 0) or if any bucket
        // is negative.
        bool reliable = other >= 0 && buckets.All(static x => x.AmountMinor > 0);
        return new DiscountBreakdown(buckets, other, reliable, unmatchedSales);
    }

    /// Yüzde etiketi: basis points → "%20" / "%1,5" (tr-TR).
    internal static string PercentLabel(long basisPoints) =>
        "%" + ((decimal)basisPoints / 100m).ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// One percent bucket: the rate in basis points and the summed amount in minor units.
    /// </summary>
    internal sealed record DiscountBucket(long PercentBp, long AmountMinor);

    /// <summary>
    /// The buckets, the remainder for "Diğer", the reliability flag and the count of unmatched
    /// sales.
    /// </summary>
    internal sealed record DiscountBreakdown(
        IReadOnlyList<DiscountBucket> Buckets,
        long OtherMinor,
        bool Reliable,
        int UnmatchedSaleCount);

    /// <summary>
    /// Dapper target for the tenant lookup. Both properties are null when the columns are null.
    /// </summary>
    private sealed class TenantIndustryRow
    {
        public string? IndustryType { get; set; }
        public string? CapabilityProfile { get; set; }
    }
}
