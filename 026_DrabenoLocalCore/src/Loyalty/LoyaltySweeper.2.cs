using System.Data;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Loyalty.Contract;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>COMMIT / REVERSE / FEED outbox'una süpür. Zaman-damgası karşılaştırması DIALECT
/// ile (Postgres timestamptz / SQLite TEXT DateTimeOffset).</summary>
public sealed class LoyaltySweeper
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads for every payload
    /// written here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;
    private readonly LoyaltyOutboxRepository _outbox;
    private readonly LoyaltyOptions _options;
    private readonly LoyaltySaleFeedQueue? _feed;

    public LoyaltySweeper(IDbConnectionFactory factory, SqlDialect dialect, LoyaltyOutboxRepository outbox, LoyaltyOptions options, LoyaltySaleFeedQueue? feed = null)
    { _feed = feed;
        _factory = factory;
        _dialect = dialect;
        _outbox = outbox;
        _options = options;
    }

    /// <summary>
    /// The return and cancel queries only pick sales whose "commit:" key is already in the outbox,
    /// so commits are swept first. The two feed sweeps run only when a feed queue was supplied;
    /// otherwise they report zero.
    /// </summary>
    public async Task<SweepSummary> SweepAsync(string tenantId, DateTimeOffset? enabledSince, CancellationToken ct)
    {
        // Without an enable date, every sale since the Unix epoch qualifies. Only the commit and
        // feed sweeps are bounded by this date. The reverse sweeps follow whatever was already
        // queued.
        var since = (enabledSince ?? DateTimeOffset.UnixEpoch).ToUniversalTime();
        var commits = await SweepCommitsAsync(tenantId, since, ct);
        var returns = await SweepReturnsAsync(tenantId, ct);
        var cancels = await SweepCancelsAsync(tenantId, ct);
        var feeds = _feed is null ? 0 : await SweepFeedAsync(_feed, tenantId, since, ct);
        var feedReverses = _feed is null ? 0 : await SweepFeedReversesAsync(_feed, tenantId, ct);
        return new SweepSummary(commits, returns, cancels, feeds, feedReverses);
    }

    /// <summary>
    /// Refunded and partially refunded sales are still committed, because the reverse sweeps only
    /// act on sales that have a commit.
    /// </summary>
    private async Task<int> SweepCommitsAsync(string tenantId, DateTimeOffset since, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // The first NOT EXISTS stops a second commit. The second skips a sale that already went to
        // the anonymous feed. Ordering oldest first with LIMIT means a backlog larger than
        // BatchSize drains over several sweeps.
        const string sql = """
            SELECT s.id
            FROM sales s
            WHERE s.tenant_id=@TenantId
              AND s.customer_id IS NOT NULL
              AND s.status IN ('Completed','PartiallyRefunded','Refunded')
              AND s.fiscal_status IN ('FiscalCompleted','NotRequired')
              AND s.created_at >= {0}
              AND NOT EXISTS (SELECT 1 FROM loyalty_outbox o WHERE o.tenant_id=s.tenant_id AND o.idempotency_key = 'commit:' || s.id)
              AND NOT EXISTS (SELECT 1 FROM loyalty_sale_feed f WHERE f.tenant_id=s.tenant_id AND f.sale_id=s.id AND f.kind='FEED')
            ORDER BY s.created_at
            LIMIT @Batch
            """;
        // Only the dialect's SQL fragment is formatted into the text. The since value itself stays
        // a bound parameter.
        var ids = (await conn.QueryAsync<string>(
            new CommandDefinition(string.Format(sql, _dialect.TimestampFromText("@Since")),
                new { TenantId = tenantId, Since = since, Batch = _options.BatchSize }, cancellationToken: ct))).ToList();
        var count = 0;
        foreach (var id in ids)
        {
            var payload = JsonSerializer.Serialize(new { SaleId = id }, Json);
            // Other sweeps look for the "commit:" key format, so changing it breaks their EXISTS
            // checks. Only enqueues that report success are counted.
            var ok = await _outbox.EnqueueAsync(tenantId, "COMMIT", id, payload, $"commit:{id}", _options.MaxAttempts, ct);
            if (ok) count++;
        }
        return count;
    }

    /// <summary>
    /// There is one REVERSE per return, not per sale, so a sale with several partial returns gets
    /// one reverse for each.
    /// </summary>
    private async Task<int> SweepReturnsAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Orijinal COMMIT göndermiş (sentLoyalty) ve REVERSE'i henüz yazılmamış iadeler.
        const string sql = """
            SELECT r.id AS Id, r.original_sale_id AS SaleId, r.total_amount AS TotalAmount, s.grand_total AS GrandTotal
            FROM returns r
            JOIN sales s ON s.id = r.original_sale_id
            WHERE r.tenant_id=@TenantId
              AND EXISTS (SELECT 1 FROM loyalty_outbox o WHERE o.tenant_id=r.tenant_id AND o.idempotency_key = 'commit:' || s.id)
              AND NOT EXISTS (SELECT 1 FROM loyalty_outbox o2 WHERE o2.tenant_id=r.tenant_id AND o2.idempotency_key = 'reverse:' || r.id)
            ORDER BY r.created_at
            LIMIT @Batch
            """;
        var returns = (await conn.QueryAsync<ReturnRow>(
            new CommandDefinition(sql, new { TenantId = tenantId, Batch = _options.BatchSize }, cancellationToken: ct))).ToList();
        var count = 0;
        foreach (var r in returns)
        {
            // Satıra-düzey iade kalemleri.
            const string linesSql = """
                SELECT original_sale_line_id AS LineId, total_amount AS RefundKurus FROM return_lines WHERE return_id=@ReturnId
                """;
            // A return with no line rows still produces a reverse, with an empty line list.
            var lines = (await conn.QueryAsync<ReturnLineRow>(
                new CommandDefinition(linesSql, new { ReturnId = r.Id }, cancellationToken: ct))).ToList();
            // For example, returning 2500 kuruş of a 10000 kuruş sale sends RefundedKurus 2500 and
            // OrderTotalKurus 10000.
            var dto = new ReverseDto
            {
                ExternalSaleId = r.SaleId,
                ReturnId = r.Id,
                RefundedKurus = r.TotalAmount,
                OrderTotalKurus = r.GrandTotal,
                Lines = [.. lines.Select(l => new ReverseLineDto { LineId = l.LineId, RefundKurus = l.RefundKurus })]
            };
            dto.IndustryType = "RESTAURANT";
            var payload = JsonSerializer.Serialize(dto, Json);
            // Cancels use "reverse:cancel:" plus the sale id. A return id beginning with "cancel:"
            // would produce the same key.
            var ok = await _outbox.EnqueueAsync(tenantId, "REVERSE", r.Id, payload, $"reverse:{r.Id}", _options.MaxAttempts, ct);
            if (ok) count++;
        }
        return count;
    }

    /// <summary>
    /// A cancelled sale has no return row, so the whole grand total is reversed. Which cancelled
    /// sales fill a batch is left to the database, since there is no ORDER BY.
    /// </summary>
    private async Task<int> SweepCancelsAsync(string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Return kaydı yok ama puanı düşürülmeli — iptal edilen, komut gitmiş satış.
        const string sql = """
            SELECT s.id AS SaleId, s.grand_total AS GrandTotal
            FROM sales s
            WHERE s.tenant_id=@TenantId AND s.status='Cancelled'
              AND EXISTS (SELECT 1 FROM loyalty_outbox o WHERE o.tenant_id=s.tenant_id AND o.idempotency_key = 'commit:' || s.id)
              AND NOT EXISTS (SELECT 1 FROM loyalty_outbox o2 WHERE o2.tenant_id=s.tenant_id AND o2.idempotency_key = 'reverse:cancel:' || s.id)
            LIMIT @Batch
            """;
        var rows = (await conn.QueryAsync<CancelRow>(
            new CommandDefinition(sql, new { TenantId = tenantId, Batch = _options.BatchSize }, cancellationToken: ct))).ToList();
        var count = 0;
        foreach (var r in rows)
        {
            // ReturnId is built from the sale id. Equal refunded and order totals, such as 10000
            // and 10000, mark the full sale as reversed. No lines are sent.
            var payloadDto = new ReverseDto
            {
                ExternalSaleId = r.SaleId,
                ReturnId = $"cancel:{r.SaleId}",
                RefundedKurus = r.GrandTotal,
                OrderTotalKurus = r.GrandTotal
            };
            payloadDto.IndustryType = "RESTAURANT";
            var payload = JsonSerializer.Serialize(payloadDto, Json);
            var ok = await _outbox.EnqueueAsync(tenantId, "REVERSE", r.SaleId, payload, $"reverse:cancel:{r.SaleId}", _options.MaxAttempts, ct);
            if (ok) count++;
        }
        return count;
    }

        /// <summary>
        /// ClosedAt arrives as text from the dialect, so both databases map to a string.
        /// </summary>
        private sealed class FeedRow
    {
        public string SaleId { get; set; } = ""; public string? DocumentNo { get; set; }
        public long GrandTotal { get; set; } public long TotalDiscount { get; set; }
        public string? ClosedAt { get; set; } public string? FiscalReceiptNo { get; set; }
    }

    /// <summary>v1: tamamlanan VARLIK-TAŞIYAN satışlar (customer_id YOK — entitlement'lı satış KENDİ
    /// akışını kullanır, asla COMMIT olmaz) → loyalty_sale_feed. Drabeno ReceiptClosed.</summary>
    private async Task<int> SweepFeedAsync(LoyaltySaleFeedQueue feed, string tenantId, DateTimeOffset since, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Loyalty platform line_code'la gelen kafe/self-service siparişleri source=restaurant olarak yazar;
        // check köprüsü satışlara her zaman bağlı değil. Bu zincirde ayrı bir loyalty event kaynağı varken
        // aynı POS satışını tekrar FEED etmek cüzdana çift puan verir.
        const string sql = """
            SELECT s.id AS SaleId, s.document_no AS DocumentNo, s.grand_total AS GrandTotal, s.total_discount AS TotalDiscount,
                   {0} AS ClosedAt,
                   (SELECT f.fiscal_receipt_no FROM fiscal_transactions f
                     WHERE f.sale_id = s.id AND f.status = 'FiscalCompleted' ORDER BY f.finished_at DESC LIMIT 1) AS FiscalReceiptNo
            FROM sales s
            WHERE s.tenant_id=@TenantId
              AND s.customer_id IS NULL
              AND s.status = 'Completed'
              AND s.fiscal_status IN ('FiscalCompleted','NotRequired')
              AND s.created_at >= {1}
              AND NOT EXISTS (SELECT 1 FROM loyalty_sale_feed f WHERE f.tenant_id=s.tenant_id AND f.sale_id=s.id AND f.kind='FEED')
              AND NOT EXISTS (SELECT 1 FROM loyalty_outbox o2 WHERE o2.tenant_id=s.tenant_id AND o2.idempotency_key = 'commit:' || s.id)
              AND NOT EXISTS (SELECT 1 FROM restaurant_checks c JOIN loyalty_platform_orders po ON po.check_id = c.id WHERE c.sale_id = s.id)
            ORDER BY s.created_at
            LIMIT @Batch
            """;
        // ClosedAt is completed_at, or created_at when that is null. The receipt subquery takes
        // the latest completed fiscal transaction.
        var rows = (await conn.QueryAsync<FeedRow>(
            new CommandDefinition(string.Format(sql, _dialect.TimestampAsText("COALESCE(s.completed_at, s.created_at)"), _dialect.TimestampFromText("@Since")),
                new { TenantId = tenantId, Since = since, Batch = _options.BatchSize }, cancellationToken: ct))).ToList();
        var count = 0;
        foreach (var r in rows)
        {
            // Offset-less text is read as UTC. A null or unparsable value falls back to the
            // current UTC time instead of skipping the row.
            var closed = DateTimeOffset.TryParse(r.ClosedAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var cd) ? cd.ToUniversalTime() : DateTimeOffset.UtcNow;
            // The fiscal receipt number is preferred, trimmed. When it is blank or whitespace, the
            // document number is used.
            var dto = new V1SaleDto
            {
                ExternalSaleId = r.SaleId,
                ReceiptNo = string.IsNullOrWhiteSpace(r.FiscalReceiptNo) ? r.DocumentNo! : r.FiscalReceiptNo!.Trim(),
                TotalKurus = r.GrandTotal,
                DiscountKurus = r.TotalDiscount,
                ClosedAt = closed.ToString("O")
            };
            var payload = JsonSerializer.Serialize(dto, Json);
            // The feed enqueue uses the same open connection as the query.
            var ok = await feed.EnqueueAsync(conn, tenantId, r.SaleId, "FEED", payload, ct);
            if (ok) count++;
        }
        return count;
    }

    /// <summary>v1: iade/iptal edilmiş entitlement'sız satışlar → REVERSE feed (sürekli döngü
    /// yok: yalnız bu türden REVERSE enqueue et'ler).</summary>
    private async Task<int> SweepFeedReversesAsync(LoyaltySaleFeedQueue feed, string tenantId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        const string sql = """
            SELECT s.id FROM sales s
            WHERE s.tenant_id=@TenantId AND s.status IN ('Refunded','Cancelled')
              AND EXISTS (SELECT 1 FROM loyalty_sale_feed f WHERE f.tenant_id=s.tenant_id AND f.sale_id=s.id AND f.kind='FEED')
              AND NOT EXISTS (SELECT 1 FROM loyalty_sale_feed f2 WHERE f2.tenant_id=s.tenant_id AND f2.sale_id=s.id AND f2.kind='REVERSE')
            LIMIT @Batch
            """;
        var ids = (await conn.QueryAsync<string>(
            new CommandDefinition(sql, new { TenantId = tenantId, Batch = _options.BatchSize }, cancellationToken: ct))).ToList();
        var count = 0;
        foreach (var id in ids)
        {
            // No amounts are sent; the reverse covers the whole fed sale.
            var payload = JsonSerializer.Serialize(new V1SaleReverseDto { ExternalSaleId = id, Reason = "WellaVel iade/iptal" }, Json);
            var ok = await feed.EnqueueAsync(conn, tenantId, id, "REVERSE", payload, ct);
            if (ok) count++;
        }
        return count;
    }

    private sealed class ReturnRow
    {
        public string Id { get; set; } = ""; public string SaleId { get; set; } = "";
        public long TotalAmount { get; set; } public long GrandTotal { get; set; }
    }
    private sealed class ReturnLineRow
    {
        public string LineId { get; set; } = ""; public long RefundKurus { get; set; }
    }
    private sealed class CancelRow
    {
        public string SaleId { get; set; } = ""; public long GrandTotal { get; set; }
    }
}

/// <summary>
/// The counts include only enqueues that reported success. The feed counts default to zero.
/// </summary>
public sealed record SweepSummary(int Commits, int Returns, int Cancels, int Feeds = 0, int FeedReverses = 0);
