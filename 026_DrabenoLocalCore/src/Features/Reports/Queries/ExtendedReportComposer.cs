/*
 * Builds the slow-moving, stock, profitability, profit-loss, supplier-purchase, ikram, waste and
 * VAT report results, each as a (context, filter, data) triple. Every Compose method passes a
 * lambda to RunAsync, which opens a connection and a transaction for it. Inside the lambda,
 * ReportContextBuilder.BuildAsync runs first, then the report's own query, both on that same
 * connection and transaction. Some composers add warnings to the context based on counts the query
 * returned. ReportWireMapper then turns the context and the filter into wire objects. The
 * transaction commits only after the whole lambda has finished, and it is rolled back if any step
 * throws.
 */
using System.Data;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Queries;

/// <summary>
/// Beş rapor zarfını (`slow-moving`, `stock`, `profitability`,
/// `profit-loss`, `supplier-purchases`) ve ikram, fire ile KDV okumalarını
/// tek bir transaction içinde okuyan composer'ları barındırır.
///
/// <para>Her composer rapor bağlamını kurar, ilgili sorguyu çalıştırır ve
/// bağlam ile filtreyi wire modeline çevirip verilerle birlikte döner.</para>
/// </summary>
public static class ExtendedReportComposer
{
    /// <summary>
    /// Passed to SlowMovingQuery.RunAsync as its count argument on every slow-moving request;
    /// nothing here lets a caller override it.
    /// </summary>
    private const int DefaultSlowMoverCount = 20;

