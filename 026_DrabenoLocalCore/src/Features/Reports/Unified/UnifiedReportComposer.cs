/*
 * Builds the unified daily report. ComposeAsync opens one connection and one transaction, runs the
 * detailed, ikram, breakdown, stock, slow-moving and optional profitability reads plus two layout
 * lookups, commits, and passes every result to Build. Build works only on those in-memory models.
 * It wraps the detailed and breakdown models in a Facts instance that works out per-method
 * payment, refund and net figures and the visibility flags once. Each section method then turns
 * those shared figures into columns, rows and notes. Requester permissions decide whether a
 * section is built, replaced by a forbidden section, or dropped. Sections are then renumbered by
 * position, KPIs come from the end-of-day summary, and a SHA-256 hash over KPIs and sections is
 * attached.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Industry;
using Drabeno.Primitives;
using Drabeno.Reporting.Export;
using static Drabeno.LocalCore.Features.Reports.Unified.UnifiedReportFormat;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// GÜNLÜK RAPORLAR — tek, birleşik rapor. Tutarlar KDV dahil nettir (iade düşülmüş); bölümler
/// ortak okuma modellerinden tek transaction içinde üretilir.
/// </summary>
public static class UnifiedReportComposer
{
    /// <summary>
    /// Written into every UnifiedReport built here, next to the header, KPIs, sections, warnings
    /// and content hash.
    /// </summary>
    public const string SchemaVersion = "1.0.0";

    /// <summary>Az satanlarda gösterilecek ürün sayısı.</summary>
    private const int SlowMoverCount = 20;

    /// <summary>En fazla listelenecek hiç satılmayan ürün sayısı.</summary>
    private const int NeverSoldListMax = 50;

    /// <summary>
    /// Prefix for the per-method sub rows that PaymentsSection lists under a payment class; each
    /// such label is this prefix followed by the method's name.
    /// </summary>
    public const string PaymentMethodRowLabelPrefix = "Yöntem: ";

    /// <summary>
    /// Reads every input inside one transaction and returns the composed report; the connection and
    /// transaction are disposed on exit. courier.settlement.view decides whether the breakdown
    /// query includes courier cash, and cost.view decides whether profitability is queried at all,
    /// so both permissions shape what is read as well as what is shown.
    /// </summary>
    public static async Task<UnifiedReport> ComposeAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock,
        UnifiedReportRequester requester, bool onlineModuleLicensed, CancellationToken ct)
    {
        using var conn = factory.Create();
        // Opened explicitly because BeginTransaction below needs an open connection.
        conn.Open();
        // On Postgres, RepeatableRead makes every query below see one snapshot, so sections read
        // at different moments stay consistent with each other; other dialects use the provider's
        // default isolation level.
        using var tx = dialect == SqlDialect.Postgres
            ? conn.BeginTransaction(System.Data.IsolationLevel.RepeatableRead)
            : conn.BeginTransaction();
        try
        {
            // Read once and shared: the stock snapshot query and the report header both receive
            // this instant, so they cannot disagree about when the report was made.
            var generatedAt = clock.GetUtcNow();

            // Tüm parçalar aynı terminal, filtre ve pencere semantiğiyle bu transaction'ın üzerinden
            // toplanır.
            var detailed = await DetailedReportComposer.RunAllAsync(
                conn, tx, dialect, scope, filter, options, clock, options.PdfRendererAvailable, ct);
            // Per-user ikram figures feed the staff rows of IkramSection; the headline ikram
            // totals come from the end-of-day summary instead.
            var ikram = await IkramQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
            // includeCourierCash ties reading courier cash rows to the courier.settlement.view
            // permission; CouriersSection builds its cash sub rows from whatever this returns.
            var b = await UnifiedBreakdownQuery.RunAsync(
                conn, tx, scope, filter, options, dialect,
                includeCourierCash: requester.Has("courier.settlement.view"), ct);
            // Stock receives generatedAt rather than the filter: it is a snapshot at report time
            // and does not depend on the selected range.
            var stock = await StockQuery.RunAsync(conn, tx, scope, options, dialect, generatedAt, ct);
            // SlowMoverCount bounds how many low sellers the query returns; SlowMovingSection
            // lists every one it gets.
            var slow = await SlowMovingQuery.RunAsync(conn, tx, scope, filter, options, dialect,
                SlowMoverCount, ct);
            // Without cost.view the query is skipped and null flows into Build, which then puts
            // the forbidden profitability section in its slot.
            var profitability = requester.Has("cost.view")
                ? await ProfitabilityQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct)
                : null;
            // Name of the terminal the request runs on (scope.TerminalId), not the filtered
            // terminal; the tenant_id condition means only a terminal of the same tenant can
            // match. When no row matches the result is null, and Build receives a dash instead.
            var sessionTerminalName = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT name FROM terminals WHERE id=@TerminalId AND tenant_id=@TenantId",
                new { scope.TerminalId, scope.TenantId }, tx,
                commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

            // The layout flags let restaurant, courier and online rows appear for this tenant even
            // when the period holds no such data.
            var layout = await LoadLayoutAsync(conn, tx, dialect, scope, options, onlineModuleLicensed, ct);

            // Committed before Build runs; Build works only on the in-memory read models, so the
            // transaction is not held open while the report is assembled.
            tx.Commit();

            return Build(detailed, ikram, b, stock, slow, profitability,
                requester, sessionTerminalName ?? "—", generatedAt, layout);
        }
        catch
        {
            // Any failure in the reads, including cancellation through ct, rolls the transaction
            // back and rethrows the original exception unchanged.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Kolon ve satır koşulları işletmenin sektör/kabiliyet profilinden, paket servis ayarlarından
    /// ve online modül lisansından okunur.
    /// </summary>
    private static async Task<UnifiedReportLayout> LoadLayoutAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, ReportsOptions options, bool onlineModuleLicensed, CancellationToken ct)
    {
        // Returns null when the tenant row is missing; the null-conditional reads below then pass
        // nulls to UsesRestaurantChecks.
        var tenant = await conn.QuerySingleOrDefaultAsync<TenantSectorRow>(new CommandDefinition(
            "SELECT industry_type AS IndustryType, capability_profile AS CapabilityProfile " +
            "FROM tenants WHERE id=@TenantId",
            new { scope.TenantId }, tx, commandTimeout: options.QueryTimeoutSeconds,
            cancellationToken: ct));
        // Yields 1 when the branch has dispatch enabled in courier_settings or retail package
        // service enabled in any pos_terminal_settings row of that tenant and branch, and 0
        // otherwise. Each boolean column goes through dialect.BoolAsInt so that the same =1
        // comparison is emitted for every SQL dialect.
        var packageService = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM courier_settings" +
            "                          WHERE tenant_id=@TenantId AND branch_id=@BranchId AND " +
            dialect.BoolAsInt("dispatch_enabled") + "=1)" +
            "              OR EXISTS (SELECT 1 FROM pos_terminal_settings" +
            "                          WHERE tenant_id=@TenantId AND branch_id=@BranchId AND " +
            dialect.BoolAsInt("retail_package_service_enabled") + "=1)" +
            "            THEN 1 ELSE 0 END",
            new { scope.TenantId, scope.BranchId }, tx,
            commandTimeout: options.QueryTimeoutSeconds, cancellationToken: ct));

        // These three flags only switch rows on: Facts also shows restaurant, courier and online
        // content whenever the data itself contains such records.
        return new UnifiedReportLayout(
            TenantCapabilities.UsesRestaurantChecks(tenant?.IndustryType, tenant?.CapabilityProfile),
            packageService == 1,
            onlineModuleLicensed);
    }

    /// <summary>
    /// Saf birleştirme (deterministik, testlenebilir): okuma modellerini tek rapora indirger.
    /// KPI'lar özetten, bölümler dökümden.
    /// </summary>
    internal static UnifiedReport Build(
        DetailedReportReadModel detailed, IkramReadModel ikram, UnifiedBreakdownQuery.Result b,
        StockReadModel stock, SlowMovingReadModel slow, ProfitabilityReadModel? profitability,
        UnifiedReportRequester requester, string sessionTerminalName,
        DateTimeOffset generatedAt, UnifiedReportLayout? layout = null)
    {
        var ctx = detailed.Context;
        var eod = detailed.EndOfDay;
        // Resolves the tenant time zone once; expense times, shift times and hourly buckets all
        // convert from UTC to this zone.
        var zone = ReportTime.Resolve(ctx.Timezone);
        // layout is optional; null falls back to UnifiedReportLayout.Full here, and Facts applies
        // the same fallback.
        var f = new Facts(detailed, b, layout ?? UnifiedReportLayout.Full);

        // List order is display order. A null entry is dropped: couriers when Facts.ShowCouriers
        // is false, online when Facts.ShowOnline is false. A missing permission keeps the slot but
        // inserts the UnifiedReportAccess.ForbiddenSection result instead. Profitability is
        // forbidden whenever it was not loaded, and ComposeAsync ties loading it to cost.view.
        var candidates = new List<UnifiedSection?>
        {
            SalesSection(f), GeneralSection(f), PaymentsSection(f), StaffSalesSection(f),
            StaffCollectionsSection(f), CollectionSourcesSection(f), GroupsSection(f),
            f.ShowCouriers ? CouriersSection(f, requester) : null,
            ChannelsSection(f),
            requester.Has("gider.view")
                ? ExpensesSection(f, zone)
                : UnifiedReportAccess.ForbiddenSection(10, "expenses", "MASRAFLAR", "finance", "gider.view"),
            ProductsSection(f), VatSection(f), CashSection(f, zone), ReturnsCancelsSection(f),
            IkramSection(f, ikram), CariSection(f), HourlySection(f, zone),
            !f.ShowOnline
                ? null
                : requester.Has("online.report.view")
                    ? OnlineSection(f)
                    : UnifiedReportAccess.ForbiddenSection(
                        18, "online", "ONLINE PLATFORMLAR", "sales", "online.report.view"),
            StockSection(stock, requester), SlowMovingSection(slow),
            profitability is not null
                ? ProfitabilitySection(profitability)
                : UnifiedReportAccess.ForbiddenSection(
                    21, "profitability", "KÂRLILIK", "finance", "cost.view"),
            ControlSection(f),
        };
        // OfType removes the nulls, then each section is renumbered by its position, overriding
        // the number given to Section. Example: with couriers dropped, channels becomes 8 instead
        // of 9 and every later section moves down by one; with couriers and online both dropped,
        // control becomes 20 instead of 22.
        var sections = candidates
            .OfType<UnifiedSection>()
            .Select((s, i) => s with { Number = i + 1 }).ToList();

        // All eight KPIs are always present in this fixed order. Most come straight from the
        // end-of-day summary. totalCollection instead repeats the TOPLAM TAHSİLAT figure of
        // PaymentsSection: sales collection net plus cash and card current-account collections.
        // That way the KPI and the section always agree. Only totalExpense changes form: without
        // gider.view it becomes a forbidden KPI with a null value.
        var kpis = new List<UnifiedKpi>
        {
            Kpi("grossSales", "Brüt Satış", "money", eod.GrossSalesMinor,
                "İndirim ve iade öncesi, KDV dahil satış: Σ(fiş toplamı + indirim). " +
                "İptal edilen satışlar dahil değildir."),
            Kpi("netSales", "Net Satış", "money", eod.NetSalesMinor,
                "Brüt − indirim (satır + dağıtılmış fiş indirimi; ikram dahil) − dönemde yapılan iade. " +
                "KDV dahildir. Ödenmez net satışa dahildir. Dönemde satış yoksa eksi olabilir."),
            Kpi("totalCollection", "Toplam Tahsilat", "money",
                f.SalesCollectionNet + f.CariCashCollection + f.CariCardCollection,
                "Satış tahsilatı (nakit/kart/yemek kartı/hediye çeki, para üstü ve iadeler düşülmüş) + " +
                "cari tahsilat. Veresiye ve Ödenmez tahsilat değildir."),
            requester.Has("gider.view")
                ? Kpi("totalExpense", "Toplam Masraf", "money", detailed.Expense.TotalExpenseMinor,
                    "Dönemdeki aktif gider kayıtları (tüm ödeme türleri). Satıştan düşülmez; " +
                    "kasa çıkışı masraf sayılmaz.")
                : new UnifiedKpi("totalExpense", "Toplam Masraf", "money",
                    "forbidden", null, "Bu göstergeyi görme yetkiniz yok (gider.view)."),
            f.ShowRestaurantRows
                ? Kpi("receiptCount", "Fiş / Adisyon", "count", eod.ReceiptCount,
                    "Dönemde tamamlanan satış fişi sayısı (kapanan adisyonlar dahil; iade edilenler dahil, iptaller hariç).")
                : Kpi("receiptCount", "Fiş", "count", eod.ReceiptCount,
                    "Dönemde tamamlanan satış fişi sayısı (iade edilenler dahil, iptaller hariç)."),
            Kpi("averageBasket", "Ortalama Fiş", "money", eod.AverageBasketMinor,
                "Net satış ÷ iade edilmemiş fiş sayısı."),
            Kpi("returns", "İade", "money", eod.ReturnTotalMinor,
                "Dönemde YAPILAN gerçek iade tutarı (tam + kısmi + hızlı iade). İade, iadenin yapıldığı " +
                "tarihe yazılır; orijinal satış başka günde olabilir."),
            Kpi("discounts", "İndirim", "money", eod.DiscountTotalMinor,
                "Satır indirimi + satırlara dağıtılmış fiş indirimi; satır ikramı bunun içindedir (çift düşülmez)."),
        };

        // ScopeTerminalName describes the filter (no terminal means all registers), while
        // GeneratedOnTerminalName is the session terminal read in ComposeAsync; the two differ
        // when one register reports on another one or on all of them.
        var header = new UnifiedReportHeader(
            BusinessName: ctx.BusinessName, BranchName: ctx.BranchName ?? "—",
            ScopeTerminalName: ctx.TerminalName ?? "Tüm kasalar", ScopeTerminalId: detailed.Filter.TerminalId,
            GeneratedOnTerminalName: sessionTerminalName, GeneratedByUserName: requester.UserName,
            GeneratedAtUtc: generatedAt, FromUtc: detailed.Filter.FromUtc, ToUtc: detailed.Filter.ToUtc,
            Timezone: ctx.Timezone, CashierFilterId: detailed.Filter.CashierId,
            CashierFilterName: ctx.CashierName, ShiftLabel: requester.ShiftLabel,
            DataSource: ctx.DataSource, CurrencyCode: ctx.CurrencyCode,
            UnsyncedRecordCount: detailed.Reconciliation.UnsyncedRecordCount);

        // A new list is built, so adding the shift warning below leaves the context's own warning
        // list untouched.
        var warnings = ctx.Warnings.ToList();
        // Raised only when the breakdown holds at least one restaurant check sale and no shift
        // filter is set; the check-sale test runs over all breakdown rows, not only rows inside
        // the window.
        if (b.Sales.Any(s => s.CheckId is not null) && detailed.Filter.ShiftId is null)
        {
            warnings.Add(new ReportWarning(
                "RESTAURANT_SALES_NOT_LINKED_TO_SHIFT",
                "Restoran adisyon satışları vardiyaya bağlanmaz; vardiya seçimi bu raporda vardiyanın " +
                "saat aralığı olarak uygulanır, vardiya nakit sayımına adisyon nakdi girmez."));
        }

        // Hashed after renumbering, so section numbers are part of the hash while the header,
        // warnings and generation time are not.
        var hash = ContentHash(kpis, sections);
        return new UnifiedReport(string.Empty, SchemaVersion, header, kpis, sections, warnings, hash);
    }

    /// <summary>
    /// İçerik hash'i yalnız kpis+sections üzerinden hesaplanır; üretim zamanı ve diğer metadata
    /// hash'i değiştirmez.
    /// </summary>
    internal static string ContentHash(
        IReadOnlyList<UnifiedKpi> kpis, IReadOnlyList<UnifiedSection> sections)
    {
        // The anonymous object's property names become the JSON keys; any change to
        // UnifiedReportJson.Options or to the shape of KPIs and sections therefore changes every
        // hash.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new { kpis, sections }, UnifiedReportJson.Options);
        // Returns the SHA-256 digest as 64 upper-case hexadecimal characters; equal KPI and
        // section content always gives the same hash.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Shared by SalesSection and ControlSection so the external-card info row reads the same in
    /// both; the count is placed in the label as given, e.g. 3 gives "(3 adet)".
    /// </summary>
    internal static string ExternalCardAsCashLabel(long count) =>
        $"Z'de nakit görünen harici kart ({count} adet)";

    /// <summary>
    /// SATIŞLAR — tüm tutarlar KDV dahil net (iade düşülmüş). Satır ikramı indirimin içindedir.
    /// </summary>
    private static UnifiedSection SalesSection(Facts f)
    {
        var eod = f.Eod;
        // VAT amount and taxable base are summed from the rate breakdown, so these two rows always
        // match the totals row of VatSection.
        var vatAmount = eod.VatBreakdown.Sum(v => v.VatAmountMinor);
        var vatNet = eod.VatBreakdown.Sum(v => v.TaxableAmountMinor);

        // Discounts and returns are negated so the column reads as a calculation from gross down
        // to net; the ikram line sub row sits between them and is also negative because it is
        // already part of the discounts.
        var rows = new List<UnifiedRow>
        {
            Row("item", "Brüt Satış", UnifiedCell.Money(eod.GrossSalesMinor)),
            Row("item", "İndirimler", UnifiedCell.Money(-eod.DiscountTotalMinor)),
        };
        // Skipped when zero, so a period without line ikram shows no "dahil" row.
        if (eod.IkramLineTotalMinor != 0)
            rows.Add(Row("sub", "dahil: Satır ikramı", UnifiedCell.Money(-eod.IkramLineTotalMinor)));
        rows.AddRange(
        [
            Row("item", "İadeler", UnifiedCell.Money(-eod.ReturnTotalMinor)),
            Row("total", "NET SATIŞ (KDV dahil)", UnifiedCell.Money(eod.NetSalesMinor)),
            Row("item", "KDV", UnifiedCell.Money(vatAmount)),
            Row("item", "KDV Hariç Net (Matrah)", UnifiedCell.Money(vatNet)),
        ]);
        // The info rows carry positive amounts and stand outside the gross-to-net calculation;
        // each appears only when its count or amount is non-zero.
        if (eod.IkramPaymentTotalMinor != 0)
            rows.Add(Row("info", "Ödenmez (net satışa dahil, tahsil edilmedi)",
                UnifiedCell.Money(eod.IkramPaymentTotalMinor)));
        if (eod.UnfiscalizedSalesCount > 0)
            rows.Add(Row("info",
                $"Mali fişi kesilmemiş satış ({eod.UnfiscalizedSalesCount})",
                UnifiedCell.Money(eod.UnfiscalizedSalesTotalMinor)));
        if (eod.ExternalCardAsCashCount > 0)
            rows.Add(Row("info", ExternalCardAsCashLabel(eod.ExternalCardAsCashCount),
                UnifiedCell.Money(eod.ExternalCardAsCashTotalMinor)));
        if (eod.OkcDisiNotRequiredCount > 0)
            rows.Add(Row("info", OkcDisiNotRequiredLabel(eod.OkcDisiNotRequiredCount),
                UnifiedCell.Money(eod.OkcDisiNotRequiredTotalMinor)));
        if (eod.OkcDisiIkramCount > 0)
            rows.Add(Row("info", OkcDisiIkramLabel(eod.OkcDisiIkramCount),
                UnifiedCell.Money(eod.OkcDisiIkramTotalMinor)));

        var notes = new List<string>
        {
            "Fiş indirimi satırlara dağıtılarak saklanır; indirim toplamı satır ve fiş indirimini birlikte, bir kez içerir.",
            "İptal edilen satışlar ciroya girmez (bkz. İade ve İptaller). Masraflar ve tahsilatlar satıştan düşülmez.",
        };
        // Each conditional note pairs with one conditional info row above and uses the same count
        // test, so a note never appears without its row.
        if (eod.UnfiscalizedSalesCount > 0)
            notes.Add("Mali fişi kesilmemiş satış ciroya dahildir; cihazın Z raporu ile POS cirosu arasındaki farkı açıklar.");
        if (eod.ExternalCardAsCashCount > 0)
            notes.Add("Z'de nakit görünen harici kart POS'ta kart tahsilatıdır; yazarkasa Z raporunda nakit fazla / kart eksik görünür (geçici Hugin ayarı).");
        if (eod.OkcDisiNotRequiredCount > 0 || eod.OkcDisiIkramCount > 0)
            notes.Add("ÖKC dışı yöntemle alınan tahsilat ciroya ve ödeme kırılımına dahildir; yazarkasa Z raporunda ya hiç yoktur ya da ikram olarak görünür.");

        // Marked empty only when there are neither completed receipts nor cancelled sales; a
        // period with nothing but cancellations still shows its rows.
        return Section("sales", 1, "SATIŞLAR", "sales",
            Cols(("label", "İşlem", "text"), ("amount", "Tutar", "money")),
            rows, notes,
            eod.ReceiptCount == 0 && eod.CancelledSaleCount == 0);
    }

    /// <summary>
    /// ÖKC dışı tahsilatın Kontrol ve Satışlar satırlarında aynı etiketle görünmesi için tek kaynak.
    /// </summary>
    internal static string OkcDisiNotRequiredLabel(long count) => $"ÖKC'ye gönderilmeyen satış ({count})";
    /// <summary>
    /// Companion label to OkcDisiNotRequiredLabel, used by the same two sections.
    /// </summary>
    internal static string OkcDisiIkramLabel(long count) => $"ÖKC'de ikram basılan tahsilat ({count})";

    /// <summary>
    /// GENEL BİLGİLER — fiş sayısı, müşteri sayısı, kişi başı, ikram, Ödenmez, iptaller, açık
    /// adisyon, açık vardiya.
    /// </summary>
    private static UnifiedSection GeneralSection(Facts f)
    {
        var eod = f.Eod;
        // Used only to choose the "no check sale" note below; it counts check sales anywhere in
        // the breakdown, in or out of the window.
        var sales = f.B.Sales.Where(s => s.CheckId is not null).ToList(); // restoran adisyon satışları
        var guests = f.Guests;
        // Voided lines with lifecycle status Cancelled count as whole-check cancellations; every
        // other status counts as an individual line void. ReturnsCancelsSection splits them the
        // same way.
        var voidedLines = f.B.VoidedLines.Where(v => v.LifecycleStatus == "Cancelled").ToList();
        var voidedLinesActive = f.B.VoidedLines.Where(v => v.LifecycleStatus != "Cancelled").ToList();
        // True either from the layout or because restaurant data (check sales, voided lines, open
        // checks) is present; see the Facts constructor.
        var restaurant = f.ShowRestaurantRows;

        var rows = new List<UnifiedRow>
        {
            Row("item", restaurant ? "Fiş / Adisyon sayısı" : "Fiş sayısı", UnifiedCell.Count(eod.ReceiptCount)),
            Row("item", "İade edilen fiş", UnifiedCell.Count(eod.ReturnedReceiptCount)),
            Row("item", "Ciro / Fiş (ortalama)", UnifiedCell.Money(eod.AverageBasketMinor)),
        };
        // Kişi sayısı yalnız restoran adisyonlarında anlamlıdır.
        if (f.HasRestaurantSalesInWindow)
        {
            // Guest rows depend on check sales inside the window; the per-guest row is added only
            // for a positive guest count, avoiding a division by zero.
            rows.Add(Row("item", "Müşteri (kişi) sayısı", UnifiedCell.Count(guests)));
            // Divides RestaurantNet, which also includes check-sale rows outside the window, by
            // guests counted inside it, rounding through Divide. Example: 12,002 over 4 guests
            // gives 3,001.
            if (guests > 0)
                rows.Add(Row("sub", "Kişi başı (adisyon)",
                    UnifiedCell.Money(Divide(f.RestaurantNet, guests))));
        }
        else if (restaurant)
        {
            // The layout says restaurant but no check sale falls in the window, so the row stays
            // with an empty cell rather than showing 0.
            rows.Add(Row("item", "Müşteri (kişi) sayısı", UnifiedCell.Empty));
        }
        // Both ikram rows and the cancellation row are always present, with zero amounts when
        // nothing happened.
        rows.AddRange(
        [
            Row("item", $"Satır ikramı ({eod.IkramLineCount} satır)", UnifiedCell.Money(eod.IkramLineTotalMinor)),
            Row("item", $"Fiş ikramı / Ödenmez ({eod.IkramPaymentCount})",
                UnifiedCell.Money(eod.IkramPaymentTotalMinor)),
            Row("item", $"Fiş iptali ({eod.CancelledSaleCount} satış)",
                UnifiedCell.Money(eod.CancelledTotalMinor)),
        ]);
        // The check-cancellation count is the number of distinct CheckIds among Cancelled voided
        // lines, and the amount sums all their line totals. Example: three voided lines from two
        // checks give a count of 2.
        if (restaurant)
            rows.AddRange(
            [
                Row("item", $"Adisyon iptali ({voidedLines.Select(v => v.CheckId).Distinct(StringComparer.Ordinal).Count()})",
                    UnifiedCell.Money(voidedLines.Sum(v => v.LineTotal))),
                Row("item", $"Satır iptali ({voidedLinesActive.Count} satır)",
                    UnifiedCell.Money(voidedLinesActive.Sum(v => v.LineTotal))),
            ]);
        // Open checks reflect report time, not the window. The second row is the unpaid remainder,
        // e.g. a 500 check with 200 paid adds 300.
        if (f.B.OpenChecks.Count > 0)
        {
            rows.Add(Row("info", $"Açık adisyon (rapor anında, {f.B.OpenChecks.Count})",
                UnifiedCell.Money(f.B.OpenChecks.Sum(c => c.GrandTotal))));
            rows.Add(Row("info", "  bekleyen (ödenmemiş) tutar",
                UnifiedCell.Money(f.B.OpenChecks.Sum(c => c.GrandTotal - c.PaidTotal))));
        }
        // Shown only when at least one shift is still open.
        if (eod.OpenShiftCount > 0)
            rows.Add(Row("info", "Açık vardiya", UnifiedCell.Count(eod.OpenShiftCount)));

        var notes = new List<string>
        {
            "Satır ikramı indirimin içindedir; Ödenmez net satışa dahildir — ikisi de ayrıca gösterilir, tekrar düşülmez.",
        };
        // The restaurant notes follow the same flag as the restaurant rows.
        if (restaurant)
        {
            notes.Add("Satır/adisyon iptali yalnız restoran adisyonlarında kayıtlıdır (iptal anına göre); perakende sepetten satır silme kaydı tutulmaz.");
            notes.Add("Açık adisyonlar henüz satış değildir; tahsilat ve ciroya girmez.");
            if (sales.Count == 0) notes.Add("Kişi sayısı yalnız restoran adisyonlarında tutulur; bu dönemde adisyon satışı yok.");
        }

        // Never marked empty: the base rows are always present, even when every count is zero.
        return Section("general", 2, "GENEL BİLGİLER", "operations",
            Cols(("label", "Bilgi", "text"), ("value", "Değer", "value")),
            rows, notes, false);
    }

    /// <summary>
    /// TAHSİLATLAR — ödeme sınıfı başına net tahsilat; iade varsa satış tahsilatı ve iade ayrı
    /// gösterilir. Kasada seçilen ödeme yöntemleri sınıfın altında listelenir
    /// (bkz. <see cref="PaymentMethodBreakdown"/>). Cari tahsilat satış tahsilatı değildir.
    /// </summary>
    internal static UnifiedSection PaymentsSection(Facts f)
    {
        // Same total as the totalCollection KPI; it is the divisor for every % cell in this
        // section.
        var total = f.SalesCollectionNet + f.CariCashCollection + f.CariCardCollection;

        var rows = new List<UnifiedRow>();
        // Facts.Methods lists CASH, CARD, MEAL_CARD and GIFT first and any other code after them
        // in ordinal order; CREDIT and IKRAM are filtered out here and appear only as info rows
        // below the total.
        foreach (var method in f.Methods.Where(Facts.IsCollection))
        {
            // Net is payments minus refunds for the method, so it can be negative when refunds
            // outweigh sales on that method; Pct still divides by the overall total.
            var net = f.NetOf(method);
            rows.Add(Row("item", PaymentTypeNames.DisplayName(method),
                Pct(net, total), UnifiedCell.Money(net)));
            // The gross and refund sub rows appear only when the method had refunds. Example: CASH
            // payments of 10,000 and refunds of 1,500 give an item row of 8,500 with sub rows of
            // 10,000 and -1,500.
            var refund = f.RefundByMethod.GetValueOrDefault(method);
            if (refund != 0)
            {
                rows.Add(Row("sub", "satış tahsilatı", UnifiedCell.Empty,
                    UnifiedCell.Money(f.GrossByMethod.GetValueOrDefault(method))));
                rows.Add(Row("sub", "iade", UnifiedCell.Empty, UnifiedCell.Money(-refund)));
            }
            // The per-method breakdown from Facts.MethodsByClass is listed under the class only
            // when PaymentMethodBreakdown.ShouldShow accepts it; each method gets its own share of
            // the total.
            var subtypes = f.MethodsByClass.GetValueOrDefault(method);
            if (PaymentMethodBreakdown.ShouldShow(method, subtypes))
            {
                foreach (var item in subtypes!)
                    rows.Add(Row("sub", PaymentMethodRowLabelPrefix + item.Name,
                        Pct(item.AmountMinor, total), UnifiedCell.Money(item.AmountMinor)));
            }
        }
        // The subtotal is SalesCollectionNet, the sum of NetOf over the collection methods, so it
        // equals the item rows listed above.
        rows.Add(Row("subtotal", "SATIŞ TAHSİLATI",
            Pct(f.SalesCollectionNet, total), UnifiedCell.Money(f.SalesCollectionNet)));
        // Current-account collections get a row only when non-zero, but they are always part of
        // the total.
        if (f.CariCashCollection != 0)
            rows.Add(Row("item", "Cari tahsilat — Nakit",
                Pct(f.CariCashCollection, total), UnifiedCell.Money(f.CariCashCollection)));
        if (f.CariCardCollection != 0)
            rows.Add(Row("item", "Cari tahsilat — Kart",
                Pct(f.CariCardCollection, total), UnifiedCell.Money(f.CariCardCollection)));
        // Pct(total, total) gives 10,000 basis points (100%) for a positive total and an empty
        // cell otherwise.
        rows.Add(Row("total", "TOPLAM TAHSİLAT",
            Pct(total, total), UnifiedCell.Money(total)));

        // NetOf also works for non-collection methods: veresiye and Ödenmez are payments minus
        // refunds on CREDIT and IKRAM, and they stay outside TOPLAM TAHSİLAT.
        var credit = f.NetOf("CREDIT");
        var ikram = f.NetOf("IKRAM");
        if (credit != 0)
            rows.Add(Row("info", "Veresiye (cariye borç — tahsilat değil)", UnifiedCell.Empty, UnifiedCell.Money(credit)));
        if (ikram != 0)
            rows.Add(Row("info", "Ödenmez (tahsil edilmedi)", UnifiedCell.Empty, UnifiedCell.Money(ikram)));

        var notes = new List<string>
        {
            "Tutarlar para üstü düşülmüş nettir; iadeler iade edilen ödeme türünden düşülür.",
            "% sütunu, yöntemin TOPLAM TAHSİLAT içindeki payıdır.",
            "Cari tahsilat geçmiş borç ödemesidir; satış değildir. Veresiye satış ve Ödenmez tahsilata dahil edilmez.",
            "Kasada seçilen ödeme yöntemi (ör. Multinet) sınıfın altında ayrı satırda görünür; yöntem seçilmeyen ödemeler sınıfın kendi adıyla yazılır.",
        };

        // Empty only when no payment or refund method appeared and there were no current-account
        // collections.
        return Section("payments", 3, "TAHSİLATLAR", "finance",
            Cols(("label", "İşlem", "text"), ("pct", "%", "pct"), ("amount", "Tutar", "money")),
            rows, notes, f.Methods.Count == 0 && f.CariCashCollection == 0 && f.CariCardCollection == 0);
    }

    /// <summary>
    /// PERSONEL SATIŞLARI — satışı fiilen yapan kişi: adisyon satışında adisyonun garsonu, diğer
    /// satışlarda satışı kaydeden kullanıcı. Toplamı net satışa eşittir.
    /// </summary>
    private static UnifiedSection StaffSalesSection(Facts f)
    {
        // A check sale with a staff user is credited to that staff member; any other sale goes to
        // the recording user. A missing name falls back to the id, and grouping uses the (id,
        // name) pair. Count covers only in-window sales, NonReturned counts sales flagged
        // CountsForAverage, Net sums every row including rows outside the window, and tips come
        // only from in-window sales. Rows are ordered by net descending, then by name.
        var groups = f.B.Sales
            .GroupBy(s => s.CheckId is not null && s.StaffUserId is not null
                ? (Id: s.StaffUserId!, Name: s.StaffName ?? s.StaffUserId!)
                : (Id: s.UserId, Name: s.UserName ?? s.UserId))
            .Select(g => (Name: g.Key.Name, Count: g.Count(s => s.InWindow == 1), NonReturned: g.Count(s => s.CountsForAverage),
                Net: g.Sum(s => s.NetMinor), Tips: g.Where(s => s.InWindow == 1).Sum(s => s.TipAmount ?? 0)))
            .OrderByDescending(x => x.Net).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
        // Equals the sum of NetMinor over all breakdown sales, the figure ControlSection compares
        // with net sales.
        var total = groups.Sum(g => g.Net);

        var rows = new List<UnifiedRow>();
        foreach (var g in groups)
        {
            rows.Add(Row("item", g.Name, UnifiedCell.Count(g.Count),
                Pct(g.Net, total), UnifiedCell.Money(g.Net)));
            // The average divides Net by NonReturned through Divide, e.g. 30,000 net over 4
            // non-returned sales gives 7,500; it is skipped when no sale counts.
            if (g.NonReturned > 0)
                rows.Add(Row("sub", "ortalama fiş", UnifiedCell.Empty, UnifiedCell.Empty, UnifiedCell.Money(Divide(g.Net, g.NonReturned))));
            // Tips are shown for information only and are not part of Net.
            if (g.Tips != 0)
                rows.Add(Row("sub", "bahşiş (bilgi, ciroya dahil değil)", UnifiedCell.Empty, UnifiedCell.Empty, UnifiedCell.Money(g.Tips)));
        }
        // The count total sums the in-window counts of all groups.
        rows.Add(Row("total", "TOPLAM", UnifiedCell.Count(groups.Sum(g => g.Count)), Pct(total, total), UnifiedCell.Money(total)));

        var notes = new List<string>
        {
            "Satışı yapan personel: adisyon satışında adisyonun garsonu (atanmamışsa adisyonu açan), " +
                "diğer satışlarda satışı kaydeden kullanıcı. Her satış tek personele yazılır.",
            "Tutar net satıştır (dönemde yapılan iade, iade edilen satışın personelinden düşülür; fişsiz " +
                "iade iadeyi yapandan); toplam, Satışlar bölümündeki net satışa eşittir.",
            "Personel satışı ile personel tahsilatı ayrı kavramlardır (bkz. Personel Tahsilatları).",
        };

        // Empty when the breakdown contains no sales at all.
        return Section("staffSales", 4, "PERSONEL SATIŞLARI", "sales",
            Cols(("label", "Personel", "text"), ("count", "Fiş", "count"), ("pct", "% Ciro", "pct"), ("amount", "Satış", "money")),
            rows, notes, groups.Count == 0);
    }

    /// <summary>
    /// PERSONEL TAHSİLATLARI — tahsil eden kişi: adisyon ödemesini alan kişi (restoran), diğer
    /// satışlarda satışı kaydeden kullanıcı; iade, iadeyi yapan personelden düşülür.
    /// </summary>
    private static UnifiedSection StaffCollectionsSection(Facts f)
    {
        // Accumulator keyed by (staff id, name); each entry maps a method code, compared
        // ordinally, to a pair of collected In and refunded Out amounts.
        var collected = new Dictionary<(string? Id, string Name), Dictionary<string, (long In, long Out)>>();
        // (satış, yöntem) başına adisyon ödeme kayıtlarının toplamı satış ödemesine eşitse tutar
        // ödemeyi alan personele, değilse satışı kaydeden kullanıcıya yazılır.
        var checkPaidByKey = f.B.CheckPayments
            .GroupBy(c => (c.SaleId, c.Method))
            .ToDictionary(g => g.Key, g => g.ToList());
        // Counts (sale, method) groups whose check payment records did not add up to the payment
        // net; it drives the closing note.
        int unmatchedChecks = 0;

        // Adds both amounts for a person and method, creating the inner dictionary the first time
        // that person appears.
        void Add(string? id, string name, string method, long inAmount, long outAmount)
        {
            if (!collected.TryGetValue((id, name), out var byMethod))
                collected[(id, name)] = byMethod = new Dictionary<string, (long In, long Out)>(StringComparer.Ordinal);
            var cur = byMethod.GetValueOrDefault(method);
            byMethod[method] = (cur.In + inAmount, cur.Out + outAmount);
        }

        // Payments are grouped per (sale, method), and only collection methods count. Example:
        // cash legs of 300 and 200 on one sale net to 500. If check payments by two waiters apply
        // 300 and 200, each waiter is credited with their share. If they apply 450 in total, all
        // 500 goes to the sale's recording user and unmatchedChecks rises by one.
        foreach (var payments in f.B.Payments.Where(p => Facts.IsCollection(p.Method)).GroupBy(p => (p.SaleId, p.Method)))
        {
            var net = payments.Sum(p => p.NetAmount);
            // Payments whose sale is not in the breakdown are skipped; StaffCollectionTotal and
            // SourcesTotal skip them the same way, so the control checks compare like with like.
            if (!f.SaleById.TryGetValue(payments.Key.SaleId, out var sale)) continue;
            if (checkPaidByKey.TryGetValue(payments.Key, out var checkRows)
                && checkRows.Sum(t => t.AppliedAmount) == net)
            {
                foreach (var c in checkRows)
                    Add(c.UserId, c.UserName ?? c.UserId, payments.Key.Method, c.AppliedAmount, 0);
                continue;
            }
            // With no check records for the key, checkRows is null: the group goes to the
            // recording user without counting as unmatched.
            if (checkRows is not null) unmatchedChecks++;
            Add(sale.UserId, sale.UserName ?? sale.UserId, payments.Key.Method, net, 0);
        }
        // Refunds on collection methods are charged as Out to the person who made the refund,
        // whoever sold or collected the original sale.
        foreach (var r in f.B.RefundPayments.Where(r => Facts.IsCollection(r.Method)))
            Add(r.UserId, r.UserName ?? r.UserId, r.Method, 0, r.Amount);

        // A person's total is In minus Out across all methods; people are ordered by that total
        // descending, then by name.
        var groups = collected
            .Select(kv => (kv.Key.Name, Methods: kv.Value, Total: kv.Value.Values.Sum(v => v.In - v.Out)))
            .OrderByDescending(x => x.Total).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();

        var rows = new List<UnifiedRow>();
        foreach (var g in groups)
        {
            rows.Add(Row("subtotal", g.Name, UnifiedCell.Money(g.Total)));
            // Methods known to MethodOrder come first in that order, unknown ones after them in
            // ordinal order; a method gets an In row and a separate negative iade row, each only
            // when its amount is non-zero.
            foreach (var (method, (inAmt, outAmt)) in g.Methods.OrderBy(m => Array.IndexOf(MethodOrder, m.Key) < 0 ? MethodOrder.Length : Array.IndexOf(MethodOrder, m.Key)).ThenBy(m => m.Key, StringComparer.Ordinal))
            {
                if (inAmt != 0) rows.Add(Row("sub", PaymentTypeNames.DisplayName(method), UnifiedCell.Money(inAmt)));
                if (outAmt != 0) rows.Add(Row("sub", PaymentTypeNames.DisplayName(method) + " iade", UnifiedCell.Money(-outAmt)));
            }
        }
        // Matched check payments add up exactly to the payment net, so this total equals
        // collection payments of known sales minus collection refunds, which is
        // StaffCollectionTotal.
        var total = groups.Sum(g => g.Total);
        rows.Add(Row("total", "TOPLAM", UnifiedCell.Money(total)));

        var notes = new List<string>
        {
            "Tahsil eden personel: adisyon ödemesini alan kişi (restoran), diğer satışlarda satışı " +
                "kaydeden kullanıcı. İade, iadeyi yapan personelden düşülür.",
            "Toplam, Tahsilatlar bölümündeki SATIŞ TAHSİLATI ile eşittir; veresiye, Ödenmez ve cari tahsilat burada yer almaz.",
        };
        if (unmatchedChecks > 0)
            notes.Add($"{unmatchedChecks} ödemede adisyon ödeme kaydı satış ödemesiyle eşleşmedi; tutar satışı kapatan personele yazıldı.");

        return Section("staffCollections", 5, "PERSONEL TAHSİLATLARI", "finance",
            Cols(("label", "Personel / Ödeme", "text"), ("amount", "Tutar", "money")),
            rows, notes, groups.Count == 0);
    }

    /// <summary>
    /// TAHSİLAT KAYNAKLARI — satış tahsilatının kasaya (terminal) göre dağılımı; harici POS ile
    /// alınan kart ödemesi ayrıca gösterilir. Platformun tahsil ettiği online tutar bilgi amaçlı
    /// satırdır, toplama eklenmez.
    /// </summary>
    private static UnifiedSection CollectionSourcesSection(Facts f)
    {
        // Per terminal id: display name, net collected, and the part collected on an external card
        // terminal. Sales count under the sale's terminal and refunds under the refund's terminal,
        // so a refund made at another register lowers that register.
        var bySource = new Dictionary<string, (string Name, long Amount, long ExternalOut)>(StringComparer.Ordinal);
        foreach (var p in f.B.Payments.Where(p => Facts.IsCollection(p.Method)))
        {
            if (!f.SaleById.TryGetValue(p.SaleId, out var sale)) continue;
            // GetValueOrDefault seeds a terminal seen for the first time with its name (or its id
            // when unnamed) and zero amounts.
            var cur = bySource.GetValueOrDefault(sale.TerminalId, (sale.TerminalName ?? sale.TerminalId, 0, 0));
            // Payments with ExternallyCollected equal to 1 stay in Amount and are also added to
            // ExternalOut, which drives the "dahil" sub row.
            bySource[sale.TerminalId] = (cur.Name, cur.Amount + p.NetAmount,
                cur.ExternalOut + (p.ExternallyCollected == 1 ? p.NetAmount : 0));
        }
        foreach (var r in f.B.RefundPayments.Where(r => Facts.IsCollection(r.Method)))
        {
            var cur = bySource.GetValueOrDefault(r.TerminalId, (r.TerminalName ?? r.TerminalId, 0, 0));
            // Refunds lower only Amount; ExternalOut is left unchanged.
            bySource[r.TerminalId] = (cur.Name, cur.Amount - r.Amount, cur.ExternalOut);
        }
        // Same rule as SourcesTotal, which ControlSection compares with SalesCollectionNet.
        var total = bySource.Values.Sum(v => v.Amount);

        var rows = new List<UnifiedRow>();
        // Terminals are ordered by amount descending, then by name, so ties order the same way on
        // every run.
        foreach (var (_, v) in bySource.OrderByDescending(x => x.Value.Amount).ThenBy(x => x.Value.Name, StringComparer.Ordinal))
        {
            rows.Add(Row("item", "Kasa: " + v.Name, Pct(v.Amount, total), UnifiedCell.Money(v.Amount)));
            if (v.ExternalOut != 0)
                rows.Add(Row("sub", "dahil: ÖKC dışı kart (harici POS)", UnifiedCell.Empty, UnifiedCell.Money(v.ExternalOut)));
        }
        rows.Add(Row("total", "TOPLAM (= satış tahsilatı)", Pct(total, total), UnifiedCell.Money(total)));

        // Platform-prepaid sales are grouped by channel display name and summed by NetMinor; these
        // info rows come after the total and are not added to it.
        var online = f.B.Sales.Where(s => s.OnlinePaymentStatus == "PLATFORM_PREPAID")
            .GroupBy(s => ChannelName(s.SaleChannel))
            .Select(g => (Name: g.Key, Net: g.Sum(s => s.NetMinor))).OrderByDescending(x => x.Net).ToList();
        foreach (var g in online)
            rows.Add(Row("info", "Platformun tahsil ettiği — " + g.Name, UnifiedCell.Empty, UnifiedCell.Money(g.Net)));

        var notes = new List<string>
        {
            "Bu bölüm bir kırılımdır; toplama yeniden eklenmez. Toplamı Tahsilatlar bölümündeki satış tahsilatına eşittir.",
            "ÖKC dışı kart: garson telefonu / ayrı banka POS'unda çekilip mali fişe yalnız yazılan kart ödemesi.",
            "DrabenoPOS'ta ayrı bir 'tahsilat kaynağı' alanı yoktur; kaynaklar kasa (terminal — " +
                "kiosk da kendi terminaliyle görünür), harici kart işareti ve platform ön ödemesidir.",
        };
        if (online.Count > 0)
            notes.Add("Platformun tahsil ettiği tutar bilgi amaçlıdır; satış ödemesinin hangi yöntemle " +
                "kaydedildiğine göre yukarıdaki kasa satırlarında da yer alabilir.");

        // Empty only when no terminal collected anything and no platform-prepaid sale exists.
        return Section("collectionSources", 6, "TAHSİLAT KAYNAKLARI", "finance",
            Cols(("label", "Kaynak", "text"), ("pct", "%", "pct"), ("amount", "Tutar", "money")),
            rows, notes, bySource.Count == 0 && online.Count == 0);
    }

    /// <summary>
    /// GRUP SATIŞLARI — ürün kategorilerine göre. Miktar yalnız gruptaki tüm ürünler aynı
    /// birimdeyse gösterilir (adet ile kg toplanmaz).
    /// </summary>
    private static UnifiedSection GroupsSection(Facts f)
    {
        // Grouped by category id and name together; the quantity is kept only when exactly one
        // distinct unit occurs in the group. Example: a group holding both "adet" and "kg"
        // products shows an empty quantity cell but still its summed net.
        var rawGroups = f.B.Products
            .GroupBy(p => (p.CategoryId, p.CategoryName))
            .Select(g =>
            {
                var units = g.Select(p => p.Unit).Distinct(StringComparer.Ordinal).ToList();
                var unit = units.Count == 1 ? units[0] : null;
                return (g.Key.CategoryName, unit, Qty: g.Sum(p => p.QuantityMinor), Net: g.Sum(p => p.NetMinor));
            })
            .OrderByDescending(x => x.Net).ThenBy(x => x.CategoryName, StringComparer.Ordinal).ToList();

        var rows = rawGroups
            .Select(g => Row("item", g.CategoryName,
                g.unit is null ? UnifiedCell.Empty : UnifiedCell.Qty(g.Qty, g.unit), UnifiedCell.Money(g.Net)))
            .ToList();
        // The total sums the group nets, so it equals the total of ProductsSection.
        rows.Add(Row("total", "TOPLAM", UnifiedCell.Empty, UnifiedCell.Money(rawGroups.Sum(g => g.Net))));

        var notes = new List<string>
        {
            "Gruplar işletmenin gerçek ürün kategorileridir; kategorisi olmayan ürünler 'Kategorisiz' " +
                "altında toplanır.",
            "Miktar yalnız grupta tek birim varsa gösterilir (adet ile kg toplanmaz). Tutar net satıştır; " +
                "toplamı ürün satışlarına eşittir.",
            "Opsiyon/ekstra fiyatları ürün satırının içindedir; ayrı satır olarak sayılmaz.",
        };

        return Section("groups", 7, "GRUP SATIŞLARI", "sales",
            Cols(("label", "Grup", "text"), ("qty", "Miktar", "qty"), ("amount", "Tutar", "money")),
            rows, notes, rawGroups.Count == 0);
    }

    /// <summary>
    /// PAKETÇİ / KURYE — kurye zimmetleri ve zimmetsiz (adisyonda kurye seçilen) paketler. Kuryenin
    /// tahsil ettiği nakit yalnız <c>courier.settlement.view</c> yetkisiyle görünür.
    /// </summary>
    private static UnifiedSection CouriersSection(Facts f, UnifiedReportRequester requester)
    {
        // Courier cash summed per courier id; it only holds rows when ComposeAsync asked the
        // breakdown query to include courier cash.
        var cashByCourier = f.B.CourierCash.GroupBy(c => c.CourierId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Amount), StringComparer.Ordinal);

        var rows = new List<UnifiedRow>();
        // Running totals over delivered dispatches and unassigned packages, used for the TOPLAM
        // TESLİM row.
        long totalCount = 0, totalAmount = 0;
        // Dispatches are grouped by courier id and name, ordered by name. Only Delivered
        // dispatches enter the item row and the totals; Assigned/Out and Failed/Returned/Cancelled
        // appear only as sub rows.
        foreach (var dg in f.B.Dispatches.GroupBy(d => (d.CourierId, d.CourierName)).OrderBy(g => g.Key.CourierName, StringComparer.Ordinal))
        {
            var delivered = dg.Where(d => d.DeliveryStatus == "Delivered").ToList();
            var pending = dg.Where(d => d.DeliveryStatus is "Assigned" or "Out").ToList();
            var cancelled = dg.Count(d => d.DeliveryStatus is "Failed" or "Returned" or "Cancelled");
            totalCount += delivered.Count;
            totalAmount += delivered.Sum(d => d.AmountDue);
            rows.Add(Row("item", dg.Key.CourierName, UnifiedCell.Count(delivered.Count),
                UnifiedCell.Money(delivered.Sum(d => d.AmountDue))));
            if (pending.Count > 0)
                rows.Add(Row("sub", "yolda / teslim bekliyor", UnifiedCell.Count(pending.Count),
                    UnifiedCell.Money(pending.Sum(d => d.AmountDue))));
            if (cancelled > 0)
                rows.Add(Row("sub", "iptal / başarısız / iade", UnifiedCell.Count(cancelled), UnifiedCell.Empty));
            // The cash sub row appears only for non-zero cash and carries the
            // courier.settlement.view permission tag; a courier with cash but no dispatch group
            // gets no cash row.
            if (cashByCourier.TryGetValue(dg.Key.CourierId, out var cash) && cash != 0)
                rows.Add(Row("sub", "kuryenin tahsil ettiği nakit", UnifiedCell.Empty, UnifiedCell.Money(cash))
                    with { Permission = "courier.settlement.view" });
        }
        // Zimmetsiz paketler (adisyonda kurye seçilmiş) satış tarihinde sayılır.
        foreach (var g in f.B.Sales.Where(s => s.InWindow == 1 && s.CourierUserId is not null && s.DispatchCount == 0)
                     .GroupBy(s => s.CourierName ?? s.CourierUserId!).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // Unassigned packages are in-window sales with a courier user and no dispatch record,
            // counted at sale completion and valued by NetMinor; they join the same totals.
            totalCount += g.Count(); totalAmount += g.Sum(s => s.NetMinor);
            rows.Add(Row("item", g.Key, UnifiedCell.Count(g.Count()), UnifiedCell.Money(g.Sum(s => s.NetMinor))));
        }
        // Tested before the total row is added, so a section holding only the total row reports
        // empty.
        var noData = rows.Count == 0;
        rows.Add(Row("total", "TOPLAM TESLİM", UnifiedCell.Count(totalCount), UnifiedCell.Money(totalAmount)));

        var notes = new List<string>
        {
            "Tutar teslim edilen siparişlerin DEĞERİDİR; kuryenin fiilen tahsil ettiği para değildir.",
            "Kurye zimmeti kayıtları zimmete verildiği ana göre, zimmetsiz (adisyonda kurye seçilen) " +
                "paketler satışın tamamlandığı ana göre sayılır.",
        };
        // The note appears only for requesters without the permission, matching the missing cash
        // rows.
        if (!requester.Has("courier.settlement.view"))
            notes.Add("Kuryenin tahsil ettiği nakit 'courier.settlement.view' yetkisiyle görünür.");
        // Added whenever a cashier filter is set.
        if (f.Detailed.Filter.CashierId is not null)
            notes.Add("Kasiyer filtresi kurye zimmeti kayıtlarına uygulanmaz.");

        return Section("couriers", 8, "PAKETÇİ / KURYE", "operations",
            Cols(("label", "Paketçi", "text"), ("count", "Paket", "count"), ("amount", "Tutar", "money")),
            rows, notes, noData);
    }

    /// <summary>
    /// SATIŞ TİPİ — her satış tek kanalda sayılır; toplam net satışa eşittir. Alt tip adisyon
    /// kapanışında (masa / paket servis / gel-al + sipariş kaynağı) veya kioskta servis modundan okunur.
    /// </summary>
    private static UnifiedSection ChannelsSection(Facts f)
    {
        // A null channel counts as pos. Count includes only in-window sales, while net sums every
        // row.
        var channels = f.B.Sales.GroupBy(s => s.SaleChannel ?? "pos")
            .Select(g => (Code: g.Key,
                Count: g.Count(s => s.InWindow == 1), Net: g.Sum(s => s.NetMinor),
                Sales: g.ToList()))
            .OrderByDescending(x => x.Net).ThenBy(x => x.Code, StringComparer.Ordinal).ToList();

        var rows = new List<UnifiedRow>();
        foreach (var ch in channels)
        {
            rows.Add(Row("item", SaleChannelNames.DisplayName(ch.Code), UnifiedCell.Count(ch.Count), UnifiedCell.Money(ch.Net)));
            // Subtype names come from the check type plus order source or, when there is no check
            // type, from the kiosk service mode; sales with neither fall in no subtype, so
            // subtypes can add up to less than their channel.
            var subtypes = ch.Sales.Where(s => s.CheckType is not null || s.ServiceMode is not null)
                .GroupBy(s => s.CheckType is not null ? SubtypeName(s.CheckType, s.OrderSource) : ServiceModeName(s.ServiceMode!))
                .Select(g => (Name: g.Key, Count: g.Count(s => s.InWindow == 1), Net: g.Sum(s => s.NetMinor)))
                .OrderByDescending(x => x.Net).ToList();
            // Both branches add every subtype as a sub row; a channel without any check type or
            // service mode gets none.
            if (subtypes.Count > 1 || (subtypes.Count == 1 && subtypes[0].Count != ch.Count))
                foreach (var s in subtypes)
                    rows.Add(Row("sub", s.Name, UnifiedCell.Count(s.Count), UnifiedCell.Money(s.Net)));
            else if (subtypes.Count == 1)
                rows.Add(Row("sub", subtypes[0].Name, UnifiedCell.Count(subtypes[0].Count), UnifiedCell.Money(subtypes[0].Net)));
        }
        // Totals sum the channel rows, so the amount equals the sum of NetMinor over all breakdown
        // sales.
        rows.Add(Row("total", "TOPLAM",
            UnifiedCell.Count(channels.Sum(c => c.Count)), UnifiedCell.Money(channels.Sum(c => c.Net))));

        var notes = new List<string>
        {
            "Her satış tek kanalda sayılır; toplam net satışa eşittir. Dönemde yapılan iade, iade edilen " +
            "satışın kanalından düşülür (fişsiz iade: Kasa). Alt tip adisyon kapanışlarında (Masa / Paket " +
            "servis / Gel-al + sipariş kaynağı) ve kioskta (burada / al-götür) bilinir.",
            "Online satışlar sağlayıcı adıyla ayrı görünür (yalnız entegrasyondan gelen siparişler). " +
            "El terminali kanalı bu sürümde kayıtlı değildir.",
        };

        return Section("channels", 9, "SATIŞ TİPİ", "sales",
            Cols(("label", "Satış Tipi / Alt Tip", "text"), ("count", "Adet", "count"), ("amount", "Tutar", "money")),
            rows, notes, channels.Count == 0);
    }

    /// <summary>
    /// MASRAFLAR — kalem listesi ve birden fazla tür varsa tür bazlı ara toplamlar. Masraflar
    /// satıştan düşülmez; kasa çıkışı masraf sayılmaz, ayrı gösterilir.
    /// </summary>
    private static UnifiedSection ExpensesSection(Facts f, TimeZoneInfo zone)
    {
        var exp = f.Detailed.Expense;
        // Items are ordered by time. Each label is the local time as "dd.MM HH:mm" plus the
        // trimmed description when there is one. The payment type falls back from name to code to
        // a dash, and a missing cashier shows a dash.
        var rows = exp.Items
            .OrderBy(i => i.OccurredAtUtc)
            .Select(i => Row("item",
                TimeZoneInfo.ConvertTime(i.OccurredAtUtc, zone).ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
                + (string.IsNullOrWhiteSpace(i.Description) ? string.Empty : " " + i.Description.Trim()),
                UnifiedCell.Of(i.CategoryName), UnifiedCell.Money(i.AmountMinor),
                UnifiedCell.Of(i.PaymentTypeName ?? i.PaymentTypeCode ?? "—"),
                UnifiedCell.Of(i.CashierName ?? "—"))).ToList();

        // Category subtotals appear only with more than one category, ordered by amount
        // descending; with a single category the total row already shows its amount.
        if (exp.Categories.Count > 1)
            foreach (var c in exp.Categories.OrderByDescending(c => c.AmountMinor))
                rows.Add(Row("subtotal", $"{c.CategoryName} ({c.ItemCount})",
                    UnifiedCell.Empty, UnifiedCell.Money(c.AmountMinor), UnifiedCell.Empty, UnifiedCell.Empty));
        // The total is the model's TotalExpenseMinor, which covers every record even when the item
        // list was cut short.
        rows.Add(Row("total", "TOPLAM MASRAF", UnifiedCell.Empty, UnifiedCell.Money(exp.TotalExpenseMinor),
            UnifiedCell.Empty, UnifiedCell.Empty));

        // Cash-out is shown here for information only, and only when non-zero; it is not part of
        // TOPLAM MASRAF.
        var cashOut = f.Detailed.Cash.CashOutTotalMinor;
        if (cashOut != 0)
            rows.Add(Row("info", "Kasa çıkışı (masraf değildir)",
                UnifiedCell.Empty, UnifiedCell.Money(cashOut), UnifiedCell.Empty, UnifiedCell.Empty));

        var notes = new List<string>
        {
            "Masraflar satış toplamından düşülmez. Kasa çıkışı (manuel nakit çıkışı) masraf sayılmaz, ayrı gösterilir.",
        };
        // The note reports how many items were kept, so readers know the list is partial while the
        // total is complete.
        if (exp.ItemsTruncated)
            notes.Add($"Kalem listesi {exp.Items.Count} satırla sınırlandı; TOPLAM MASRAF tüm kayıtları içerir.");

        // Empty only when there are no expenses and no cash-out; a cash-out alone keeps the
        // section visible.
        var hasRisk = exp.ExpenseCount == 0 && cashOut == 0;
        return Section("expenses", 10, "MASRAFLAR", "finance",
            Cols(("label", "İşlem", "text"), ("category", "Masraf Türü", "text"),
                ("amount", "Tutar", "money"), ("payment", "Ödeme", "text"), ("user", "Personel", "text")),
            rows, notes, hasRisk);
    }

    /// <summary>
    /// ÜRÜN SATIŞLARI — tam liste. Satır = ürün kimliği + varyant + birim; aynı görünen adı taşıyan
    /// farklı satırlar birimle ya da sıra numarasıyla ayrılır. Miktar ve tutar iade düşülmüş nettir.
    /// </summary>
    private static UnifiedSection ProductsSection(Facts f)
    {
        // Maps each product row key (product id, variant id, unit) to a unique display label.
        var labels = new Dictionary<(string, string?, string), string>();
        // Rows that share a display name are told apart. Members are sorted by product id, variant
        // id and unit. A lone member keeps the name. In a mixed-unit group, a member whose unit is
        // unique gets that unit in parentheses. All others get their position. Example: [A kg, B
        // adet, C adet] under X give "X (kg)", "X #2", "X #3".
        foreach (var nameGroup in f.B.Products.GroupBy(p => DisplayProductName(p.ProductName, p.VariantName), StringComparer.Ordinal))
        {
            var members = nameGroup
                .OrderBy(p => p.ProductId, StringComparer.Ordinal)
                .ThenBy(p => p.VariantId, StringComparer.Ordinal)
                .ThenBy(p => p.Unit, StringComparer.Ordinal).ToList();
            var mixedUnits = members.Select(p => p.Unit).Distinct(StringComparer.Ordinal).Count() > 1;
            for (int i = 0; i < members.Count; i++)
            {
                var row = members[i];
                string label;
                if (members.Count == 1) label = nameGroup.Key;
                else if (mixedUnits && members.Count(x => x.Unit == row.Unit) == 1)
                    label = nameGroup.Key + " (" + row.Unit + ")";
                else label = $"{nameGroup.Key} #{i + 1}";
                labels[(row.ProductId, row.VariantId, row.Unit)] = label;
            }
        }

        // Rows sort by net descending, then by label, so products with equal net always come in
        // the same order.
        var rows = f.B.Products
            .OrderByDescending(p => p.NetMinor).ThenBy(p => labels[(p.ProductId, p.VariantId, p.Unit)], StringComparer.Ordinal)
            .Select(p => Row("item", labels[(p.ProductId, p.VariantId, p.Unit)], UnifiedCell.Qty(p.QuantityMinor, p.Unit), UnifiedCell.Money(p.NetMinor)))
            .ToList();
        // The count in the label is the number of product rows, not of distinct names.
        rows.Add(Row("total", $"TOPLAM ({f.B.Products.Count} ürün)", UnifiedCell.Empty,
            UnifiedCell.Money(f.B.Products.Sum(p => p.NetMinor))));

        var notes = new List<string>
        {
            "Ürünler ürün kimliği + varyant + birime göre gruplanır; aynı adlı farklı ürünler birleşmez.",
            "Miktar ve tutar iade düşülmüş nettir (tutar indirim sonrası, KDV dahil). Tartılı ürünlerde ondalıklı miktar gösterilir.",
        };
        return Section("products", 11, "ÜRÜN SATIŞLARI", "sales",
            Cols(("label", "Ürün", "text"), ("qty", "Miktar", "qty"), ("amount", "Tutar", "money")),
            rows, notes, f.B.Products.Count == 0);
    }

    /// <summary>
    /// KDV DAĞILIMI — satır düzeyinde, iade oranında netleştirilmiş.
    /// </summary>
    private static UnifiedSection VatSection(Facts f)
    {
        var vat = f.Eod.VatBreakdown;
        // One row per VAT rate, showing taxable base, VAT and gross; the totals row sums all three
        // columns.
        var rows = vat.Select(v => Row("item", Percent(v.VatRateBasisPoints),
                UnifiedCell.Money(v.TaxableAmountMinor), UnifiedCell.Money(v.VatAmountMinor),
                UnifiedCell.Money(v.GrossAmountMinor)))
            .ToList();
        rows.Add(Row("total", "TOPLAM",
            UnifiedCell.Money(vat.Sum(v => v.TaxableAmountMinor)), UnifiedCell.Money(vat.Sum(v => v.VatAmountMinor)),
            UnifiedCell.Money(vat.Sum(v => v.GrossAmountMinor))));

        var notes = new List<string>
        {
            "Satır bazında, iade edilen miktar oranında netleştirilmiştir. Bu bilgi amaçlıdır; resmi " +
                "KDV beyanı mali cihaz Z raporuna dayanır.",
        };
        return Section("vat", 12, "KDV DAĞILIMI", "finance",
            Cols(("label", "Oran", "text"), ("taxable", "Matrah", "money"), ("vat", "KDV", "money"), ("gross", "Toplam", "money")),
            rows, notes, vat.Count == 0);
    }

    /// <summary>
    /// KASA VE VARDİYA — açılış + nakit satış − nakit iade − nakit gider + kasa girişi − kasa çıkışı
    /// = beklenen nakit; sayım, fark, cari tahsilat (beklenene dahil değil), şube kasası ve açılış
    /// saatine göre sıralı vardiya satırları.
    /// </summary>
    private static UnifiedSection CashSection(Facts f, TimeZoneInfo zone)
    {
        var cash = f.Detailed.Cash;
        // The item rows lay out the expected-cash formula, with refunds, cash expenses and
        // cash-out negated for display. BEKLENEN NAKİT is the read model's ExpectedTotalMinor, not
        // recomputed here. An uncounted till shows "Sayılmadı" instead of an amount.
        var rows = new List<UnifiedRow>
        {
            Row("item", $"Açılış ({cash.ShiftCount} vardiya)", UnifiedCell.Money(cash.OpeningTotalMinor)),
            Row("item", "Nakit satış", UnifiedCell.Money(cash.CashSalesTotalMinor)),
            Row("item", "Nakit iade", UnifiedCell.Money(-cash.CashRefundTotalMinor)),
            Row("item", "Nakit gider", UnifiedCell.Money(-cash.ExpenseOutTotalMinor)),
            Row("item", "Kasa girişi", UnifiedCell.Money(cash.CashInTotalMinor)),
            Row("item", "Kasa çıkışı", UnifiedCell.Money(-cash.CashOutTotalMinor)),
            Row("total", "BEKLENEN NAKİT", UnifiedCell.Money(cash.ExpectedTotalMinor)),
            Row("item", "Sayılan nakit",
                cash.CountedTotalMinor is { } counted ? UnifiedCell.Money(counted) : UnifiedCell.Of("Sayılmadı")),
        };
        // A difference row exists only when a count was entered.
        if (cash.DifferenceTotalMinor is { } diff)
            rows.Add(Row("subtotal", "KASA FARKI", UnifiedCell.Money(diff)));
        // Current-account collections appear as info rows, outside the expected-cash formula.
        if (cash.CurrentAccountCollectionTotalMinor != 0)
            rows.Add(Row("info", "Cari tahsilat nakit (beklenene dahil değil)",
                UnifiedCell.Money(cash.CurrentAccountCollectionTotalMinor)));
        if (cash.CurrentAccountCardCollectionTotalMinor != 0)
            rows.Add(Row("info", "Cari tahsilat kart (beklenene dahil değil)",
                UnifiedCell.Money(cash.CurrentAccountCardCollectionTotalMinor)));
        // Branch cash rows appear only when BranchCash is present and Separated; the suffix marks
        // them as excluded from expected cash when IncludedInExpected is false.
        if (cash.BranchCash is { Separated: true } bc)
        {
            rows.Add(Row("info", "Şube kasası girişi" + (bc.IncludedInExpected ? "" : " (beklenene dahil değil)"),
                UnifiedCell.Money(bc.CashInMinor)));
            rows.Add(Row("info", "Şube kasası çıkışı" + (bc.IncludedInExpected ? "" : " (beklenene dahil değil)"),
                UnifiedCell.Money(-bc.CashOutMinor)));
        }

        // Shifts are ordered by opening time. Each label shows the cashier (or a dash), the local
        // opening time as "dd.MM HH:mm" and the closing time as "HH:mm", or "açık" while the shift
        // is still open. Count and difference rows follow the same present-or-dash rule as the
        // totals.
        foreach (var s in cash.Shifts.OrderBy(s => s.OpenedAtUtc))
        {
            var opened = TimeZoneInfo.ConvertTime(s.OpenedAtUtc, zone).ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);
            var closed = s.ClosedAtUtc is { } c ? TimeZoneInfo.ConvertTime(c, zone).ToString("HH:mm", CultureInfo.InvariantCulture) : "açık";
            var name = (s.CashierName ?? "—") + " " + opened + "–" + closed;
            rows.Add(Row("item", "Vardiya " + name, UnifiedCell.Money(s.ExpectedAmountMinor)));
            rows.Add(Row("sub", "sayılan", s.CountedAmountMinor is { } count ? UnifiedCell.Money(count) : UnifiedCell.Of("—")));
            if (s.DifferenceMinor is { } shiftDiff)
                rows.Add(Row("sub", "fark", UnifiedCell.Money(shiftDiff)));
        }

        var notes = new List<string>
        {
            "Beklenen nakit = açılış + nakit satış − nakit iade − nakit gider + kasa girişi − kasa çıkışı. Sayım girilmeden kasa farkı hesaplanmaz.",
            "Kasa farkı yalnız fiili sayıma dayanır; banka/kart mutabakatı bu rapordan kesinleştirilemez.",
        };
        // Added when any check sale exists in the breakdown, matching the warning raised in Build.
        if (f.B.Sales.Any(s => s.CheckId is not null))
            notes.Add("Restoran adisyon satışları vardiyaya bağlanmaz; vardiya satırlarındaki nakit satışa girmez (dönem toplamına girer).");

        // Never marked empty; the formula rows are always shown.
        return Section("cash", 13, "KASA VE VARDİYA", "finance",
            Cols(("label", "Kalem", "text"), ("amount", "Tutar", "value")),
            rows, notes, false);
    }

    /// <summary>
    /// İADE VE İPTALLER — iade (ödeme türüne göre), satış iptali, restoran işletmelerinde adisyon ve
    /// satır iptali, elle iade bekleyen kart.
    /// </summary>
    private static UnifiedSection ReturnsCancelsSection(Facts f)
    {
        var eod = f.Eod;
        // Same split as in GeneralSection: Cancelled lines are whole-check cancellations, every
        // other status counts as a line void.
        var voidedLines = f.B.VoidedLines.Where(v => v.LifecycleStatus == "Cancelled").ToList();
        var voidedLinesActive = f.B.VoidedLines.Where(v => v.LifecycleStatus != "Cancelled").ToList();
        var rows = new List<UnifiedRow>
        {
            Row("item", "İade", UnifiedCell.Count(eod.ReturnedReceiptCount), UnifiedCell.Money(eod.ReturnTotalMinor)),
        };
        // Refunds per method are listed as positive amounts, ordered by method code, whereas
        // PaymentsSection shows them negated.
        foreach (var (method, amount) in f.RefundByMethod.OrderBy(k => k.Key, StringComparer.Ordinal))
            rows.Add(Row("sub", PaymentTypeNames.DisplayName(method) + " iadesi", UnifiedCell.Empty, UnifiedCell.Money(amount)));
        rows.Add(Row("item", "Satış (fiş) iptali", UnifiedCell.Count(eod.CancelledSaleCount), UnifiedCell.Money(eod.CancelledTotalMinor)));
        // Restaurant rows follow Facts.ShowRestaurantRows, which is true whenever voided lines
        // exist.
        if (f.ShowRestaurantRows)
            rows.AddRange(
            [
                Row("item", "Adisyon iptali",
                    UnifiedCell.Count(voidedLines.Select(v => v.CheckId).Distinct(StringComparer.Ordinal).Count()),
                    UnifiedCell.Money(voidedLines.Sum(v => v.LineTotal))),
                Row("item", "Satır iptali (adisyon)",
                    UnifiedCell.Count(voidedLinesActive.Count),
                    UnifiedCell.Money(voidedLinesActive.Sum(v => v.LineTotal))),
            ]);
        // The pending card refund row appears only when such refunds exist.
        if (eod.PendingCardRefundCount > 0)
            rows.Add(Row("info", "Elle iade bekleyen kart", UnifiedCell.Count(eod.PendingCardRefundCount),
                UnifiedCell.Money(eod.PendingCardRefundTotalMinor)));

        var notes = new List<string>
        {
            "İade satıştan düşülür (ciroya yazılmış gerçek iade); iptal hiç ciroya girmemiştir. İkisi ayrı tutulur.",
            "İade, iadenin YAPILDIĞI tarihe ve kasaya yazılır (orijinal satış başka günde olabilir; Patron ile aynı). Hızlı iade dahildir. " +
                "Elle iade bekleyen kart: kart parası cihazdan otomatik dönmedi, banka POS'undan iade edilmelidir.",
        };
        // Empty only with no returned receipts, no cancelled sales, no voided lines and no pending
        // card refunds; since voided lines force restaurant rows on, any voided line that keeps
        // the section non-empty is also shown.
        var noVoids = eod.ReturnedReceiptCount == 0 && eod.CancelledSaleCount == 0 && f.B.VoidedLines.Count == 0 && eod.PendingCardRefundCount == 0;

        return Section("returnsCancels", 14, "İADE VE İPTALLER", "operations",
            Cols(("label", "İşlem", "text"), ("count", "Adet", "count"), ("amount", "Tutar", "money")),
            rows, notes, noVoids);
    }

    /// <summary>
    /// İKRAM VE ÖDENMEZ — satır ikramı indirimin parçasıdır, Ödenmez net satışa dahildir; gerekçe ve
    /// personel kırılımıyla.
    /// </summary>
    private static UnifiedSection IkramSection(Facts f, IkramReadModel ikram)
    {
        var eod = f.Eod;
        var rows = new List<UnifiedRow>
        {
            Row("subtotal", "Satır ikramı (indirime dahil)", UnifiedCell.Count(eod.IkramLineCount), UnifiedCell.Money(eod.IkramLineTotalMinor)),
        };
        // Reasons are split by Kind: LINE reasons go under line ikram and PAYMENT reasons under
        // Ödenmez.
        rows.AddRange(eod.IkramByReason.Where(r => r.Kind == "LINE").Select(r =>
            Row("sub", r.Reason, UnifiedCell.Count(r.Count), UnifiedCell.Money(r.AmountMinor))));
        rows.Add(Row("subtotal", "Ödenmez (net satışa dahil)", UnifiedCell.Count(eod.IkramPaymentCount), UnifiedCell.Money(eod.IkramPaymentTotalMinor)));
        rows.AddRange(eod.IkramByReason.Where(r => r.Kind == "PAYMENT").Select(r =>
            Row("sub", r.Reason, UnifiedCell.Count(r.Count), UnifiedCell.Money(r.AmountMinor))));
        // Each user row adds line and payment counts and totals; as the note says, these are not
        // refund-netted and need not match the headers.
        if (ikram.ByUser.Count > 0)
        {
            rows.Add(Row("item", "Personel bazında", UnifiedCell.Empty, UnifiedCell.Empty));
            foreach (var u in ikram.ByUser)
                rows.Add(Row("sub", u.UserName,
                    UnifiedCell.Count(u.LineCount + u.PaymentCount), UnifiedCell.Money(u.LineTotalMinor + u.PaymentTotalMinor)));
        }

        var notes = new List<string>
        {
            "Satır ikramı indirimin parçasıdır, Ödenmez ödeme bacağıdır ve net satışa dahildir; hiçbiri ikinci kez düşülmez.",
            "Personel kırılımı ikram olaylarını sayar ve iadeleri düşmez; başlık toplamları iade netleştirilmiştir.",
        };

        // Empty only when there was neither line ikram nor Ödenmez.
        return Section("ikram", 15, "İKRAM VE ÖDENMEZ", "operations",
            Cols(("label", "Gerekçe / Personel", "text"), ("count", "Adet", "count"), ("amount", "Tutar", "money")),
            rows, notes, eod.IkramLineCount == 0 && eod.IkramPaymentCount == 0);
    }

    /// <summary>
    /// CARİ / VERESİYE — cari tahsilat satış tahsilatı değildir; beklenen nakde girmez.
    /// </summary>
    private static UnifiedSection CariSection(Facts f)
    {
        // Veresiye is the net of CREDIT payments and refunds from Facts.
        var credit = f.NetOf("CREDIT");
        // Net change is credit minus cash and card current-account collections. Example: 1,000 of
        // credit with 300 cash and 200 card collected gives 500; it turns negative when more is
        // collected than lent.
        var rows = new List<UnifiedRow>
        {
            Row("item", "Veresiye satış (cariye borç yazıldı)", UnifiedCell.Money(credit)),
            Row("item", "Cari tahsilat — Nakit", UnifiedCell.Money(f.CariCashCollection)),
            Row("item", "Cari tahsilat — Kart", UnifiedCell.Money(f.CariCardCollection)),
            Row("subtotal", "Dönem net cari değişim (borç − tahsilat)",
                UnifiedCell.Money(credit - f.CariCashCollection - f.CariCardCollection)),
        };
        var notes = new List<string>
        {
            "Veresiye satış net satışa dahildir ama tahsilat değildir. Cari tahsilat geçmiş borcun ödemesidir; satış değildir.",
            "Cari tahsilat kasa beklenen nakdine dahil edilmez (bkz. Kasa ve Vardiya).",
        };
        // Empty only when all three inputs are zero.
        return Section("cari", 16, "CARİ / VERESİYE", "finance",
            Cols(("label", "İşlem", "text"), ("amount", "Tutar", "money")),
            rows, notes, credit == 0 && f.CariCashCollection == 0 && f.CariCardCollection == 0);
    }

    /// <summary>
    /// SAATLİK SATIŞ — saat şubenin saat dilimine göredir; iade, iadenin yapıldığı saatten düşülür.
    /// </summary>
    private static UnifiedSection HourlySection(Facts f, TimeZoneInfo zone)
    {
        // In-window sales are bucketed by the local hour of CompletedAt with count 1 and
        // GrandTotal as the amount. Refunds are bucketed by the local hour of CreatedAt with count
        // 0 and a negative amount. Hours with neither are left out, and buckets are ordered by
        // hour.
        var rows = f.B.Sales.Where(s => s.InWindow == 1)
            .Select(s => (Hour: TimeZoneInfo.ConvertTime(ReportTimeHelper.ParseUtc(s.CompletedAt), zone).Hour, Count: 1L, Net: s.GrandTotal))
            .Concat(f.B.Refunds.Select(r => (Hour: TimeZoneInfo.ConvertTime(ReportTimeHelper.ParseUtc(r.CreatedAt), zone).Hour, Count: 0L, Net: -r.Amount)))
            .GroupBy(x => x.Hour)
            .Select(g => (Hour: g.Key, Count: g.Sum(x => x.Count), Net: g.Sum(x => x.Net)))
            .OrderBy(x => x.Hour).ToList();

        // The end hour wraps with (Hour + 1) % 24, so hour 23 reads "23:00–00:00".
        var tableRows = rows.Select(h => Row("item",
            $"{h.Hour:00}:00–{(h.Hour + 1) % 24:00}:00", UnifiedCell.Count(h.Count), UnifiedCell.Money(h.Net))).ToList();
        // The receipt total counts only sales, since refund entries carry a count of 0.
        tableRows.Add(Row("total", "TOPLAM", UnifiedCell.Count(rows.Sum(h => h.Count)), UnifiedCell.Money(rows.Sum(h => h.Net))));

        return Section("hourly", 17, "SAATLİK SATIŞ", "sales",
            Cols(("label", "Saat", "text"), ("count", "Fiş", "count"), ("amount", "Tutar", "money")),
            tableRows, ["Saat, şubenin saat dilimine göredir; tutar net satıştır (iade, iadenin yapıldığı saatten düşülür), toplamı net satışa eşittir."], rows.Count == 0);
    }

    /// <summary>
    /// ONLINE PLATFORMLAR — satışa dönüşen (kapanan) platform siparişleri; satış tipindeki online
    /// satırlarla aynıdır.
    /// </summary>
    private static UnifiedSection OnlineSection(Facts f)
    {
        // Online channels are codes starting with "online:"; the label is the text after that
        // prefix. Count covers in-window sales, while net sums every row.
        var groups = f.B.Sales.Where(s => s.SaleChannel is not null && s.SaleChannel.StartsWith("online:", StringComparison.Ordinal))
            .GroupBy(s => s.SaleChannel!)
            .Select(g => (Name: g.Key["online:".Length..], Count: g.Count(s => s.InWindow == 1), Net: g.Sum(s => s.NetMinor), Sales: g.ToList()))
            .OrderByDescending(x => x.Net).ToList();

        var rows = new List<UnifiedRow>();
        foreach (var g in groups)
        {
            rows.Add(Row("item", g.Name, UnifiedCell.Count(g.Count), UnifiedCell.Money(g.Net)));
            // The prepaid sub row counts in-window prepaid sales and sums all prepaid rows.
            var prepaid = g.Sales.Where(s => s.OnlinePaymentStatus == "PLATFORM_PREPAID").ToList();
            if (prepaid.Count > 0)
                rows.Add(Row("sub", "platform ön ödemeli",
                    UnifiedCell.Count(prepaid.Count(s => s.InWindow == 1)), UnifiedCell.Money(prepaid.Sum(s => s.NetMinor))));
            // The local count is in-window sales minus in-window prepaid ones; its amount sums
            // every non-prepaid row, in the window or not.
            var local = g.Count - prepaid.Count(s => s.InWindow == 1);
            if (local > 0)
                rows.Add(Row("sub", "kapıda / restoranda ödeme", UnifiedCell.Count(local),
                    UnifiedCell.Money(g.Sales.Where(s => s.OnlinePaymentStatus != "PLATFORM_PREPAID").Sum(s => s.NetMinor))));
        }
        rows.Add(Row("total", "TOPLAM",
            UnifiedCell.Count(groups.Sum(g => g.Count)), UnifiedCell.Money(groups.Sum(g => g.Net))));

        return Section("online", 18, "ONLINE PLATFORMLAR", "sales",
            Cols(("label", "Platform", "text"), ("count", "Sipariş", "count"), ("amount", "Tutar", "money")),
            rows,
            ["Yalnız satışa dönüşen (kapanan) platform siparişleri; satış tipindeki online satırlarla aynıdır, toplama yeniden eklenmez.",
             "Reddedilen/iptal edilen siparişler, komisyon ve hakediş ayrıntısı 'Online Satış Raporları' aracındadır."], groups.Count == 0);
    }

    /// <summary>
    /// STOK UYARILARI — anlık görüntüdür (seçilen tarih aralığından bağımsız). Stok değeri yalnız
    /// <c>cost.view</c> yetkisiyle görünür.
    /// </summary>
    private static UnifiedSection StockSection(StockReadModel stock, UnifiedReportRequester requester)
    {
        // Only critical or low items are kept. OrderByDescending on the bool puts critical items
        // first, then items are sorted by name.
        var items = stock.Items.Where(i => i.IsCritical || i.IsLowStock)
            .OrderByDescending(i => i.IsCritical).ThenBy(i => i.ProductName, StringComparer.Ordinal).ToList();
        // The threshold column shows the critical level for critical items and the minimum stock
        // level for low ones, both in the item's unit.
        var rows = items.Select(i => Row("item",
            (i.IsCritical ? "KRİTİK · " : "DÜŞÜK · ") + i.ProductName,
            UnifiedCell.Qty(i.QuantityMinor, i.UnitCode), UnifiedCell.Qty(i.IsCritical ? i.CriticalStockMinor : i.MinStockMinor, i.UnitCode))).ToList();
        // These counts come from the stock model itself, not from the filtered item list.
        rows.Add(Row("subtotal", "Kritik stok", UnifiedCell.Count(stock.CriticalCount), UnifiedCell.Empty));
        rows.Add(Row("subtotal", "Düşük stok", UnifiedCell.Count(stock.LowStockCount), UnifiedCell.Empty));
        // The value row carries the cost.view permission tag and is added only for requesters who
        // hold it.
        if (requester.Has("cost.view"))
            rows.Add(Row("info", "Toplam stok değeri (ağırlıklı ortalama)", UnifiedCell.Money(stock.TotalStockValueMinor), UnifiedCell.Empty)
                with { Permission = "cost.view" });

        var notes = new List<string>
        {
            $"Stok güncel anlık görüntüdür ({stock.AsOfUtc:dd.MM.yyyy HH:mm} UTC); seçilen tarih aralığından bağımsızdır. Eşik sütunu kritik/minimum stok seviyesidir.",
        };
        if (!requester.Has("cost.view"))
            notes.Add("Stok değeri 'cost.view' yetkisiyle görünür.");
        // Never marked empty; the count rows are always present.
        return Section("stock", 19, "STOK UYARILARI", "operations",
            Cols(("label", "Ürün", "text"), ("qty", "Stok", "qty"), ("limit", "Eşik", "qty")),
            rows, notes, false);
    }

    /// <summary>
    /// AZ SATAN / SATMAYAN ÜRÜNLER. Hiç satılmayanlar listesi <see cref="NeverSoldListMax"/> ile sınırlıdır.
    /// </summary>
    private static UnifiedSection SlowMovingSection(SlowMovingReadModel slow)
    {
        // Slow movers are listed in the order the query returns them.
        var rows = slow.SlowMovers.Select(p => Row("item", p.ProductName,
            UnifiedCell.Qty(p.QuantityMinor, p.UnitCode), UnifiedCell.Money(p.NetAmountMinor))).ToList();
        // The count covers the whole never-sold list, while only the first NeverSoldListMax names
        // follow as sub rows.
        rows.Add(Row("subtotal", "Hiç satılmayan aktif ürün", UnifiedCell.Count(slow.NeverSold.Count), UnifiedCell.Empty));
        foreach (var n in slow.NeverSold.Take(NeverSoldListMax))
            rows.Add(Row("sub", n.ProductName, UnifiedCell.Empty, UnifiedCell.Empty));
        var notes = new List<string>
        {
            $"En az satan {SlowMoverCount} ürün (net tutara göre) ve dönemde hiç satılmayan aktif ürünler.",
        };
        if (slow.NeverSold.Count > NeverSoldListMax)
            notes.Add($"Hiç satılmayan ürünlerin ilk {NeverSoldListMax} tanesi listelendi; tamamı ({slow.NeverSold.Count}) 'En Az Satan / Satmayan Ürünler' aracındadır.");

        // The number given here is replaced in Build by the section's position, like every other
        // section's number.
        return Section("slowMoving", SlowMoverCount, "AZ SATAN / SATMAYAN ÜRÜNLER", "operations",
            Cols(("label", "Ürün", "text"), ("qty", "Miktar", "qty"), ("amount", "Tutar", "money")),
            rows, notes, slow.SlowMovers.Count == 0 && slow.NeverSold.Count == 0);
    }

    /// <summary>
    /// KÂRLILIK — yalnız <c>cost.view</c>. Kategori özeti satır kalemlerinden kurulur.
    /// </summary>
    private static UnifiedSection ProfitabilitySection(ProfitabilityReadModel p)
    {
        // Categories are built from item rows and ordered by revenue. Each margin is Pct(profit,
        // revenue), e.g. 5,000 profit on 20,000 revenue gives 2,500 basis points; zero or negative
        // revenue gives an empty margin cell.
        var categories = p.Items.GroupBy(i => i.CategoryName)
            .Select(g => (Name: g.Key, Revenue: g.Sum(i => i.RevenueMinor), Profit: g.Sum(i => i.ProfitMinor)))
            .OrderByDescending(x => x.Revenue).ToList();
        var rows = categories.Select(c => Row("item", c.Name,
            UnifiedCell.Money(c.Revenue), UnifiedCell.Money(c.Profit), Pct(c.Profit, c.Revenue))).ToList();
        // Totals and margin come directly from the model rather than from the category rows.
        rows.Add(Row("total", "TOPLAM", UnifiedCell.Money(p.TotalRevenueMinor),
            UnifiedCell.Money(p.TotalProfitMinor), UnifiedCell.Pct(p.MarginBasisPoints)));
        rows.Add(Row("info", "Toplam maliyet", UnifiedCell.Money(p.TotalCostMinor), UnifiedCell.Empty, UnifiedCell.Empty));

        // The first note depends on whether any sale line was valued at the current purchase
        // price.
        var notes = new List<string>
        {
            p.CurrentCostLineCount > 0
                ? $"{p.CurrentCostLineCount} satış satırında satış anı maliyeti kayıtlı değil; bu satırlar " +
                  "güncel alış fiyatıyla hesaplandı. Ürün bazında ayrıntı 'Kârlılık Analizi' aracındadır."
                : "Maliyet satış anındaki birim maliyettir. Ürün bazında ayrıntı 'Kârlılık Analizi' aracındadır.",
        };
        if (p.MissingCostProductCount > 0)
            notes.Add($"{p.MissingCostProductCount} ürünün alış fiyatı tanımlı değil; bu ürünlerin kârı gerçek değeri yansıtmaz.");

        return Section("profitability", 21, "KÂRLILIK", "finance",
            Cols(("label", "Kategori", "text"), ("revenue", "Ciro", "money"), ("profit", "Kâr", "money"), ("margin", "Marj", "pct")),
            rows, notes, p.Items.Count == 0);
    }

    /// <summary>
    /// KONTROL VE MUTABAKAT — kırılımların net satışa, personel tahsilatı ve tahsilat kaynaklarının
    /// satış tahsilatına eşitliği; bilgi satırları ve kasa farkı.
    /// </summary>
    private static UnifiedSection ControlSection(Facts f)
    {
        var netSales = f.NetSales;
        // Sum of NetMinor over all breakdown sales, the same figure the StaffSalesSection and
        // ChannelsSection totals produce.
        var culturePerStaff = f.B.Sales.Sum(s => s.NetMinor);
        var productPerStaff = f.B.Products.Sum(p => p.NetMinor);
        // Sums NetOf over every method, CREDIT and IKRAM included, so veresiye and Ödenmez count
        // toward matching net sales.
        var paymentPerStaff = f.Methods.Sum(f.NetOf);
        var recon = f.Detailed.Reconciliation;

        var rows = new List<UnifiedRow>
        {
            Row("item", "Net satış (Satışlar)", UnifiedCell.Money(netSales), UnifiedCell.Of("—")),
            Check("Personel / Satış tipi / Saatlik toplamı", culturePerStaff, netSales),
            Check("Ürün satışları toplamı", productPerStaff, netSales),
            Check("Ödemeler (tahsilat + veresiye + Ödenmez)", paymentPerStaff, netSales),
            Check("Personel tahsilatları = satış tahsilatı", StaffCollectionTotal(f), f.SalesCollectionNet),
            Check("Tahsilat kaynakları = satış tahsilatı", SourcesTotal(f), f.SalesCollectionNet),
        };
        // Info rows follow; each appears only when its count is positive, with a fixed status
        // text.
        if (recon.UnknownPaymentTypeCount > 0)
            rows.Add(Row("info", "Tanınmayan ödeme türü (satış)", UnifiedCell.Count(recon.UnknownPaymentTypeCount), UnifiedCell.Of("İNCELE")));
        if (f.Eod.UnfiscalizedSalesCount > 0)
            rows.Add(Row("info", $"Mali fişi kesilmemiş satış ({f.Eod.UnfiscalizedSalesCount})",
                UnifiedCell.Money(f.Eod.UnfiscalizedSalesTotalMinor), UnifiedCell.Of("BİLGİ")));
        if (f.Eod.ExternalCardAsCashCount > 0)
            rows.Add(Row("info", ExternalCardAsCashLabel(f.Eod.ExternalCardAsCashCount),
                UnifiedCell.Money(f.Eod.ExternalCardAsCashTotalMinor), UnifiedCell.Of("BİLGİ")));
        if (f.Eod.OkcDisiNotRequiredCount > 0)
            rows.Add(Row("info", OkcDisiNotRequiredLabel(f.Eod.OkcDisiNotRequiredCount),
                UnifiedCell.Money(f.Eod.OkcDisiNotRequiredTotalMinor), UnifiedCell.Of("BİLGİ")));
        if (f.Eod.OkcDisiIkramCount > 0)
            rows.Add(Row("info", OkcDisiIkramLabel(f.Eod.OkcDisiIkramCount),
                UnifiedCell.Money(f.Eod.OkcDisiIkramTotalMinor), UnifiedCell.Of("BİLGİ")));
        if (f.Eod.PendingCardRefundCount > 0)
            rows.Add(Row("info", $"Elle iade bekleyen kart ({f.Eod.PendingCardRefundCount})",
                UnifiedCell.Money(f.Eod.PendingCardRefundTotalMinor), UnifiedCell.Of("İŞLEM GEREKLİ")));
        if (recon.UnsyncedRecordCount > 0)
            rows.Add(Row("info", "Buluta gönderilmemiş kayıt", UnifiedCell.Count(recon.UnsyncedRecordCount), UnifiedCell.Of("BİLGİ")));

        var cash = f.Detailed.Cash;
        // Without a count the status is SAYIM YOK; with one, a zero difference is UYUMLU and
        // anything else is FARK.
        rows.Add(cash.DifferenceTotalMinor is { } diff
            ? Row("item", "Kasa farkı (sayılan − beklenen)",
                UnifiedCell.Money(diff), UnifiedCell.Of(diff == 0 ? "UYUMLU" : "FARK"))
            : Row("item", "Kasa farkı", UnifiedCell.Of("—"), UnifiedCell.Of("SAYIM YOK")));

        var notes = new List<string>
        {
            "Kırılımlar (personel, satış tipi, ürün, saat) net satışın parçalarıdır; ciroya ikinci kez eklenmez. Bu bölüm eşitliklerini doğrular.",
            "Ödemeler toplamı net satışa eşit olmalıdır (her satış tam ödenerek kapanır; iade ödemesi iade tutarına eşittir). Fark varsa kayıtlar incelenmelidir.",
            "Kasa farkı yalnız vardiya sayımı girildiyse hesaplanır; sayım olmadan fark üretilmez.",
        };
        return Section("control", 22, "KONTROL VE MUTABAKAT",
            "finance", Cols(("label", "Kontrol", "text"), ("amount", "Tutar", "value"), ("status", "Durum", "text")),
            rows, notes, false);
    }

    /// <summary>
    /// Personel tahsilatları toplamı: bilinen satışların tahsilat ödemeleri eksi tahsilat iadeleri.
    /// </summary>
    private static long StaffCollectionTotal(Facts f)
    {
        // Collection payments of sales known to the breakdown minus every collection refund; by
        // construction this equals the StaffCollectionsSection total.
        var saleCollected = f.B.Payments.Where(p => Facts.IsCollection(p.Method) && f.SaleById.ContainsKey(p.SaleId))
            .Sum(p => p.NetAmount);
        var refunds = f.B.RefundPayments.Where(r => Facts.IsCollection(r.Method)).Sum(r => r.Amount);
        return saleCollected - refunds;
    }

    /// <summary>
    /// Tahsilat kaynakları toplamı (aynı kural <see cref="CollectionSourcesSection"/>).
    /// </summary>
    private static long SourcesTotal(Facts f)
    {
        // Same formula as StaffCollectionTotal; it mirrors CollectionSourcesSection, which also
        // skips unknown sales and subtracts every collection refund.
        var saleCollected = f.B.Payments.Where(p => Facts.IsCollection(p.Method) && f.SaleById.ContainsKey(p.SaleId))
            .Sum(p => p.NetAmount);
        var refunds = f.B.RefundPayments.Where(r => Facts.IsCollection(r.Method)).Sum(r => r.Amount);
        return saleCollected - refunds;
    }

    /// <summary>
    /// Status is UYUMLU on equality, otherwise FARK plus the formatted actual − expected; e.g.
    /// 10,050 against 10,000 shows FARK with the amount 50.
    /// </summary>
    private static UnifiedRow Check(string label, long actual, long expected)
        => Row("item", label, UnifiedCell.Money(actual),
            UnifiedCell.Of(actual == expected ? "UYUMLU" : "FARK " + Money(actual - expected)));

    /// <summary>
    /// An empty section keeps its columns and notes, gets status "empty" and a message, and drops
    /// its rows; otherwise the status is "ok" with no message.
    /// </summary>
    internal static UnifiedSection Section(string id, int number, string title, string group,
        IReadOnlyList<UnifiedColumn> columns, IReadOnlyList<UnifiedRow> rows, IReadOnlyList<string> notes, bool empty)
        => new UnifiedSection(id, number, title, group,
            empty ? "empty" : "ok",
            empty ? "Bu dönemde kayıt yok." : null,
            columns,
            empty ? Array.Empty<UnifiedRow>() : rows,
            notes);

    /// <summary>
    /// Each tuple becomes one column, in the given order.
    /// </summary>
    internal static IReadOnlyList<UnifiedColumn> Cols(params (string Key, string Label, string Kind)[] cols)
        => cols.Select(c => new UnifiedColumn(c.Key, c.Label, c.Kind)).ToArray();

    /// <summary>
    /// The label becomes the first cell, so the value cells line up with the columns after the
    /// label column; Permission starts null and is set later with a with-expression where needed.
    /// </summary>
    internal static UnifiedRow Row(string kind, string label, params UnifiedCell[] values)
        => new UnifiedRow(kind, [UnifiedCell.Of(label), .. values], null);

    /// <summary>
    /// Every KPI built here has status "ok"; the forbidden KPI is built directly in Build.
    /// </summary>
    private static UnifiedKpi Kpi(string id, string label, string kind, long value, string definition)
        => new UnifiedKpi(id, label, kind, "ok", value, definition);

    /// <summary>
    /// Share in basis points, rounded half away from zero: 1,234 of 5,000 gives 2,468 (24.68%), and
    /// 1 of 3 gives 3,333. A zero or negative whole gives an empty cell instead of a division.
    /// </summary>
    private static UnifiedCell Pct(long part, long whole)
        => whole <= 0
            ? UnifiedCell.Empty
            : UnifiedCell.Pct((long)Math.Round((decimal)part * 10000m / whole, MidpointRounding.AwayFromZero));

    /// <summary>
    /// A zero count returns 0 instead of dividing; otherwise the result comes from
    /// MoneyMath.DivideRounded with RoundingMode.AwayFromZero.
    /// </summary>
    internal static long Divide(long amount, long count)
        => count == 0 ? 0 : MoneyMath.DivideRounded(amount, count, RoundingMode.AwayFromZero);

    /// <summary>
    /// A null channel code is named as pos, matching the grouping in ChannelsSection.
    /// </summary>
    private static string ChannelName(string? code) => SaleChannelNames.DisplayName(code ?? "pos");

    private static string SubtypeName(string checkType, string? orderSource)
    {
        // Known check types get display names; any other value is shown as it is.
        var type = checkType switch
        {
            "Table" => "Masa",
            "Delivery" => "Paket servis",
            "Takeaway" => "Gel-al",
            _ => checkType,
        };
        // A POS or missing source adds nothing, and unknown sources are shown raw. Example:
        // Delivery with Phone gives "Paket servis · Telefon", and Table with POS gives "Masa".
        string? source = orderSource switch
        {
            null or "POS" => null,
            "Phone" => "Telefon",
            "CallerId" => "Arayan numara",
            "Online" => "Online",
            "QR" => "QR sipariş",
            "ThirdParty" => "3. parti",
            _ => orderSource,
        };
        return source is null ? type : type + " · " + source;
    }

    private static string ServiceModeName(string mode) => mode switch
    {
        "DINE_IN" => "Burada (masada)",
        "TAKEAWAY" => "Al-götür",
        _ => mode,
    };

    /// <summary>Ürün adı + varyant adı; varyant adı ürün adında zaten geçiyorsa eklenmez.</summary>
    private static string DisplayProductName(string productName, string? variantName)
    {
        // Example: "Ayran" with variant "Büyük" gives "Ayran Büyük", while "Ayran Büyük" with
        // variant "büyük" stays "Ayran Büyük" because the check ignores case.
        var name = productName.Trim();
        if (string.IsNullOrWhiteSpace(variantName))
            return name;
        var variant = variantName.Trim();
        return name.Contains(variant, StringComparison.OrdinalIgnoreCase) ? name : name + " " + variant;
    }

    /// <summary>
    /// IsCollection treats every method not in this set as a collection, unknown codes included.
    /// </summary>
    private static readonly HashSet<string> NonCollectionMethods = new(StringComparer.Ordinal)
        { "CREDIT", "IKRAM" }; // Veresiye / Ödenmez tahsilat değildir.

    /// <summary>Ödeme yöntemlerinin gösterim sırası.</summary>
    private static readonly string[] MethodOrder = ["CASH", "CARD", "MEAL_CARD", "GIFT"];

    /// <summary>
    /// Dapper fills these settable properties by matching the column aliases in the tenant query.
    /// </summary>
    private sealed class TenantSectorRow
    {
        public string? IndustryType { get; set; }
        public string? CapabilityProfile { get; set; }
    }

    /// <summary>Bölümlerin ortak kullandığı, döküm okumasından türetilmiş değerler.</summary>
    internal sealed class Facts
    {
        /// <summary>
        /// Keyed by method code: GrossByMethod sums payment NetAmount before refunds, and
        /// RefundByMethod sums refund amounts.
        /// </summary>
        public Dictionary<string, long> GrossByMethod { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, long> CountByMethod { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, long> RefundByMethod { get; } = new(StringComparer.Ordinal);

        public Facts(DetailedReportReadModel detailed, UnifiedBreakdownQuery.Result b, UnifiedReportLayout? layout = null)
        {
            Detailed = detailed;
            B = b;
            // ToDictionary throws if two breakdown sales share a SaleId.
            SaleById = b.Sales.ToDictionary(s => s.SaleId, StringComparer.Ordinal);
            var effective = layout ?? UnifiedReportLayout.Full;
            HasRestaurantSalesInWindow = b.Sales.Any(s => s.CheckId is not null && s.InWindow == 1);
            // Layout flags can only add: check sales, voided lines or open checks switch
            // restaurant rows on even when the tenant profile does not.
            ShowRestaurantRows = effective.RestaurantChecks
                || b.Sales.Any(s => s.CheckId is not null)
                || b.VoidedLines.Count > 0
                || b.OpenChecks.Count > 0;
            // Couriers appear whenever restaurant rows do, and also for package service, dispatch
            // records or sales with a courier.
            ShowCouriers = ShowRestaurantRows || effective.PackageService || b.Dispatches.Count > 0
                || b.Sales.Any(s => s.CourierUserId is not null);
            // Online appears under the module license or when any sale has an "online:" channel.
            ShowOnline = effective.OnlineModule
                || b.Sales.Any(s => s.SaleChannel is not null && s.SaleChannel.StartsWith("online:", StringComparison.Ordinal));
            // Guests come only from in-window check sales, while RestaurantNet sums check sales
            // regardless of window.
            Guests = b.Sales.Where(s => s.CheckId is not null && s.InWindow == 1).Sum(s => s.GuestCount ?? 0);
            RestaurantNet = b.Sales.Where(s => s.CheckId is not null).Sum(s => s.NetMinor);

            // Every payment leg adds its NetAmount and one count under its method code.
            foreach (var p in b.Payments)
            {
                GrossByMethod[p.Method] = GrossByMethod.GetValueOrDefault(p.Method) + p.NetAmount;
                CountByMethod[p.Method] = CountByMethod.GetValueOrDefault(p.Method) + 1;
            }
            foreach (var r in b.RefundPayments)
                RefundByMethod[r.Method] = RefundByMethod.GetValueOrDefault(r.Method) + r.Amount;

            // Payment legs keep their amount and refund legs carry it negated; a missing name map
            // is replaced by an empty ordinal dictionary.
            MethodsByClass = PaymentMethodBreakdown.ByClass(
                b.Payments.Select(p => new PaymentMethodBreakdown.Leg(p.Method, p.EffectiveKod, p.NetAmount, 1))
                    .Concat(b.RefundPayments.Select(r => new PaymentMethodBreakdown.Leg(r.Method, r.EffectiveKod, -r.Amount, 0))),
                b.MethodNames ?? new Dictionary<string, string>(StringComparer.Ordinal));

            // Example: codes {GIFT, IKRAM, CASH, CREDIT} are ordered CASH, GIFT, CREDIT, IKRAM:
            // known codes first in MethodOrder order, then the rest in ordinal order.
            Methods = GrossByMethod.Keys.Union(RefundByMethod.Keys, StringComparer.Ordinal)
                .OrderBy(m => Array.IndexOf(MethodOrder, m) < 0 ? MethodOrder.Length : Array.IndexOf(MethodOrder, m))
                .ThenBy(m => m, StringComparer.Ordinal)
                .ToList();
            // Computed only after the dictionaries and Methods are filled, since NetOf reads them;
            // moving it earlier would yield zero.
            SalesCollectionNet = Methods.Where(IsCollection).Sum(NetOf);
            // Current-account collections come from the cash model, not from payment rows.
            CariCashCollection = detailed.Cash.CurrentAccountCollectionTotalMinor;
            CariCardCollection = detailed.Cash.CurrentAccountCardCollectionTotalMinor;
        }

        public DetailedReportReadModel Detailed { get; }
        public UnifiedBreakdownQuery.Result B { get; }
        public bool ShowRestaurantRows { get; }
        public bool ShowCouriers { get; }
        public bool ShowOnline { get; }
        public EndOfDayReadModel Eod => Detailed.EndOfDay;
        public IReadOnlyDictionary<string, UnifiedBreakdownQuery.SaleRow> SaleById { get; }
        public IReadOnlyDictionary<string, IReadOnlyList<PaymentMethodBreakdownItem>> MethodsByClass { get; }
        public IReadOnlyList<string> Methods { get; }
        public long SalesCollectionNet { get; }
        public long CariCashCollection { get; }
        public long CariCardCollection { get; }
        public bool HasRestaurantSalesInWindow { get; }
        public long Guests { get; }
        public long RestaurantNet { get; }

        /// <summary>
        /// Example: CARD payments of 8,000 and refunds of 500 give 7,500; a method absent from both
        /// dictionaries gives 0.
        /// </summary>
        public long NetOf(string method)
            => GrossByMethod.GetValueOrDefault(method) - RefundByMethod.GetValueOrDefault(method);

        public static bool IsCollection(string method) => !NonCollectionMethods.Contains(method);

        /// <summary>
        /// Always the end-of-day net, which ControlSection uses as the reference for every equality
        /// check.
        /// </summary>
        public long NetSales => Eod.NetSalesMinor;
    }
}
