/*
 * Queues caller-display commands in an outbox as restaurant checks and retail sales move through
 * the kitchen: a DISPLAY_CREATE when an order enters the screen, and a DISPLAY_READY or
 * DISPLAY_CANCEL when it leaves. Each public method first resolves the branch configuration and
 * returns quietly when there is none. It then opens a connection, reads the check, sale or ticket
 * rows and derives an entry key: a batch id for checks, a sale id for sales. Whether an entry is
 * still open is read back from the outbox itself, as a non-Dead DISPLAY_CREATE with no READY or
 * CANCEL row for the same key. Each enqueue is followed by a write to the signal channel, and each
 * public method logs exceptions instead of rethrowing them.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>
/// CallerDisplay iş mantığı. Ekrana giren <i>siparişin</i> yaşam döngüsünü kuyruğa alır:
/// giriş (DISPLAY_CREATE) ve kapanış (DISPLAY_READY / DISPLAY_CANCEL).
/// İki akış:
/// <list type="bullet">
/// <item><description>Restoran: mutfak batch'leri ve mutfak fişleri. Hesabın ekranda açık bir girişi
/// varken ve o girişin fişleri henüz beklerken gelen yeni batch ayrı bir giriş açmaz.</description></item>
/// <item><description>Perakende: satış tamamlanınca.</description></item>
/// </list>
/// Herkese açık akışlar try/catch içindedir; hata yalnızca loglanır, restoran/kasa akışını bozmaz.
/// </summary>
public sealed class CallerDisplayService
{
    /// <summary>Bir kuyruk kaydı için gönderim denemesi üst sınırı.</summary>
    private const int MaxAttempts = 8;

    /// <summary>Ürün metninin üst sınırı. Aşan metin bu uzunlukta kesilir.</summary>
    private const int ItemsMaxLen = 480;

    /// <summary>
    /// A new connection is created for each public call, passed down to the private query helpers
    /// and disposed when that call ends.
    /// </summary>
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Supplies the SQL fragments for casting sums to long, booleans to int and timestamps to text,
    /// which keeps the queries here independent of the dialect.
    /// </summary>
    private readonly SqlDialect _dialect;
    /// <summary>
    /// Resolves configuration and view settings, and stores queued commands together with their
    /// dedupe key and attempt limit.
    /// </summary>
    private readonly CallerDisplayOutboxRepository _repo;
    /// <summary>
    /// Only its Writer is used here; one item is written after each outbox enqueue.
    /// </summary>
    private readonly CallerDisplaySignal _signal;
    private readonly ILogger<CallerDisplayService> _log;

    // Ekrandaki girişin fişleri: girişin anahtar batch'i ve hesabın ondan sonraki batch'leri.
    private const string CheckEntryTickets =
        """
        tenant_id=@TenantId AND check_id=@CheckId
        AND batch_id IN (SELECT b.id FROM kitchen_dispatch_batches b
                 WHERE b.check_id=@CheckId
                   AND b.batch_no >= (SELECT b0.batch_no FROM kitchen_dispatch_batches b0 WHERE b0.id=@Key))
        """;

    /// <summary>
    /// All dependencies are stored as given; the constructor does no other work.
    /// </summary>
    public CallerDisplayService(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        CallerDisplayOutboxRepository repo,
        CallerDisplaySignal signal,
        ILogger<CallerDisplayService> log)
    {
        _factory = factory;
        _dialect = dialect;
        _repo = repo;
        _signal = signal;
        _log = log;
    }

    /// <summary>
    /// Restoran — bir mutfak batch'i gönderilince ekrana giriş kuyruğa alınır; anahtar batch'in id'sidir.
    /// Hesabın açık girişi başka bir batch'e aitse ve o girişin başka batch'lerinde bekleyen fiş varsa
    /// yeni giriş açılmaz. Ürünler ve tutar bu batch'in eklenen kalemlerinden gelir.
    /// </summary>
    public async Task EnqueueCreateForCheckBatchAsync(
        AuthenticatedScope scope, string checkId, string batchId, CancellationToken ct)
    {
        try
        {
            // A null configuration means the screen is not set up for this branch, so nothing is
            // queued and no connection is opened.
            var config = await _repo.ResolveConfigAsync(scope.TenantId, scope.BranchId, ct);
            if (config is null) return; // yapılandırma yoksa ekran kapalı

            using var conn = _factory.Create();
            conn.Open();

            // The check header is scoped by tenant and branch; the LEFT JOIN keeps checks that
            // have no table, leaving TableName null.
            var header = await conn.QuerySingleOrDefaultAsync<OrderHeader>(
                new CommandDefinition(
                    """
                    SELECT c.check_no AS "OrderNumber", c.customer_name_snapshot AS "CustomerName",
                           t.name AS "TableName", c.check_type AS "CheckType"
                    FROM restaurant_checks c
                    LEFT JOIN restaurant_tables t ON t.id=c.table_id
                    WHERE c.id=@CheckId AND c.tenant_id=@TenantId AND c.branch_id=@BranchId
                    """,
                    new { CheckId = checkId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
            // A check that is unknown, or belongs to another tenant or branch, ends the flow
            // without logging.
            if (header is null) return;

            // An orderType of "delivery" marks a package order; only "table" orders later pass the
            // table name on.
            var orderType = CallerDisplayOrderTypes.FromCheckType(header.CheckType);
            var isPackage = orderType == "delivery";
            var view = await _repo.ResolveViewSettingsAsync(scope.TenantId, scope.BranchId, ct);

            // Paket siparişleri gösterilmiyorsa giriş açılmaz.
            if (isPackage && !view.ShowPackageOrders) return;

            // Items are built before the open-entry check, so a batch that added no lines returns
            // here without any outbox lookup.
            var items = await BuildItemsForTicketsAsync(conn, "check_id=@CheckId AND batch_id=@BatchId",
                new { CheckId = checkId, BatchId = batchId }, ct);
            if (items is null) return; // bu batch'te eklenen kalem yok

            // Hesabın ekranda açık girişi hâlâ bekleyen fişlere sahipse bu batch ona katılır.
            var key = await FindOpenCheckEntryAsync(conn, scope, checkId, ct);
            // The flow goes on to create an entry for this batch when there is no open entry or
            // the open entry is keyed by this same batch. Otherwise it counts unfinished tickets
            // of the open entry, leaving out this batch. Example: the entry key is at batch_no 2
            // and this batch is 4. If tickets from batches 2 or 3 are still pending, this batch
            // joins that entry and nothing is queued; if they are all Ready, Completed or
            // Cancelled, a new entry keyed by this batch is opened.
            if (key is not null && key != batchId)
            {
                var pending = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    $"""
                    SELECT COUNT(*) FROM kitchen_tickets
                    WHERE {CheckEntryTickets} AND batch_id<>@BatchId
                      AND status NOT IN ('Ready','Completed','Cancelled')
                    """,
                    new { scope.TenantId, CheckId = checkId, Key = key, BatchId = batchId }, cancellationToken: ct));
                if (pending > 0) return;
            }

            // The amount is the sum of line_total, in minor units, for check lines that this
            // batch's tickets added (action 'ADD'). COALESCE turns an empty set into 0, which
            // EnqueueCreateAsync later sends as no amount.
            var amountMinor = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                $"""
                SELECT COALESCE({_dialect.AsLong("SUM(l.line_total)")}, 0) FROM restaurant_check_lines l
                WHERE l.id IN (SELECT ktl.check_line_id FROM kitchen_ticket_lines ktl
                               JOIN kitchen_tickets kt ON kt.id=ktl.kitchen_ticket_id
                               WHERE kt.check_id=@CheckId AND kt.batch_id=@BatchId AND ktl.action='ADD')
                """,
                new { CheckId = checkId, BatchId = batchId }, cancellationToken: ct));

            // The batch creation time is read as dialect text and normalised by ToIsoUtc; a
            // missing or unparseable value becomes null.
            var orderedAt = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                $"SELECT {_dialect.TimestampAsText("created_at")} FROM kitchen_dispatch_batches WHERE id=@BatchId",
                new { BatchId = batchId }, cancellationToken: ct));

            // The table name is sent only for table orders, and the view options depend on whether
            // this is a package order.
            await EnqueueCreateAsync(scope, batchId, header.OrderNumber,
                CleanCustomerName(header.CustomerName), items,
                amountMinor, ToIsoUtc(orderedAt), orderType,
                orderType == "table" ? header.TableName : null,
                view.ToOptions(isPackage), ct);
        }
        catch (Exception ex)
        {
            // Logged only as a warning, so the calling kitchen dispatch flow continues.
            _log.LogWarning(ex, "CallerDisplay create (restoran) kuyruğa alınamadı. checkId={CheckId} batchId={BatchId}",
                checkId, batchId);
        }
    }

    /// <summary>
    /// Perakende — satış tamamlanınca ekrana giriş kuyruğa alınır; anahtar satışın id'sidir.
    /// Tutar satışın genel toplamı, ürünler satışın mutfak fişlerindeki eklenen kalemlerdir.
    /// </summary>
    public async Task EnqueueCreateForSaleAsync(AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        try
        {
            var config = await _repo.ResolveConfigAsync(scope.TenantId, scope.BranchId, ct);
            if (config is null) return;

            using var conn = _factory.Create();
            conn.Open();

            // NameEnabled comes from the terminal's self-service name setting and defaults to 0
            // when the terminal row or its value is missing. CariName comes from the linked
            // customer account, if there is one.
            var header = await conn.QuerySingleOrDefaultAsync<SaleHeader>(
                new CommandDefinition(
                    $"""
                    SELECT s.document_no AS "OrderNumber", s.grand_total AS "GrandTotalMinor", s.queue_no AS "QueueNo",
                           s.note AS "Note", COALESCE({_dialect.BoolAsInt("pts.self_service_name_enabled")}, 0) AS "NameEnabled",
                           ch.unvan AS "CariName", {_dialect.TimestampAsText("s.completed_at")} AS "CompletedAt"
                    FROM sales s
                    LEFT JOIN pos_terminal_settings pts
                      ON pts.tenant_id=s.tenant_id AND pts.branch_id=s.branch_id AND pts.terminal_id=s.terminal_id
                    LEFT JOIN cari_hesap ch ON ch.id=s.customer_id
                    WHERE s.id=@SaleId AND s.tenant_id=@TenantId AND s.branch_id=@BranchId
                    """,
                    new { SaleId = saleId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
            if (header is null) return;

            // Items come from every kitchen ticket of the sale rather than from a single batch, so
            // a sale with no added kitchen lines gets no screen entry.
            var items = await BuildItemsForTicketsAsync(conn, "sale_id=@SaleId",
                new { SaleId = saleId }, ct);
            if (items is null) return; // satışın mutfak fişlerinde eklenen kalem yok

            // Sıra numarası varsa o, yoksa belge no.
            string orderNumber = header.QueueNo == null ? header.OrderNumber : header.QueueNo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The sale note is used as the name only when the terminal enables self-service names.
            // If that is off, or the note is blank or phone-like, the customer account title is
            // tried next. Example: a note of "0532 111 2233" has eleven digits, so it is dropped
            // and the account title is used.
            string? customerName = CleanCustomerName(header.NameEnabled != 0 ? header.Note : null)
                ?? CleanCustomerName(header.CariName);
            var view = await _repo.ResolveViewSettingsAsync(scope.TenantId, scope.BranchId, ct);
            // Retail entries always have type "counter" and no table, their view options are built
            // as non-package, and the amount is the sale grand total.
            await EnqueueCreateAsync(scope, saleId, orderNumber, customerName, items,
                header.GrandTotalMinor, ToIsoUtc(header.CompletedAt), "counter", null,
                view.ToOptions(false), ct);
        }
        catch (Exception ex)
        {
            // Logged only, so the sale completion flow continues.
            _log.LogWarning(ex, "CallerDisplay create (retail) kuyruğa alınamadı. saleId={SaleId}", saleId);
        }
    }


    /// <summary>
    /// Mutfak fişinin durumu değişince — fişin ait olduğu açık girişin tüm fişleri bittiyse
    /// kapanış kuyruğa alınır.
    /// </summary>
    public async Task OnTicketStatusChangedAsync(AuthenticatedScope scope, string ticketId, CancellationToken ct)
    {
        try
        {
            var config = await _repo.ResolveConfigAsync(scope.TenantId, scope.BranchId, ct);
            if (config is null) return;

            using var conn = _factory.Create();
            conn.Open();

            // The ticket lookup is scoped by tenant and branch and reports whether the ticket
            // belongs to a check or to a sale.
            var ticket = await conn.QuerySingleOrDefaultAsync<TicketOwner>(new CommandDefinition(
                """
                SELECT check_id AS "CheckId", sale_id AS "SaleId" FROM kitchen_tickets
                WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId
                """,
                new { Id = ticketId, scope.TenantId, scope.BranchId }, cancellationToken: ct));
            if (ticket is null) return;

            // Sale ownership is checked first, and the return below stops a ticket that has a sale
            // id from reaching the check branch.
            if (!string.IsNullOrEmpty(ticket.SaleId))
            {
                // Ekrana girmemiş satış kapatılmaz.
                var opened = await IsEntryOpenAsync(conn, scope, ticket.SaleId, ct);
                // Without an open DISPLAY_CREATE for the sale there is nothing to close, so no
                // READY or CANCEL is queued.
                if (!opened) return;
                // For sales, the entry covers every ticket of the sale within the tenant.
                await CloseEntryWhenDoneAsync(conn, scope, ticket.SaleId,
                    "tenant_id=@TenantId AND sale_id=@SaleId",
                    new { scope.TenantId, SaleId = ticket.SaleId }, ct);
                return;
            }

            if (!string.IsNullOrEmpty(ticket.CheckId))
            {
                // The ticket's own batch is not used for checks. The newest open entry of the
                // check closes once all tickets from its key batch onward are finished.
                var key = await FindOpenCheckEntryAsync(conn, scope, ticket.CheckId, ct);
                if (key is null) return;
                await CloseEntryWhenDoneAsync(conn, scope, key, CheckEntryTickets,
                    new { TenantId = scope.TenantId, CheckId = ticket.CheckId, Key = key }, ct);
            }
        }
        catch (Exception ex)
        {
            // Any failure in lookup or enqueue is only logged, so the ticket status change itself
            // still goes through.
            _log.LogWarning(ex, "CallerDisplay ready/cancel kuyruğa alınamadı. ticketId={TicketId}", ticketId);
        }
    }

    /// <summary>
    /// Restoran — hesap iptal edilince ekrandaki açık girişi DISPLAY_CANCEL ile kapatır.
    /// </summary>
    public async Task EnqueueCancelForCheckAsync(AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        try
        {
            var config = await _repo.ResolveConfigAsync(scope.TenantId, scope.BranchId, ct);
            if (config is null) return;

            using var conn = _factory.Create();
            conn.Open();

            // Only the newest open entry is cancelled, and the check's ticket states are not
            // consulted.
            var key = await FindOpenCheckEntryAsync(conn, scope, checkId, ct);
            if (key is null) return;

            await EnqueueCloseAsync(scope, "DISPLAY_CANCEL", key, ct);
        }
        catch (Exception ex)
        {
            // Logged only, so the check cancellation flow continues.
            _log.LogWarning(ex, "CallerDisplay cancel (restoran) kuyruğa alınamadı. checkId={CheckId}", checkId);
        }
    }

    /// <summary>
    /// Girişin bekleyen fişi kalmadıysa kapanış kuyruğa alınır: en az bir fiş hazırlandıysa
    /// DISPLAY_READY, hepsi iptal edildiyse DISPLAY_CANCEL.
    /// </summary>
    private async Task CloseEntryWhenDoneAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope,
        string key, string ticketWhere, object args, CancellationToken ct)
    {
        // Both counts come from one query over the same ticket filter. Cancelled tickets count as
        // neither pending nor done.
        var counts = await conn.QuerySingleAsync<EntryTicketCounts>(new CommandDefinition(
            $"""
            SELECT COUNT(CASE WHEN status NOT IN ('Ready','Completed','Cancelled') THEN 1 END) AS "Pending",
                   COUNT(CASE WHEN status IN ('Ready','Completed') THEN 1 END) AS "Done"
            FROM kitchen_tickets WHERE {ticketWhere}
            """, args, cancellationToken: ct));

        if (counts.Pending > 0) return; // henüz bekleyen fiş var
        // Example: 2 Ready and 1 Cancelled give Pending 0 and Done 2, so DISPLAY_READY is queued;
        // 3 Cancelled give Done 0, so DISPLAY_CANCEL is queued. A filter that matches no tickets
        // also gives 0 and 0, which queues DISPLAY_CANCEL.
        await EnqueueCloseAsync(scope, counts.Done > 0 ? "DISPLAY_READY" : "DISPLAY_CANCEL", key, ct);
    }

    /// <param name="key">Ekran girişinin anahtarı (batch id veya satış id).</param>
    private async Task EnqueueCloseAsync(AuthenticatedScope scope, string command, string key, CancellationToken ct)
    {
        // The dedupe key is a command prefix plus the entry key, so repeated calls for the same
        // entry and command produce the same string. Any command other than DISPLAY_READY gets the
        // CANCEL- prefix.
        string dedupe = command == "DISPLAY_READY"
            ? $"READY-{key}"
            : $"CANCEL-{key}";

        // Close commands carry an empty JSON object as their payload, so the key alone identifies
        // the entry.
        await _repo.EnqueueAsync(scope.TenantId, scope.BranchId, command, key, "{}", dedupe, MaxAttempts, ct);
        // The signal is written after the enqueue, so the row already exists when the item is
        // written.
        await _signal.Writer.WriteAsync(string.Empty, ct);
    }

    /// <summary>
    /// Hesabın ekranda açık girişinin anahtarı: Dead olmayan, READY/CANCEL almamış DISPLAY_CREATE
    /// kaydı olan batch; birden fazlaysa en yeni batch. Yoksa null.
    /// </summary>
    private static async Task<string?> FindOpenCheckEntryAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        // Batch ids are read newest first by batch_no and then trimmed, so the first match below
        // is the newest open entry.
        var batchIds = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT id FROM kitchen_dispatch_batches WHERE check_id=@CheckId ORDER BY batch_no DESC
            """, new { CheckId = checkId }, cancellationToken: ct)))
            .Select(b => b.Trim())
            .ToList();
        // A check with no batches cannot have an entry; returning here also avoids querying with
        // an empty key list.
        if (batchIds.Count == 0) return null;

        // Dapper expands IN @Keys into one parameter per batch id. NOT EXISTS excludes keys that
        // already have any READY or CANCEL row, whatever that row's status.
        var open = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT o.external_order_id FROM caller_display_outbox o
            WHERE o.tenant_id=@TenantId AND o.command='DISPLAY_CREATE' AND o.status<>'Dead'
              AND o.external_order_id IN @Keys
              AND NOT EXISTS (SELECT 1 FROM caller_display_outbox x
                              WHERE x.tenant_id=o.tenant_id AND x.external_order_id=o.external_order_id
                                AND x.command IN ('DISPLAY_READY','DISPLAY_CANCEL'))
            """, new { scope.TenantId, Keys = batchIds }, cancellationToken: ct)))
            .ToHashSet(StringComparer.Ordinal);

        // Example: batches ordered 3, 2, 1 with open entries for batches 1 and 3 return batch 3's
        // id.
        return batchIds.FirstOrDefault(open.Contains);
    }

    /// <summary>
    /// Anahtarın ekranda açık bir girişi var mı: Dead olmayan, READY/CANCEL almamış DISPLAY_CREATE.
    /// </summary>
    private static async Task<bool> IsEntryOpenAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope, string key, CancellationToken ct)
    {
        // Applies the same open-entry test as FindOpenCheckEntryAsync, but to a single key; a
        // count above zero means the entry is open.
        var pending = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM caller_display_outbox o
            WHERE o.tenant_id=@TenantId AND o.command='DISPLAY_CREATE' AND o.status<>'Dead' AND o.external_order_id=@Key
              AND NOT EXISTS (SELECT 1 FROM caller_display_outbox x
                              WHERE x.tenant_id=o.tenant_id AND x.external_order_id=o.external_order_id
                                AND x.command IN ('DISPLAY_READY','DISPLAY_CANCEL'))
            """, new { scope.TenantId, Key = key }, cancellationToken: ct));
        return pending > 0;
    }

    private async Task EnqueueCreateAsync(
        AuthenticatedScope scope, string externalOrderId, string orderNumber, string? customerName,
        string items, long amountMinor, string? orderedAt,
        string orderType, string? tableName, CallerDisplayViewOptions display, CancellationToken ct)
    {
        // A blank order number, customer name, item text or table name is sent as null. The amount
        // is converted from minor units, so 12550 becomes 125.50, and zero or a negative amount
        // becomes null.
        var json = new CallerDisplayCreatePayload(
            ExternalOrderId: externalOrderId,
            OrderId: string.IsNullOrWhiteSpace(orderNumber) ? null : orderNumber,
            CustomerName: string.IsNullOrWhiteSpace(customerName) ? null : customerName.Trim(),
            Items: string.IsNullOrWhiteSpace(items) ? null : items,
            Amount: amountMinor <= 0 ? null : amountMinor / 100m, // minör → ana birim
            OrderedAt: orderedAt,
            OrderType: orderType,
            TableName: string.IsNullOrWhiteSpace(tableName) ? null : tableName.Trim(),
            Display: display);

        // The payload is serialized with web defaults, and the dedupe key is CREATE- plus the
        // entry key.
        await _repo.EnqueueAsync(scope.TenantId, scope.BranchId, "DISPLAY_CREATE", externalOrderId,
            JsonSerializer.Serialize(json, Json), $"CREATE-{externalOrderId}", MaxAttempts, ct);
        await _signal.Writer.WriteAsync(string.Empty, ct);
    }

    /// <summary>
    /// Koşula uyan mutfak fişlerindeki eklenen kalemlerden "2x Ürün, 1x Ürün" metni üretir.
    /// Kalem yoksa null; metin ItemsMaxLen'i aşarsa o uzunlukta kesilir.
    /// </summary>
    private async Task<string?> BuildItemsForTicketsAsync(
        System.Data.IDbConnection conn, string ticketWhere, object args, CancellationToken ct)
    {
        // Rows map to the tuple by column position. Only lines with action 'ADD' count, and they
        // are ordered by creation time, so the text follows the order in which items were added.
        var lines = (await conn.QueryAsync<(string Name, long Quantity)>(new CommandDefinition(
            // quantity_snapshot 1000 ölçekli tamsayı.
            $"""
            SELECT product_name_snapshot AS "ProductName", quantity_snapshot AS "Quantity"
            FROM kitchen_ticket_lines
            WHERE action='ADD' AND kitchen_ticket_id IN (SELECT id FROM kitchen_tickets WHERE {ticketWhere})
            ORDER BY created_at
            """, args, cancellationToken: ct))).ToList();
        // When there are no added lines the method returns null, and every caller then queues
        // nothing.
        if (lines.Count == 0) return null;

        // Example: quantities 2000 and 1500 for Tea and Cake give "2x Tea, 1.5x Cake".
        var text = string.Join(", ", lines.Select(l => $"{FormatQty(l.Quantity)}x {l.Name}"));
        // Text longer than 480 characters is cut at exactly 480, which can split a product name.
        return text.Length <= ItemsMaxLen ? text : text[..ItemsMaxLen];
    }

    /// <summary>
    /// Divides by 1000 and prints up to three decimals without trailing zeros in invariant culture:
    /// 1000 gives "1", 1250 gives "1.25" and 1234 gives "1.234".
    /// </summary>
    private static string FormatQty(long scaled) =>
        (scaled / 1000m).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>En az 10 rakam içeren ad (telefon numarası) ekranda gösterilmez; diğerleri kırpılıp döner.</summary>
    internal static string? CleanCustomerName(string? name)
    {
        // Null, empty or whitespace-only names become null, so callers can fall back with ??.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var t = name.Trim();
        // Only ASCII digits 0–9 are counted, wherever they appear. "Masa 5 Ali" is kept, while any
        // name holding ten or more digits is dropped.
        return t.Count(char.IsAsciiDigit) >= 10 ? null : t;
    }

    /// <summary>
    /// JsonSerializerDefaults.Web writes camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Zaman metnini UTC ISO biçimine çevirir; saat dilimi yoksa UTC varsayılır. Çözülemezse null.</summary>
    private static string? ToIsoUtc(string? text)
    {
        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
        // text that has one, so a value ending in +03:00 comes out three hours earlier. Null or
        // unparseable text returns null.
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)) return null;
        // The output has second precision, so fractional seconds are dropped.
        return dt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Receives the check header query; the SQL column aliases match these property names.
    /// </summary>
    private sealed record OrderHeader
    {
        public string OrderNumber { get; init; } = default!;
        public string? CustomerName { get; init; }
        public string? TableName { get; init; }
        public string CheckType { get; init; } = default!;
    }

    /// <summary>
    /// Receives the sale header query. GrandTotalMinor is in minor units, and a null QueueNo makes
    /// the document number the displayed order number.
    /// </summary>
    private sealed record SaleHeader
    {
        public string OrderNumber { get; init; } = default!;
        public long? QueueNo { get; init; }
        public long GrandTotalMinor { get; init; }
        public string? Note { get; init; }
        /// <summary>
        /// Holds the BoolAsInt result, where any non-zero value enables using the sale note as the
        /// name.
        /// </summary>
        public long NameEnabled { get; init; }
        public string? CariName { get; init; }
        public string? CompletedAt { get; init; }
    }

    /// <summary>
    /// When both ids are null or empty, OnTicketStatusChangedAsync queues nothing.
    /// </summary>
    private sealed record TicketOwner
    {
        public string? CheckId { get; init; }
        public string? SaleId { get; init; }
    }

    /// <summary>
    /// Pending counts tickets not yet in a terminal state; Done counts Ready or Completed tickets
    /// and decides READY versus CANCEL.
    /// </summary>
    private sealed record EntryTicketCounts
    {
        public long Pending { get; init; }
        public long Done { get; init; }
    }
}