    public static async Task<(object Context, object Filter, SlowMovingReadModel Domain)> ComposeSlowMovingAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock, bool pdfAvailable,
        CancellationToken ct)
    {
        // clock.GetUtcNow() is read inside the lambda, so the generation time is taken after the
        // connection and transaction are open.
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            var (context, _) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options, dialect,
                clock.GetUtcNow(), pdfAvailable, ct);
            var domain = await SlowMovingQuery.RunAsync(conn, tx, scope, filter, options, dialect, DefaultSlowMoverCount, ct);
            // Only the slow-moving report maps the builder's context unchanged and discards the
            // second value BuildAsync returns.
            return (Context: (object)ReportWireMapper.MapContext(context), Filter: (object)ReportWireMapper.MapFilter(filter), Domain: domain);
        }, ct);
    }

    /// <summary>
    /// StockQuery receives no filter, only the generation time. The date range therefore shapes the
    /// context and the echoed filter, but never the stock figures.
    /// </summary>
    public static async Task<(object Context, object Filter, StockReadModel Domain)> ComposeStockAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock, bool pdfAvailable,
        CancellationToken ct)
    {
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            // One instant serves both as the context's generation time and as the stock query's
            // reference time, so the two can never differ.
            var generatedAt2 = clock.GetUtcNow();
            var (context, _) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options, dialect,
                generatedAt2, pdfAvailable, ct);
            // Stok raporu her zaman "şu an" anlık görüntüsüdür; seçilen tarih
            // aralığı miktarı etkilemez. Bu durum uyarı olarak taşınır.
            // Raporu değersiz gösteren iki durum ayrı uyarılarla işaretlenir:
            // alış fiyatı hiç tanımlanmamış ürünler (stok değeri sıfır görünür)
            // ve ağırlıklı ortalama maliyeti henüz hesaplanmamış ürünler
            // (değer güncel alış fiyatıyla tahmin edilir).
            var domain = await StockQuery.RunAsync(conn, tx, scope, options, dialect, generatedAt2, ct);
            // Append followed by ToList builds a new list and leaves context.Warnings untouched.
            // The snapshot warning is added on every stock request, after any warnings the builder
            // already produced.
            var warnings2 = context.Warnings
                .Append(new ReportWarning("STOCK_IS_CURRENT_SNAPSHOT",
                    "Stok raporu her zaman güncel bir anlık görüntüdür; seçilen tarih aralığı stok miktarını etkilemez."))
                .ToList();
            // A zero count adds nothing; otherwise the affected product count goes in as the
            // warning's third argument.
            if (domain.MissingCostProductCount > 0)
                warnings2.Add(new ReportWarning("PRODUCTS_WITH_MISSING_COST_DATA",
                    "Bazı ürünlerin alış fiyatı tanımlı değil; bu ürünlerin stok değeri 0 olarak gösterilir, gerçek değeri yansıtmaz.",
                    domain.MissingCostProductCount));
            if (domain.FallbackCostProductCount > 0)
            {
                // Alış fiyatına düşen ürün sayısı, stoğu sıfır olmayan ürün
                // sayısına ulaşıyorsa değerin tamamı alış fiyatıyla hesaplanmıştır.
                var withStock = domain.Items.Count(i => i.QuantityMinor != 0);
                // Example: 4 fallback products against 4 stocked items picks the
                // all-purchase-price message, while 2 against 4 picks the mixed message. Because
                // the check uses >=, a fallback count above the stocked count also picks the first
                // message.
                var message = domain.FallbackCostProductCount >= withStock
                    ? "Stok değeri güncel alış fiyatıyla hesaplandı; ağırlıklı ortalama maliyet henüz hesaplanmadı (Premium Depo: Depolar › Maliyeti yeniden hesapla)."
                    : "Stok değeri ağırlıklı ortalama maliyetle hesaplanır; ortalaması henüz olmayan ürünlerde güncel alış fiyatı kullanıldı.";
                warnings2.Add(new ReportWarning("STOCK_VALUE_USES_PURCHASE_PRICE", message, domain.FallbackCostProductCount));
            }

            // The with-expression yields a copy that carries the extended list. That copy, not the
            // original context, must be mapped, or the added warnings are lost.
            var contextWithWarnings = context with { Warnings = warnings2 };
            return (Context: (object)ReportWireMapper.MapContext(contextWithWarnings), Filter: (object)ReportWireMapper.MapFilter(filter), Domain: domain);
        }, ct);
    }

    public static async Task<(object Context, object Filter, ProfitabilityReadModel Domain)> ComposeProfitabilityAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock, bool pdfAvailable,
        CancellationToken ct)
    {
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            var (context, _) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options, dialect,
                clock.GetUtcNow(), pdfAvailable, ct);
            var domain = await ProfitabilityQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
            // When both counts are zero, the builder's warnings pass through unchanged, inside a
            // fresh list.
            var warnings = context.Warnings.ToList();
            // USES_CURRENT_COST_DATA counts sale lines, while PRODUCTS_WITH_MISSING_COST_DATA
            // counts products, so the two numbers are in different units.
            if (domain.CurrentCostLineCount > 0)
                warnings.Add(new ReportWarning("USES_CURRENT_COST_DATA",
                    "Bazı satış satırlarında satış anı maliyeti kayıtlı değil (eski satışlar); bu satırlar güncel alış fiyatıyla hesaplandı.",
                    domain.CurrentCostLineCount));
            if (domain.MissingCostProductCount > 0)
                warnings.Add(new ReportWarning("PRODUCTS_WITH_MISSING_COST_DATA",
                    "Bazı ürünlerin alış fiyatı tanımlı değil; bu ürünler için kâr marjı hesaplanamaz ve 0 olarak gösterilir.",
                    domain.MissingCostProductCount));
            var contextWithWarnings = context with { Warnings = warnings };

            return (Context: (object)ReportWireMapper.MapContext(contextWithWarnings), Filter: (object)ReportWireMapper.MapFilter(filter), Domain: domain);
        }, ct);
    }

    /// <summary>
    /// Uses the same two checks and warning codes as profitability. Only the missing-cost text
    /// differs: it says zero cost inflates gross profit, not that margin cannot be computed.
    /// </summary>
    public static async Task<(object Context, object Filter, ProfitLossReadModel Domain)> ComposeProfitLossAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock, bool pdfAvailable,
        CancellationToken ct)
    {
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            var (context, _) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options, dialect,
                clock.GetUtcNow(), pdfAvailable, ct);
            var domain = await ProfitLossQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
            var warnings = context.Warnings.ToList();
            if (domain.CurrentCostLineCount > 0)
                warnings.Add(new ReportWarning("USES_CURRENT_COST_DATA",
                    "Bazı satış satırlarında satış anı maliyeti kayıtlı değil (eski satışlar); bu satırlar güncel alış fiyatıyla hesaplandı.",
                    domain.CurrentCostLineCount));
            // A product missing cost data can raise this warning alongside USES_CURRENT_COST_DATA;
            // the two checks are independent.
            if (domain.MissingCostProductCount > 0)
                warnings.Add(new ReportWarning("PRODUCTS_WITH_MISSING_COST_DATA",
                    "Bazı ürünlerin alış fiyatı tanımlı değil; bu ürünlerin maliyeti 0 sayıldı ve brüt kâr olduğundan yüksek görünür.",
                    domain.MissingCostProductCount));
            var contextWithWarnings = context with { Warnings = warnings };

            return (Context: (object)ReportWireMapper.MapContext(contextWithWarnings), Filter: (object)ReportWireMapper.MapFilter(filter), Domain: domain);
        }, ct);
    }

    public static async Task<(object Context, object Filter, SupplierPurchaseReadModel Domain)> ComposeSupplierPurchasesAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock, bool pdfAvailable,
        CancellationToken ct)
    {
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            var (context, _) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options, dialect,
                clock.GetUtcNow(), pdfAvailable, ct);
            // The query result is not inspected here, and exactly one extra warning is added on
            // every request.
            var domain = await SupplierPurchaseQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
            // Tedarikçiye atfedilen satış miktarı dönem bazlı bir yaklaşımdır;
            // bu durum her zaman bir uyarı satırı olarak raporla birlikte taşınır.
            var warnings = context.Warnings
                .Append(new ReportWarning("SUPPLIER_ATTRIBUTION_IS_PERIOD_APPROXIMATE",
                    "Bu rapor, dönem içinde bir tedarikçiden alınan ile aynı dönemde satılan miktarı yan yana gösterir; FIFO/lot bazlı tüketim takibi olmadığından satılan birimin bu tedarikçiden geldiği garanti edilmez."))
                .ToList();
            // The extended copy is what gets mapped, so the approximation warning always reaches
            // the output.
            var contextWithWarnings = context with { Warnings = warnings };

            return (Context: (object)ReportWireMapper.MapContext(contextWithWarnings), Filter: (object)ReportWireMapper.MapFilter(filter), Domain: domain);
        }, ct);
    }

    /// <summary>
    /// İkram raporunun bağlamını, filtresini ve verisini tek transaction
    /// içinde okur.
    /// </summary>
    public static async Task<(object Context, object Filter, IkramReadModel Domain)> ComposeIkramAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock, bool pdfAvailable,
        CancellationToken ct)
    {
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            var (context, _) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options, dialect,
                clock.GetUtcNow(), pdfAvailable, ct);
            // No warnings are added for ikram; the builder's context goes to the mapper as built.
            var domain = await IkramQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct);
            return (
                Context: (object)ReportWireMapper.MapContext(context),
                Filter: (object)ReportWireMapper.MapFilter(filter),
                Domain: domain);
        }, ct);
    }

    /// <summary>
    /// Fire raporunun bağlamını, filtresini ve verisini tek transaction
    /// içinde okur; rapor saat dilimi fire sorgusuna aktarılır.
    /// </summary>
    public static async Task<(object Context, object Filter, WasteReadModel Domain)> ComposeWasteAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, string? warehouseId, ReportsOptions options,
        TimeProvider clock, bool pdfAvailable, CancellationToken ct)
    {
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            // This is the only composer that keeps the time zone BuildAsync returns, so the waste
            // query uses the same zone the context was built with.
            var (context, tz) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options,
                dialect, clock.GetUtcNow(), pdfAvailable, ct);
            // warehouseId is forwarded unchanged, including when it is null; this method applies
            // no filtering by warehouse itself.
            var domain = await WasteQuery.RunAsync(conn, tx, scope, filter, warehouseId, options,
                dialect, tz, ct, 50000);
            return (
                Context: (object)ReportWireMapper.MapContext(context),
                Filter: (object)ReportWireMapper.MapFilter(filter),
                Domain: domain!);
        }, ct);
    }

    /// <summary>
    /// KDV okumasını Gün Sonu sorgusu üzerinden, bağlam ve filtreyle
    /// birlikte tek transaction içinde yapar.
    /// </summary>
    public static async Task<(object Context, object Filter, EndOfDayReadModel Domain)> ComposeVatAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        ReportFilterRange filter, ReportsOptions options, TimeProvider clock, bool pdfAvailable,
        CancellationToken ct)
    {
        return await RunAsync(factory, dialect, async (conn, tx) =>
        {
            var (context, _) = await ReportContextBuilder.BuildAsync(conn, tx, scope, filter, options, dialect,
                clock.GetUtcNow(), pdfAvailable, ct);
            // The VAT reading reuses EndOfDayQuery and returns its EndOfDayReadModel as is, with
            // null passed as the final argument.
            var domain = await EndOfDayQuery.RunAsync(conn, tx, scope, filter, options, dialect, ct, null);
            return (
                Context: (object)ReportWireMapper.MapContext(context),
                Filter: (object)ReportWireMapper.MapFilter(filter),
                Domain: domain);
        }, ct);
    }

    /// <summary>
    /// Verilen okumayı tek bir transaction içinde çalıştırır; Postgres'te
    /// Repeatable Read yalıtımı kullanılır. Hata olursa transaction geri alınır.
    /// </summary>
    private static async Task<(object Context, object Filter, T Domain)> RunAsync<T>(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        Func<IDbConnection, IDbTransaction?, Task<(object Context, object Filter, T Domain)>> body,
        CancellationToken ct)
    {
        // The using declarations dispose the transaction first and then the connection when the
        // method exits, after either commit or rollback.
        using var conn = factory.Create();
        conn.Open();
        // On Postgres, Repeatable Read makes every read in the body see one snapshot, so context
        // and report data stay consistent even if writes land in between. Other dialects get the
        // provider's default isolation level.
        using var tx = dialect == SqlDialect.Postgres
            ? conn.BeginTransaction(IsolationLevel.RepeatableRead)
            : conn.BeginTransaction();
        try
        {
            // Commit runs only once the awaited body, including warning assembly and wire mapping,
            // has completed.
            var result = await body(conn, tx);
            tx.Commit();
            return result;
        }
        catch
        {
            // Any exception from the body, cancellation included, triggers a rollback, and the
            // bare throw rethrows it with its stack trace intact. If Rollback itself throws, that
            // exception replaces the original one.
            tx.Rollback();
            throw;
        }
    }
}
