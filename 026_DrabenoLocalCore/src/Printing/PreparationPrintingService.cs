/*
 * Turns a sale that has not been cancelled into kitchen preparation work: print jobs for
 * preparation printers, and kitchen display (KDS) tickets. Both public methods first check branch
 * settings. They then load one routing row per sale line, joined with its product, category and
 * printer. Next they set each row's printer eligibility flag and group the rows by their effective
 * preparation printer, dropping rows that have none. EnqueueForSaleAsync hands one ticket per
 * printer to the print queue. EnqueueKdsTicketsForSaleAsync writes one kitchen_tickets row and its
 * lines per printer inside a single transaction. MarkPreparationEligibilityAsync must run before
 * any PrimaryPrinterOf call, because PrimaryPrinterOf reads the flag it sets.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Patron.Shared;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Hazırlama fiş yönlendirme hattı. Ürün satırlarını ürün/kategori hazırlama yazıcısına göre gruplar
/// ve her grup için bir hazırlama fişi işi kuyruğa girer. Yazıcısız/DISABLED satırlar atlanır.
/// Ayrıca satıştan mutfak ekranı (KDS) biletleri üretir.
/// </summary>
public sealed class PreparationPrintingService
{
    private readonly IDbConnectionFactory _factory;
    /// <summary>
    /// Only EnqueueForSaleAsync uses the queue; the KDS path writes its tickets straight to the
    /// database.
    /// </summary>
    private readonly PrintQueueService _queue;
    /// <summary>
    /// Supplies the database-specific SQL fragments spliced into the query text, such as a boolean
    /// read as an integer and a timestamp read as text.
    /// </summary>
    private readonly SqlDialect _dialect;
    private readonly ILogger<PreparationPrintingService> _logger;

    public PreparationPrintingService(
        IDbConnectionFactory factory, PrintQueueService queue, SqlDialect dialect,
        ILogger<PreparationPrintingService> logger)
    { _factory = factory; _queue = queue; _dialect = dialect; _logger = logger; }

    /// <summary>
    /// Returns one queue summary per effective preparation printer. The list is empty when the
    /// branch or document-type setting is off, when the sale is cancelled, missing or outside the
    /// scope, or when no line has a valid printer.
    /// </summary>
    public async Task<IReadOnlyList<PrintJobSummary>> EnqueueForSaleAsync(
        AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        // The connection is opened once here and shared by every helper below; the using
        // declaration disposes it when the method returns.
        conn.Open();
        // Şubede ayar satırı yoksa hazırlama fişi varsayılan AÇIK.
        var enabled = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
            SELECT COALESCE(
                     (SELECT {_dialect.BoolAsInt("preparation_ticket_enabled")}
                        FROM branch_restaurant_settings WHERE branch_id=@BranchId),
                     1)
            """, new { scope.BranchId }, cancellationToken: ct));
        // Satışın belge tipine (adisyon/paket/self) göre basım ayarı kapalıysa fiş üretilmez.
        if (enabled == 0
            || !await DocumentPrintSettings.IsEnabledAsync(conn, null, scope.TenantId, scope.BranchId,
                await PreparationCodeForSaleAsync(conn, scope, saleId, ct), ct))
            return [];

        // Yields one row per sale line, in line_no order. Because the LEFT JOINs keep lines whose
        // product, category or printer is missing, a null PrinterName means no profile in this
        // branch matched the line's configured printer id. Cancelled sales give no rows, so
        // nothing below produces output.
        var rows = (await conn.QueryAsync<RouteRow>(new CommandDefinition(
            $"""
            SELECT sl.id AS SaleLineId, sl.product_id AS ProductId, sl.product_name AS ProductName,
                   sl.quantity AS Quantity, sl.unit AS UnitName,
                   p.preparation_printer_mode AS Mode,
                   p.preparation_printer_profile_id AS ProductPrinterId,
                   c.preparation_printer_profile_id AS CategoryPrinterId,
                   pp.name AS PrinterName,
                   s.document_no AS ReceiptNumber, {_dialect.TimestampAsText("s.completed_at")} AS CreatedAt, s.note AS SaleNote,
                   u.full_name AS CashierName, t.name AS TerminalName, s.queue_no AS QueueNo,
                   s.sale_channel AS SaleChannel, s.service_mode AS ServiceMode,
                   sl.note AS LineNote, s.order_note AS OrderNote,
                   pp.role AS PrinterRole
              FROM sale_lines sl
              JOIN sales s ON s.id=sl.sale_id
              LEFT JOIN products p ON p.id=sl.product_id
              LEFT JOIN categories c ON c.id=p.category_id
              LEFT JOIN printer_profiles pp ON pp.id=CASE
                   WHEN p.preparation_printer_mode='printer' THEN p.preparation_printer_profile_id
                   WHEN p.preparation_printer_mode='inherit' THEN c.preparation_printer_profile_id END
                   -- Geçerli hazırlama yazıcısı (PrimaryPrinterOf): aynı şube + silinmemiş (JOIN) + hazırlamaya uygun görev
                   -- (ana rol ya da ek rol; karar C#'ta — MarkPreparationEligibilityAsync).
                   -- Aktiflik BURADA süzülmez: pasif yazıcıya iş kuyruğa girer ve "yazıcı pasif" hatasıyla görünür düşer.
                   AND pp.branch_id=s.branch_id AND pp.deleted_at IS NULL
              LEFT JOIN users u ON u.id=s.user_id
              LEFT JOIN terminals t ON t.id=s.terminal_id
             -- İPTAL EDİLMİŞ satış için hazırlama/KDS fişi ÜRETİLMEZ: mali fiş kesilemeyip
             -- satış OTOMATİK geri alındıysa (AutoVoided → CancelSaleAsync, status='Cancelled')
             -- ya da kasiyer sonradan satışı iptal ettiyse mutfak ürün HAZIRLAMASIN. Süzgeç
             -- KAYNAKTA (SQL): hem /sales ana yolu hem replay/reconcile yolu tek noktadan korunur.
             WHERE s.id=@SaleId AND s.tenant_id=@TenantId AND s.branch_id=@BranchId
               AND s.status <> 'Cancelled'
             ORDER BY sl.line_no
            """, new { SaleId = saleId, scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();
        // Replaces every row with a copy whose PrinterEligible flag is set. PrimaryPrinterOf, the
        // logging and the info routing all depend on this flag, so this step must come before
        // them.
        rows = await MarkPreparationEligibilityAsync(conn, rows, ct);
        // Warns only; rows with an ignored assignment still get no ticket.
        LogIgnoredAssignments(saleId, rows);

        // Maps sale line id to display names; a line with no modifiers has no key and falls back
        // to an empty list below.
        var modifiersByLine = await LoadSaleLineModifierNamesAsync(
            conn, scope.TenantId, rows.Select(r => r.SaleLineId), ct);

        // Maps printer id to the rows from other printers that this printer should list as
        // information; it is empty when the feature is off.
        var infoByPrinter = await LoadInfoRowsAsync(conn, scope, rows, ct);

        var results = new List<PrintJobSummary>();
        // Grouping follows the order in which each printer first appears. For example, lines A→P1,
        // B→P2, C→P1 give two jobs: P1 with A and C, then P2 with B. PrinterName sits in the key
        // too, but every row with the same id joined the same profile, so the name never splits a
        // group.
        foreach (var group in rows.Select(x => (x, printer: PrimaryPrinterOf(x)))
            .Where(x => x.printer is not null)
            .GroupBy(x => new { PrinterId = x.printer!, x.x.PrinterName }))
        {
            // Sale-level fields such as the receipt number, time, cashier, notes and queue number
            // are the same on every row of one sale, so the first row supplies them.
            var first = group.First().x;
            // An info item shows a printer name only when that line has its own effective printer.
            // InfoItems stays null when this printer has no info rows, rather than being an empty
            // list.
            var summary = await _queue.EnqueuePreparationTicketAsync(scope.TenantId, scope.BranchId, scope.TerminalId,
                new PreparationTicketData(saleId, first.ReceiptNumber, group.Key.PrinterId, group.Key.PrinterName,
                    ReceiptDisplayTime.ToLocal(first.CreatedAt), first.CashierName, first.TerminalName,
                    null, null, first.SaleNote, first.OrderNote,
                    group.Select(x => new PreparationTicketItem(
                        x.x.SaleLineId, x.x.ProductId, x.x.ProductName, null, new QuantityScaled(x.x.Quantity),
                        x.x.UnitName, x.x.LineNote, modifiersByLine.TryGetValue(x.x.SaleLineId, out var namesPs) ? namesPs : [])).ToList(),
                    IsReprint: false,
                    QueueNo: (int?)first.QueueNo,
                    InfoItems: infoByPrinter.TryGetValue(group.Key.PrinterId, out var infoRows)
                        ? infoRows.Select(r => new PreparationTicketInfoItem(
                            r.ProductName, new QuantityScaled(r.Quantity), r.UnitName,
                            PrimaryPrinterOf(r) is null ? null : r.PrinterName)).ToList()
                        : null),
                scope.UserId, ct);
            // Summaries are collected in the same order as the groups were enqueued.
            results.Add(summary);
        }
        return results;
    }

    /// <summary>
    /// Picks the document-type code whose print setting is checked. A linked restaurant check takes
    /// precedence; without one, a sale with any retail package order counts as a package, and
    /// anything else counts as self-service.
    /// </summary>
    private static async Task<string> PreparationCodeForSaleAsync(IDbConnection conn, AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        var checkId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM restaurant_checks WHERE sale_id=@SaleId AND tenant_id=@TenantId", new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
        // Only the first matching check id returned by the scalar query is used for the code
        // lookup.
        if (checkId is not null) return await DocumentPrintCatalog.PreparationCodeForCheckAsync(conn, null, checkId, ct);
        var packages = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM retail_package_orders WHERE sale_id=@SaleId AND tenant_id=@TenantId", new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
        return packages > 0 ? "HAZIRLAMA_FISI_PAKET" : "HAZIRLAMA_FISI_SELF";
    }

    /// <summary>
    /// Satıştan mutfak ekranı (KDS) biletleri üretir: geçerli hazırlama yazıcısı başına bir bilet;
    /// başka yazıcının bilgi satırları bilete 'INFO' olarak eklenir. Aynı satış için ikinci kez bilet
    /// üretilmez. Üretilen bilet sayısını döner.
    /// </summary>
    public async Task<int> EnqueueKdsTicketsForSaleAsync(
        AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        // A new connection, separate from the print path, so the two public methods can be called
        // on their own.
        using var conn = _factory.Create();
        conn.Open();

        // Mutfak ekranı (varsayılan açık) ve self-servis KDS (varsayılan kapalı) şube ayarlarının ikisi de açık olmalı.
        var enabled = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"""
            SELECT CASE WHEN COALESCE((SELECT {_dialect.BoolAsInt("kitchen_display_enabled")}
                                         FROM branch_restaurant_settings WHERE branch_id=@BranchId), 1) <> 0
                         AND COALESCE((SELECT {_dialect.BoolAsInt("kds_self_service_enabled")}
                                         FROM branch_restaurant_settings WHERE branch_id=@BranchId), 0) <> 0
                        THEN 1 ELSE 0 END
            """, new { scope.BranchId }, cancellationToken: ct));
        if (enabled == 0) return 0;

        // Idempotent: aynı satış için ikinci bilet OLUŞMAZ.
        var existing = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM kitchen_tickets WHERE sale_id=@SaleId", new { SaleId = saleId }, cancellationToken: ct));
        if (existing > 0) return 0;

        var rows = (await conn.QueryAsync<RouteRow>(new CommandDefinition(
            $"""
            SELECT sl.id AS SaleLineId, sl.product_id AS ProductId, sl.product_name AS ProductName,
                   sl.quantity AS Quantity, sl.unit AS UnitName,
                   p.preparation_printer_mode AS Mode,
                   p.preparation_printer_profile_id AS ProductPrinterId,
                   c.preparation_printer_profile_id AS CategoryPrinterId,
                   pp.name AS PrinterName,
                   s.document_no AS ReceiptNumber, {_dialect.TimestampAsText("s.completed_at")} AS CreatedAt, s.note AS SaleNote,
                   u.full_name AS CashierName, t.name AS TerminalName, s.queue_no AS QueueNo,
                   s.sale_channel AS SaleChannel, s.service_mode AS ServiceMode,
                   sl.note AS LineNote, s.order_note AS OrderNote,
                   pp.role AS PrinterRole
              FROM sale_lines sl
              JOIN sales s ON s.id=sl.sale_id
              LEFT JOIN products p ON p.id=sl.product_id
              LEFT JOIN categories c ON c.id=p.category_id
              LEFT JOIN printer_profiles pp ON pp.id=CASE
                   WHEN p.preparation_printer_mode='printer' THEN p.preparation_printer_profile_id
                   WHEN p.preparation_printer_mode='inherit' THEN c.preparation_printer_profile_id END
                   -- Geçerli hazırlama yazıcısı (PrimaryPrinterOf): aynı şube + silinmemiş (JOIN) + hazırlamaya uygun görev
                   -- (ana rol ya da ek rol; karar C#'ta — MarkPreparationEligibilityAsync).
                   -- Aktiflik BURADA süzülmez: pasif yazıcıya iş kuyruğa girer ve "yazıcı pasif" hatasıyla görünür düşer.
                   AND pp.branch_id=s.branch_id AND pp.deleted_at IS NULL
              LEFT JOIN users u ON u.id=s.user_id
              LEFT JOIN terminals t ON t.id=s.terminal_id
             -- İPTAL EDİLMİŞ satış için hazırlama/KDS fişi ÜRETİLMEZ: mali fiş kesilemeyip
             -- satış OTOMATİK geri alındıysa (AutoVoided → CancelSaleAsync, status='Cancelled')
             -- ya da kasiyer sonradan satışı iptal ettiyse mutfak ürün HAZIRLAMASIN. Süzgeç
             -- KAYNAKTA (SQL): hem /sales ana yolu hem replay/reconcile yolu tek noktadan korunur.
             WHERE s.id=@SaleId AND s.tenant_id=@TenantId AND s.branch_id=@BranchId
               AND s.status <> 'Cancelled'
             ORDER BY sl.line_no
            """, new { SaleId = saleId, scope.TenantId, scope.BranchId }, cancellationToken: ct))).ToList();
        // No rows means the sale is cancelled, missing or outside the tenant or branch, so the
        // method returns before opening a transaction.
        if (rows.Count == 0) return 0;
        rows = await MarkPreparationEligibilityAsync(conn, rows, ct);

        var modifiersByLine = await LoadSaleLineModifierNamesAsync(
            conn, scope.TenantId, rows.Select(r => r.SaleLineId), ct);

        var infoByPrinter = await LoadInfoRowsAsync(conn, scope, rows, ct);

        int created = 0;
        // All tickets and their lines for the sale are written in one ReadCommitted transaction,
        // so they are saved together or not at all.
        using var tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
        try
        {
            // Unlike the print path, rows are grouped by printer id alone.
            foreach (var group in rows.Select(x => new { x, printer = PrimaryPrinterOf(x) })
                .Where(x => x.printer is not null)
                .GroupBy(x => x.printer!))
            {
                var first = group.First().x;
                // Text without an offset is read as UTC. The sale's completion time, not the
                // current time, becomes each row's created_at and the time part of every ULID, so
                // ids sort by when the sale completed. Text that cannot be parsed throws here, and
                // the catch below rolls back.
                var createdAt = DateTimeOffset.Parse(first.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                var ticketId = Ulid.NewUlid(createdAt);
                // The order type is always Takeaway, and check and batch are null because these
                // tickets come from a sale, not a check. A blank sale note becomes a null table
                // name. The ticket number is the queue number when there is one (QueueNo 42 →
                // "42"), otherwise the receipt number. Source is KIOSK only when the channel is
                // exactly "kiosk", compared with case sensitivity.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO kitchen_tickets
                     (id, tenant_id, branch_id, check_id, batch_id, sale_id, printer_id, order_type, table_name,
                      ticket_no, created_by_user_id, created_at, source, service_mode, order_note)
                    VALUES
                     (@Id, @TenantId, @BranchId, NULL, NULL, @SaleId, @PrinterId, 'Takeaway', @TableName,
                      @TicketNo, @UserId, @Now, @Source, @ServiceMode, @OrderNote)
                    """,
                    new
                    {
                        Id = ticketId, scope.TenantId, scope.BranchId, SaleId = saleId,
                        PrinterId = group.Key, TableName = string.IsNullOrWhiteSpace(first.SaleNote) ? null : first.SaleNote,
                        TicketNo = first.QueueNo?.ToString(CultureInfo.InvariantCulture) ?? first.ReceiptNumber,
                        scope.UserId, Now = createdAt,
                        Source = string.Equals(first.SaleChannel, "kiosk", StringComparison.Ordinal) ? "KIOSK" : null, first.ServiceMode,
                        first.OrderNote,
                    }, tx, cancellationToken: ct));

                // Each grouped line is copied as a snapshot. Modifier names are joined with ", ",
                // for example ["Cheese", "Onion ×2"] → "Cheese, Onion ×2", and the snapshot is
                // null when the line has none.
                foreach (var x in group)
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO kitchen_ticket_lines
                         (id, kitchen_ticket_id, check_line_id, sale_line_id, quantity_snapshot,
                          product_name_snapshot, unit_snapshot, note_snapshot, modifier_snapshot, created_at)
                        VALUES
                         (@Id, @KitchenTicketId, NULL, @SaleLineId, @QuantitySnapshot,
                          @ProductNameSnapshot, @UnitSnapshot, @NoteSnapshot, @ModifierSnapshot, @Now)
                        """,
                        new
                        {
                            Id = Ulid.NewUlid(createdAt), KitchenTicketId = ticketId, x.x.SaleLineId, QuantitySnapshot = x.x.Quantity,
                            ProductNameSnapshot = x.x.ProductName, UnitSnapshot = x.x.UnitName, NoteSnapshot = x.x.LineNote,
                            ModifierSnapshot = modifiersByLine.TryGetValue(x.x.SaleLineId, out var names) && names.Count > 0
                                ? string.Join(", ", names) : null, Now = createdAt,
                        }, tx, cancellationToken: ct));

                // Bilgi satırları: başka yazıcıya giden ürünler bu bilette 'INFO' olarak listelenir.
                if (infoByPrinter.TryGetValue(group.Key, out var infoRows))
                    foreach (var r in infoRows)
                        await conn.ExecuteAsync(new CommandDefinition(
                            """
                            INSERT INTO kitchen_ticket_lines
                             (id, kitchen_ticket_id, check_line_id, sale_line_id, action, quantity_snapshot,
                              product_name_snapshot, unit_snapshot, note_snapshot, modifier_snapshot, created_at)
                            VALUES
                             (@Id, @KitchenTicketId, NULL, @SaleLineId, 'INFO', @QuantitySnapshot,
                              @ProductNameSnapshot, @UnitSnapshot, @NoteSnapshot, NULL, @Now)
                            """,
                            new
                            {
                                Id = Ulid.NewUlid(createdAt), KitchenTicketId = ticketId, r.SaleLineId, QuantitySnapshot = r.Quantity,
                                ProductNameSnapshot = r.ProductName, UnitSnapshot = r.UnitName, NoteSnapshot = r.LineNote,
                                Now = createdAt,
                            }, tx, cancellationToken: ct));
                // Counts tickets, not lines, so the return value equals the number of printers
                // served.
                created++;
            }
            // Commit happens only after every printer's ticket and lines have been inserted.
            tx.Commit();
        }
        catch
        {
            // Any failure, including a cancellation, undoes every ticket written so far in this
            // call and then rethrows to the caller.
            tx.Rollback();
            throw;
        }
        return created;
    }

    // Satırın geçerli hazırlama yazıcısı: mod 'disabled' değil, yazıcı bu şubede var ve hazırlamaya uygun
    // (PrinterEligible — MarkPreparationEligibilityAsync). Aksi halde null: satır fişe/bilete girmez.
    private static string? PrimaryPrinterOf(RouteRow r) =>
        r is { Mode: not "disabled", PrinterName: not null, PrinterEligible: true } ? ConfiguredPrinterOf(r) : null;

    /// <summary>
    /// Sessiz başarısızlığı görünür kılar: hazırlama yazıcısı atanmış ama geçerli değilse (şubede yok/silinmiş
    /// ya da hazırlama görevi yok) yazıcı başına bir uyarı loglanır.
    /// </summary>
    private void LogIgnoredAssignments(string saleId, IReadOnlyList<RouteRow> rows)
    {
        // Picks rows whose mode names a printer id that did not become an effective printer, with
        // one warning per configured id. For example, three products pointing at one deleted
        // printer produce a single warning listing those three product ids.
        foreach (var g in rows
            .Where(r => r.Mode is "printer" or "inherit" && ConfiguredPrinterOf(r) is not null && PrimaryPrinterOf(r) is null)
            .GroupBy(r => ConfiguredPrinterOf(r)!, StringComparer.Ordinal))
        {
            var first = g.First();
            // A null PrinterName means the join found no profile, so the printer is absent from
            // the branch or deleted. Otherwise the profile exists and only its role failed the
            // eligibility check.
            var why = first.PrinterName is null
                ? "yazıcı bu şubede yok ya da silinmiş"
                : $"hazırlama görevi yok (ana rol {first.PrinterRole})";
            _logger.LogWarning(
                "PREP_ASSIGNMENT_IGNORED: kayıtlı hazırlama yazıcısı ataması yok sayıldı, fiş basılmadı. saleId={SaleId} printerId={PrinterId} neden={Reason} ürünler={ProductIds}",
                saleId, g.Key, why, string.Join(",", g.Select(r => r.ProductId).Distinct(StringComparer.Ordinal)));
        }
    }

    /// <summary>Satırın yapılandırılmış hazırlama yazıcısı — Mode'a göre ürün ya da kategori ataması;
    /// hiçbir uygunluk kapısı uygulanmaz. Mode disabled/geçersiz: null.</summary>
    private static string? ConfiguredPrinterOf(RouteRow r) =>
        r.Mode switch { "printer" => r.ProductPrinterId, "inherit" => r.CategoryPrinterId, _ => null };

    /// <summary>Yazıcıların hazırlama uygunluğunu tek yoklamayla değerlendirir (ana rol ya da ek rol) ve
    /// satırlara PrinterEligible olarak işler.</summary>
    private static async Task<List<RouteRow>> MarkPreparationEligibilityAsync(
        IDbConnection conn, List<RouteRow> rows, CancellationToken ct)
    {
        // Only ids that matched a profile in the branch are probed, in a single query for all
        // rows; duplicate ids may be passed.
        var extra = await PreparationPrintingEndpointExtensions.LoadPreparationExtraRolePrinterIdsAsync(
            conn, null,
            rows.Where(r => r.PrinterName is not null).Select(ConfiguredPrinterOf).OfType<string>(), ct);
        // A row with no matched profile is always ineligible, whatever extra roles exist.
        return rows.Select(r => r with
        {
            PrinterEligible = r.PrinterName is not null
                && PreparationPrintingEndpointExtensions.IsPreparationEligible(r.PrinterRole, ConfiguredPrinterOf(r), extra),
        }).ToList();
    }

    /// <summary>Yazıcı başına bilgi (INFO) satırları: PreparationInfoRouting'in yerleştirmesine göre,
    /// başka yazıcıya giden satırların ilgili yazıcıda listelenecek olanları.</summary>
    private async Task<Dictionary<string, List<RouteRow>>> LoadInfoRowsAsync(
        IDbConnection conn, AuthenticatedScope scope, IReadOnlyList<RouteRow> rows, CancellationToken ct)
    {
        // Ordinal keys match the ordinal printer id comparisons used elsewhere in this class.
        var result = new Dictionary<string, List<RouteRow>>(StringComparer.Ordinal);
        // Özellik şubede kapalıysa hiçbir yazıcı bilgi satırı almaz.
        if (rows.Count == 0
            || !await PreparationInfoRouting.IsEnabledAsync(conn, null, _dialect, scope.BranchId, ct)) return result;
        // Loads the info-printer settings for the sale's products in this tenant and branch.
        var infoPrinters = await PreparationInfoRouting.LoadInfoPrintersAsync(
            conn, null, scope.TenantId, scope.BranchId, rows.Select(r => r.ProductId), ct);
        // Each line is passed with its effective printer, or null when it has none. The result
        // pairs a printer id with the sale line ids it should list.
        foreach (var kv in PreparationInfoRouting.Place(rows.Select(r =>
                     new PreparationInfoRouting.Line(r.SaleLineId, r.ProductId, PrimaryPrinterOf(r))).ToList(), infoPrinters))
        {
            var (printerId, lineIds) = kv;
            // Filtering the original rows keeps the sale's line_no order on each printer's info
            // list.
            result[printerId] = rows
                .Where(r => lineIds.Contains(r.SaleLineId, StringComparer.Ordinal)).ToList();
        }
        return result;
    }

    /// <summary>Satır başına değiştirici adları (oluşturulma sırasıyla; adet 1'den büyükse çarpanla).</summary>
    internal static async Task<Dictionary<string, List<string>>> LoadSaleLineModifierNamesAsync(
        IDbConnection conn, string tenantId, IEnumerable<string> saleLineIds, CancellationToken ct)
    {
        // Duplicates are removed before the IN list is built. With no ids, an empty ordinal
        // dictionary is returned and no query runs.
        var ids = saleLineIds.Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) return new(StringComparer.Ordinal);
        // Ordering by created_at, together with GroupBy keeping source order, leaves each line's
        // names in the order the modifiers were added.
        var rows = await conn.QueryListSafeAsync<SaleLineModifierRow>(new CommandDefinition(
            """
            SELECT sm.sale_line_id AS SaleLineId, mo.name AS Name, sm.count AS Count
              FROM sale_line_modifiers sm
              JOIN restaurant_modifier_options mo ON mo.id = sm.option_id
             WHERE sm.tenant_id = @TenantId AND sm.sale_line_id IN @Ids
             ORDER BY sm.created_at
            """, new { TenantId = tenantId, Ids = ids }, cancellationToken: ct));
        // A count above 1 adds a multiplier, for example Count 3 → "Onion ×3"; a count of 1 or
        // less shows the plain name.
        return rows.GroupBy(r => r.SaleLineId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Count > 1 ? $"{r.Name} ×{r.Count}" : r.Name).ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// One sale line with its sale, product, category and printer columns. The SQL column aliases
    /// match these parameter names so the query results map onto it; the optional parameters
    /// default to null.
    /// </summary>
    private sealed record RouteRow(
        string SaleLineId, string ProductId, string ProductName, long Quantity, string UnitName,
        string Mode, string? ProductPrinterId, string? CategoryPrinterId, string? PrinterName,
        string ReceiptNumber, string CreatedAt, string? SaleNote,
        string? CashierName, string? TerminalName, long? QueueNo,
        string? SaleChannel = null, string? ServiceMode = null,
        string? LineNote = null, string? OrderNote = null,
        // Yazıcının ana rolü — hazırlama uygunluğu kararı için.
        string? PrinterRole = null)
    {
        /// <summary>MarkPreparationEligibilityAsync tarafından set edilir.</summary>
        public bool PrinterEligible { get; init; }
    }

    /// <summary>
    /// One modifier applied to a sale line, with the option's name and how many times it was
    /// applied.
    /// </summary>
    private sealed record SaleLineModifierRow(string SaleLineId, string Name, long Count);

}
