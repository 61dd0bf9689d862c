/*
 * Collects weekly, per-product sales and return totals from the local database and submits them to
 * the central catalog as demand signals. RunOnceAsync resolves the tenant, checks that the client
 * is enabled and picks the week window with WeeksToSend. It then builds signals with
 * AggregateWeekAsync for each week and sends them in chunks of BatchSize. A "demand_backfill_done"
 * sync-state flag decides whether the window is the configured backfill length or two weeks.
 * MarkRunAsync sets that flag only after a round finishes without an early return.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// Merkezi katalog talep sinyali yayını: cihazın satış/iade verisi haftalık, ürün bazında toplanıp
/// merkezi kataloğa gönderilir.
///
/// Ürünlerin YANINA tekil fiyat gitmez; yalnız toplu tipler: satış/iade adetleri, fiş/satır sayıları,
/// brüt tutar, ortalama/min/max birim fiyat ve ilk/son satış zamanı; haftalık zaman dilimiyle.
///
/// Replay için state yok: her tur penceredeki haftaları yeniden toplar ve gönderir.
/// Backfill: ilk koşu ayarlanan sayıda (en az 2) hafta; sonrasında son 2 hafta. Gönderim 500'lük
/// toplu batch'ler, onay madde bazında.
/// </summary>
public sealed class DemandSignalService
{
    /// <summary>
    /// Unavailable is true only when the client reports it is not enabled or a batch submit returns
    /// Unavailable; a missing tenant returns all zeros with Unavailable false.
    /// </summary>
    public sealed record RunOutcome(int Weeks, int Signals, int Sent, bool Unavailable);

    public const int BatchSize = 500;

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly ICentralCatalogClient _client;
    private readonly TimeProvider _clock;
    private readonly CentralCatalogOptions _options;
    /// <summary>
    /// Optional; it is only passed through to ResolveTenantIdAsync.
    /// </summary>
    private readonly IConfiguration? _configuration;
    private readonly ILogger<DemandSignalService> _logger;

    public DemandSignalService(IDbConnectionFactory factory, SqlDialect dialect, ICentralCatalogClient client,
        TimeProvider clock, CentralCatalogOptions options, ILogger<DemandSignalService> logger,
        IConfiguration? configuration = null)
    {
        _factory = factory; _dialect = dialect; _client = client; _clock = clock;
        _options = options; _logger = logger; _configuration = configuration;
    }

    /// <summary>Bir talep sinyali turu. Ulaşılamazsa (Unavailable) atlanır; sonraki periyotta tekrar.</summary>
    public async Task<RunOutcome> RunOnceAsync(CancellationToken ct)
    {
        // One open connection serves the tenant lookup, the sync-state reads and writes, and every
        // weekly query of the round.
        using var conn = _factory.Create();
        conn.Open();

        var tenantId = await CentralCatalogSyncState.ResolveTenantIdAsync(conn, _configuration, ct);
        if (tenantId is null) return new RunOutcome(0, 0, 0, false);

        var connected = await _client.IsEnabledAsync(tenantId, ct);
        if (!connected) return new RunOutcome(0, 0, 0, true);

        var now = _clock.GetUtcNow();
        // Any stored value other than "1", including a missing one, counts as backfill not done,
        // so the wider window is used.
        var backfillDone = await CentralCatalogSyncState.GetAsync(conn, tenantId, "demand_backfill_done", ct) == "1";
        // Backfill tamamlandıysa son 2 hafta; değilse ilk koşu ayarlanan backfill penceresi (en az 2 hafta).
        var weeks = WeeksToSend(now, backfillDone ? 2 : Math.Max(2, _options.DemandBackfillWeeks));

        var signals = new List<CatalogDemandSignal>();
        foreach (var week in weeks)
            signals.AddRange(await AggregateWeekAsync(conn, tenantId, week, ct));

        // An empty window still marks the run, so a device with no sales completes its backfill
        // and moves to the two-week window.
        if (signals.Count == 0)
        {
            await MarkRunAsync(conn, tenantId, now, backfillDone, ct);
            return new RunOutcome(weeks.Count, 0, 0, false);
        }

        var sent = 0;
        // Chunk keeps list order, so 1200 signals go out as batches of 500, 500 and 200.
        foreach (var batch in signals.Chunk(BatchSize))
        {
            var result = await _client.SubmitDemandSignalsAsync(batch, tenantId, ct);
            // Returning here skips MarkRunAsync, so an unfinished backfill is attempted again in
            // full; batches already accepted this round are recomputed and sent again next time.
            if (result.Status == CentralCatalogSubmitStatus.Unavailable)
            {
                // Sunucu ulaşılamaz/kapalı: state'e yazılmaz (tur tam dönünce MarkRunAsync tek sefer işler);
                // bir sonraki periyotta yeniden denenir.
                _logger.LogInformation(
                    "Merkezi katalog talep sinyali ertelendi (sunucu ulaşılamaz/kapalı); {Count} sinyal sonraki turda.",
                    signals.Count - sent);
                return new RunOutcome(weeks.Count, signals.Count, sent, true);
            }
            // Also returns before MarkRunAsync, so neither the last-run time nor the backfill flag
            // is written for this round.
            if (result.Status == CentralCatalogSubmitStatus.RejectedBatch)
            {
                // Toplu red: bu tur atlanır; bir sonraki periyot yeniden toplar ve gönderir.
                _logger.LogWarning(
                    "Merkezi katalog talep sinyali toplu reddedildi (http={Status}); tur atlandı.",
                    result.HttpStatus);
                return new RunOutcome(weeks.Count, signals.Count, sent, false);
            }

            // Only accepted items are counted; per-item rejections are logged with their distinct
            // reasons and are not retried within this round.
            sent += result.AcceptedCount;
            if (result.Rejected.Count > 0)
                _logger.LogWarning(
                    "Merkezi katalog {Count} talep sinyalini madde bazında reddetti: {Reasons}.",
                    result.Rejected.Count, string.Join(",", result.Rejected.Select(r => r.Reason).Distinct()));
        }

        await MarkRunAsync(conn, tenantId, now, backfillDone, ct);
        _logger.LogInformation(
            "Merkezi katalog talep sinyali turu: hafta={Weeks} sinyal={Signals} gönderilen={Sent}.",
            weeks.Count, signals.Count, sent);
        return new RunOutcome(weeks.Count, signals.Count, sent, false);
    }

    private static async Task MarkRunAsync(IDbConnection conn, string tenantId, DateTimeOffset now,
        bool backfillDone, CancellationToken ct)
    {
        // The round-trip "O" format keeps the offset, and the same clock value is passed as the
        // write time.
        await CentralCatalogSyncState.SetAsync(conn, tenantId, "demand_last_run_at", now.ToString("O"), now, ct);
        // The flag is written once; later rounds read "1" and pass backfillDone as true, which
        // skips this write.
        if (!backfillDone)
            await CentralCatalogSyncState.SetAsync(conn, tenantId, "demand_backfill_done", "1", now, ct);
    }

    /// <summary>
    /// Gönderim penceresindeki hafta başları (her biri Pazartesi): mevcut haftadan geriye doğru
    /// <paramref name="count"/> hafta. Mevcut hafta kapanmamış olsa da pencereye dahildir.
    /// </summary>
    public static IReadOnlyList<DateOnly> WeeksToSend(DateTimeOffset now, int count)
    {
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        // DayOfWeek numbers Sunday as 0, so Sunday gives (0+6)%7 = 6 and Wednesday gives (3+6)%7 =
        // 2, both landing on the preceding Monday.
        var daysFromMonday = ((int)today.DayOfWeek + 6) % 7; // Pzt=0 … Paz=6
        var currentWeekStart = today.AddDays(-daysFromMonday);
        var weeks = new List<DateOnly>(count);
        // Weeks are listed newest first; a count of 3 on a Wednesday yields this Monday, then the
        // Mondays 7 and 14 days earlier.
        for (var i = 0; i < count; i++)
            weeks.Add(currentWeekStart.AddDays(-7 * i));
        return weeks;
    }

    private async Task<List<CatalogDemandSignal>> AggregateWeekAsync(IDbConnection conn, string tenantId,
        DateOnly weekStart, CancellationToken ct)
    {
        // Week bounds are UTC midnights, and both queries use them as a half-open range, start
        // inclusive and end exclusive.
        var from = new DateTimeOffset(weekStart.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var to = from.AddDays(7);
        var args = new { TenantId = tenantId, FromUtc = from, ToUtc = to };

        var sales = (await conn.QueryAsync<SalesRow>(new CommandDefinition(SalesSql(_dialect), args,
            cancellationToken: ct))).ToList();
        // Returns are only looked up for weeks with sales, and returns for products without sales
        // that week are dropped because the loop below runs over sales rows.
        if (sales.Count == 0) return new List<CatalogDemandSignal>(); // boş hafta → sinyal yok

        // ToDictionary would throw on a repeated product id; the query's GROUP BY keeps ids
        // unique.
        var returns = (await conn.QueryAsync<ReturnRow>(new CommandDefinition(ReturnsSql(_dialect), args,
            cancellationToken: ct))).ToDictionary(r => r.ProductId, r => r.ReturnedQtyScaled, StringComparer.Ordinal);

        // Barkod: birincil barkod (varyantsız). Barkodu olmayan ürünler barkodsuz (null) gönderilir.
        var barcodeRows = await conn.QueryAsync<BarcodeRow>(new CommandDefinition(
            @"SELECT product_id AS ProductId, barcode AS Barcode
  FROM product_barcodes
 WHERE tenant_id = @TenantId AND deleted_at IS NULL AND is_primary = 1
   AND (variant_id IS NULL OR variant_id = '')", new { TenantId = tenantId }, cancellationToken: ct));
        // The barcode query has no week filter and is repeated for each week; when a product has
        // several matching rows, the first one returned is kept.
        var barcodeByProduct = barcodeRows
            .GroupBy(b => b.ProductId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Barcode, StringComparer.Ordinal);

        var weekText = weekStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var signals = new List<CatalogDemandSignal>(sales.Count);
        foreach (var s in sales)
        {
            // Quantities are stored scaled by 1000, so 2500 becomes 2.5 units; a missing return
            // entry leaves returnedScaled at 0.
            var soldQty = (decimal)s.SoldQtyScaled / 1000m;
            returns.TryGetValue(s.ProductId, out var returnedScaled);
            signals.Add(new CatalogDemandSignal(
                LocalProductId: s.ProductId,
                Barcode: barcodeByProduct.TryGetValue(s.ProductId, out var bc) ? bc : null,
                Name: s.Name,
                WeekStart: weekText,
                Unit: s.Unit,
                IsWeighted: s.IsWeighted != 0,
                SoldQty: soldQty,
                ReturnQty: (decimal)returnedScaled / 1000m,
                ReceiptCount: (int)s.ReceiptCount,
                LineCount: (int)s.LineCount,
                GrossMinor: s.GrossMinor,
                AvgSalePriceMinor: s.SoldQtyScaled > 0 ? (long?)Math.Round((decimal)s.GrossMinor * 1000m / s.SoldQtyScaled) : null,
                MinSalePriceMinor: s.MinPriceMinor,
                MaxSalePriceMinor: s.MaxPriceMinor,
                FirstSoldAt: ParseTimestamp(s.FirstSoldAt),
                LastSoldAt: ParseTimestamp(s.LastSoldAt)));
        }
        return signals;
    }

    /// <summary>
    /// Null or unparsable text becomes null; text without an offset is read as UTC and the result
    /// is converted to UTC.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ts) ? ts : null;

    /// <summary>
    /// Refunded and partially refunded sales still count toward sold totals; returns are subtracted
    /// nowhere here and are reported separately as ReturnQty.
    /// </summary>
    private static string SalesSql(SqlDialect dialect) => $@"SELECT l.product_id AS ProductId,
       MAX(p.name) AS Name,
       MAX(p.unit) AS Unit,
       {dialect.AsLong("MAX(p.is_weighted)")} AS IsWeighted,
       {dialect.AsLong("SUM(l.quantity)")} AS SoldQtyScaled,
       COUNT(DISTINCT s.id) AS ReceiptCount,
       COUNT(*) AS LineCount,
       {dialect.AsLong("SUM(l.line_total)")} AS GrossMinor,
       {dialect.AsLong("MIN(l.unit_price)")} AS MinPriceMinor,
       {dialect.AsLong("MAX(l.unit_price)")} AS MaxPriceMinor,
       {dialect.TimestampAsText("MIN(s.completed_at)")} AS FirstSoldAt,
       {dialect.TimestampAsText("MAX(s.completed_at)")} AS LastSoldAt
  FROM sale_lines l
  JOIN sales s ON s.id = l.sale_id
  JOIN products p ON p.id = l.product_id
 WHERE s.tenant_id = @TenantId
   AND s.status IN ('Completed','Refunded','PartiallyRefunded')
   AND s.completed_at >= @FromUtc AND s.completed_at < @ToUtc
 GROUP BY l.product_id";

    /// <summary>
    /// Returns are dated by their own created_at, not by the sale they reverse, so a return can
    /// fall in a different week than its sale.
    /// </summary>
    private static string ReturnsSql(SqlDialect dialect) =>
        $@"SELECT rl.product_id AS ProductId, {dialect.AsLong("SUM(rl.returned_quantity)")} AS ReturnedQtyScaled
  FROM return_lines rl
  JOIN returns r ON r.id = rl.return_id
 WHERE r.tenant_id = @TenantId
   AND r.created_at >= @FromUtc AND r.created_at < @ToUtc
 GROUP BY rl.product_id";

    /// <summary>
    /// Numeric columns are read as long, and IsWeighted becomes true for any nonzero value; the
    /// minimum and maximum prices are nullable.
    /// </summary>
    private sealed class SalesRow
    {
        public string ProductId { get; set; } = ""; public string Name { get; set; } = "";
        public string Unit { get; set; } = "ADET"; public long IsWeighted { get; set; }
        public long SoldQtyScaled { get; set; } public long ReceiptCount { get; set; }
        public long LineCount { get; set; } public long GrossMinor { get; set; }
        public long? MinPriceMinor { get; set; } public long? MaxPriceMinor { get; set; }
        public string? FirstSoldAt { get; set; } public string? LastSoldAt { get; set; }
    }
    private sealed class ReturnRow { public string ProductId { get; set; } = ""; public long ReturnedQtyScaled { get; set; } }
    private sealed class BarcodeRow { public string ProductId { get; set; } = ""; public string Barcode { get; set; } = ""; }
}
