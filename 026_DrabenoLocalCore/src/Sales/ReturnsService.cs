/*
 * Handles sale returns at the register. Lookup finds a completed sale by receipt number, sale
 * label code or, as a fallback, an order or fiscal number, and loads its lines with returnable
 * quantities and its payments. CreateAsync first validates the command and rejects sales tied to
 * an open restaurant check or invoiced in the office. Outside any transaction, it then tries a
 * card refund on the device. Then, in one serializable transaction, it writes the return, its
 * lines, stock movements and snapshot deltas, the payment distribution with customer-credit and
 * treasury entries, the new sale status, the ProCari ledger entry, an audit log row and an outbox
 * refund event. After commit it notifies online order handling and queues a print job. Every child
 * row id is derived from the client request id, so a repeated request with the same key returns
 * the stored return instead of writing a second one.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Labels;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Treasury;
using Drabeno.Primitives;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Wire;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Each public method opens its own connection from factory. The optional capabilities cache is
/// only passed on to the restaurant recipe-module check.
/// </summary>
public sealed class ReturnsService(IDbConnectionFactory factory, Data.SqlDialect dialect, TimeProvider clock, PrintQueueService printQueue, CardRefundGateway cardRefunds, ILogger<ReturnsService> logger, Drabeno.LocalCore.Industry.TenantCapabilityCache? capabilities = null)
{
    // e-Belgeyle faturalanmış fişler için kasada iade engellenir.
    private const string InvoicedReturnMessage = "Bu satış ofiste e-Belgeyle faturalandı; kasada iade edilemez. İade için Backoffice'te faturayı iptal edin ya da iade faturası düzenleyin.";
    /// <summary>
    /// Caps how many candidates an ambiguous order-number lookup lists. The scan query fetches one
    /// row more than this so that truncation can be detected.
    /// </summary>
    private const int LookupCandidateMax = 20;

    /// <summary>
    /// Shorthand with no order-number fallback and no picked sale. It discards the flag that says
    /// whether the sale came from a scan.
    /// </summary>
    public async Task<ReceiptSale> LookupAsync(string query, AuthenticatedScope scope, CancellationToken ct) => (await LookupAsync(query, scope, ReturnOrderNumberScope.None, null, ct)).Sale;

    /// <summary>
    /// Builds the list shown when several sales match. For each id it loads the completion time and
    /// grand total, attaches the fiscal receipt number found by ReturnOrderNumberSearch, and sorts
    /// the result newest first.
    /// </summary>
    private async Task<IReadOnlyList<ReturnLookupCandidate>> LoadCandidatesAsync(IDbConnection conn, IReadOnlyList<string> ids, CancellationToken ct)
    {
        // completed_at is read as text through the dialect and parsed with the invariant culture
        // below, so the result does not depend on the machine's culture.
        var rows = await conn.QueryAsync<(string id, string completedAt, long grandTot)>(new CommandDefinition(
            "SELECT s.id," + dialect.TimestampAsText("s.completed_at") + ",s.grand_total FROM sales s WHERE s.id IN @Ids",
            new { Ids = ids }, cancellationToken: ct));
        var numbers = await ReturnOrderNumberSearch.LoadNumbersAsync(conn, ids, ct);
        return rows.Select(r =>
            {
                // Ids are trimmed before the dictionary lookup and in the candidate. When no
                // number is known, order stays null and FiscalReceiptNo is null.
                numbers.TryGetValue(r.id.Trim(), out var order);

                return new ReturnLookupCandidate(
                    r.id.Trim(),
                    DateTimeOffset.Parse(r.completedAt, System.Globalization.CultureInfo.InvariantCulture),
                    r.grandTot,
                    order?.FiscalReceiptNo);
            })
            .OrderByDescending(c => c.CompletedAt)
            .ToList();
    }

    /// <summary>
    /// Returns the loaded sale and whether it was found by the order-number scan. The direct match
    /// on label code or document number runs first. The scan runs only when that match finds
    /// nothing and numbers is not None. pickSaleId lets a caller choose one sale from a candidate
    /// list returned earlier.
    /// </summary>
    public async Task<(ReceiptSale Sale, bool Candidates)> LookupAsync(string query, AuthenticatedScope scope, ReturnOrderNumberScope numbers, string? pickSaleId, CancellationToken ct)
    {
        // The upper-cased form is used for the document_no compare, the label parse and the suffix
        // pattern. The scan filter receives the raw query instead.
        var normalized = query.Trim().ToUpperInvariant();
        if (normalized.Length == 0) throw new ReturnValidationException("Fiş numarası veya fiş barkodu zorunludur.", "EMPTY_RECEIPT_QUERY");
        using var conn = factory.Create();
        conn.Open();
        // If the text parses as a sale label code, the query matches on the decoded sale id.
        // Otherwise it matches on the upper-cased document number.
        var isReceiptLabel = Labels.SaleLabels.SaleLabelCode.TryParse(normalized, out var receiptSaleId);
        // LIMIT 2 is enough to tell a unique match from an ambiguous one. Two direct hits end in
        // the plain AMBIGUOUS_RECEIPT error, without a candidate list, because the scan is skipped
        // when anything was found.
        var ids = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM sales WHERE tenant_id=@TenantId AND branch_id=@BranchId "
                + (isReceiptLabel ? "AND id=@SaleId " : "AND UPPER(document_no)=@Query ")
                + "AND status IN ('Completed','PartiallyRefunded','Refunded') LIMIT 2",
                new { scope.TenantId, scope.BranchId, Query = normalized, SaleId = receiptSaleId }, cancellationToken: ct))).AsList();

        var scanned = false;
        DynamicParameters? filterParams = null;
        if (ids.Count == 0 && numbers != ReturnOrderNumberScope.None)
        {
            // Limit is LookupCandidateMax + 1, which is 21, so a full page signals that more
            // matches exist.
            filterParams = new DynamicParameters(new { scope.TenantId, scope.BranchId, Limit = LookupCandidateMax + 1 });
            var numberFilter = ReturnOrderNumberSearch.BuildSaleFilter(query, dialect, filterParams, false, numbers);
            // A null filter means the query cannot be read as a number in this scope. ids stays
            // empty and the lookup ends as not found.
            if (numberFilter != null)
            {
                ids = (await conn.QueryAsync<string>(new CommandDefinition(
                        "SELECT s.id FROM sales s WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId "
                        + "AND s.status IN ('Completed','PartiallyRefunded','Refunded') AND " + numberFilter
                        + " ORDER BY s.completed_at DESC LIMIT @Limit",
                        filterParams, cancellationToken: ct))).AsList();
                // The scan flag is set as soon as the scan finds anything. It is still reported
                // when a pick later narrows the list.
                scanned = ids.Count > 0;
                // With one scan hit under the All scope and a query of at least five characters,
                // another sale whose document number ends with the query is also looked for. For
                // example, query 12345 matching an order number on sale A and document number
                // F0012345 on sale B yields two ids and a candidate list rather than a silent pick
                // of A.
                if (ids.Count == 1 && normalized.Length >= 5 && numbers == ReturnOrderNumberScope.All)
                {
                    // The leading % makes this a suffix match. EscapeLike together with ESCAPE
                    // '\\' is meant to make % and _ in the query match literally.
                    filterParams.Add("OrdDocPattern", "%" + ReturnOrderNumberSearch.EscapeLike(normalized));
                    filterParams.Add("OrdFoundId", ids[0]);

                    var dup = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT s.id FROM sales s WHERE s.tenant_id=@TenantId AND s.branch_id=@BranchId "
                        + "AND s.status IN ('Completed','PartiallyRefunded','Refunded') AND UPPER(s.document_no) LIKE @OrdDocPattern ESCAPE '\\' AND s.id<>" + dialect.UlidParam("@OrdFoundId") + " LIMIT 1",
                        filterParams, cancellationToken: ct));
                    // The query has LIMIT 1, so at most one extra id is added here.
                    if (dup != null) ids.Add(dup);
                }

                // A full fetch of 21 rows marks the list as truncated and trims it to 20.
                var truncated = ids.Count > LookupCandidateMax;
                if (truncated) ids.RemoveRange(LookupCandidateMax, ids.Count - LookupCandidateMax);

                // A pick is honoured only if it is among the scanned, possibly truncated ids,
                // compared ordinally after trimming. Otherwise ids becomes empty and the lookup
                // fails as not found.
                if (!string.IsNullOrWhiteSpace(pickSaleId))
                {
                    var picked = ids.FirstOrDefault(id => string.Equals(id.Trim(), pickSaleId.Trim(), StringComparison.Ordinal));

                    ids = picked is null ? [] : [picked];
                }
                else if (ids.Count > 1)
                {
                    var message = numbers == ReturnOrderNumberScope.All
                        ? "Bu numara birden çok satışta var. Aşağıdaki listeden tarihe bakarak seçin."
                        : "Bu mali fiş numarası birden çok satışta var. Fişteki tarihe ve tutara bakarak seçin.";

                    // Candidates are loaded on the same open connection before the throw. The
                    // exception carries them, along with the truncation flag, for the caller to
                    // show.
                    throw new ReturnValidationException(message, "AMBIGUOUS_RECEIPT")
                    {
                        Candidates = await LoadCandidatesAsync(conn, ids, ct),
                        CandidatesTruncated = truncated
                    };
                }
            }
        }

        // Also reached when the scan found nothing or when the picked id was not among the
        // candidates.
        if (ids.Count == 0) throw new ReturnValidationException("Fiş bulunamadı.", "RECEIPT_NOT_FOUND");
        // Only the direct match can still hold two ids here, because the scan path either throws
        // or narrows to one by this point.
        if (ids.Count > 1) throw new ReturnValidationException("Fiş numarası benzersiz değil.", "AMBIGUOUS_RECEIPT");

        // Loads with the returnable-status check on, reusing the open connection.
        return (await LoadAsync(conn, null, dialect, ids[0], scope, true, ct), scanned);
    }

    /// <summary>
    /// An invalid id format and an id with no owned, returnable sale produce the same
    /// RECEIPT_NOT_FOUND code. The id is upper-cased before the ULID check and the query.
    /// </summary>
    public async Task<ReceiptSale> LookupBySaleIdAsync(string saleId, AuthenticatedScope scope, CancellationToken ct)
    {
        var id = saleId.Trim().ToUpperInvariant();
        if (!Ulid.IsValid(id)) throw new ReturnValidationException("Fiş bulunamadı.", "RECEIPT_NOT_FOUND");

        using var conn = factory.Create();
        conn.Open();
        // Restricts the sale to the caller's tenant and branch and to returnable statuses before
        // the full load.
        var owned = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM sales WHERE tenant_id=@TenantId AND branch_id=@BranchId AND id=@SaleId "
            + "AND status IN ('Completed','PartiallyRefunded','Refunded')",
            new { scope.TenantId, scope.BranchId, SaleId = id }, cancellationToken: ct));

        if (owned is null) throw new ReturnValidationException("Fiş bulunamadı.", "RECEIPT_NOT_FOUND");

        // Loads with the id as returned by the database.
        return await LoadAsync(conn, null, dialect, owned, scope, true, ct);
    }

    /// <summary>
    /// With requireReturnable false, the sale loads whatever its status, still limited to the
    /// caller's tenant and branch.
    /// </summary>
    public async Task<ReceiptSale> GetSaleAsync(string saleId, AuthenticatedScope scope, CancellationToken ct, bool requireReturnable = true)
    {
        using var conn = factory.Create();
        conn.Open();
        return await LoadAsync(conn, null, dialect, saleId, scope, requireReturnable, ct);
    }

    /// <summary>
    /// Order matters here: cheap validation and pre-checks come first, then the device card refund,
    /// then one serializable transaction for all writes. Print and online-order side effects run
    /// only after commit.
    /// </summary>
    public async Task<ReturnResult> CreateAsync(CreateReturnCommand command, CancellationToken ct)
    {
        // The client request id becomes the return id and the prefix of every child id. ChildId
        // reads its first 20 characters, which a valid ULID always has.
        if (!Ulid.IsValid(command.ClientRequestId)) throw new ReturnValidationException("Geçerli clientRequestId zorunludur.", "INVALID_CLIENT_REQUEST_ID");
        // Allows between 1 and 200 lines, each with a positive quantity. Lines naming the same
        // sale line are summed later.
        if (command.Lines.Count == 0 || command.Lines.Count > 200 || command.Lines.Any(x => x.Quantity <= 0)) throw new ReturnValidationException("En az bir geçerli iade satırı seçilmelidir.", "INVALID_RETURN_LINES");
        if (command.Lines.Any(x => !ReturnDispositions.IsValid(x.Disposition))) throw new ReturnValidationException("İade akıbeti geçersiz (restock/waste).", "INVALID_RETURN_DISPOSITION");

        // İade kaynağı allowlist'i: kasa istemcisi her zaman bu değerlerden birini gönderir.
        if (command.Source is not ("RECEIPT_LOOKUP" or "SALES_LIST" or "DIRECT_BARCODE"))
            throw new ReturnValidationException("İade kaynağı geçersiz.", "INVALID_RETURN_SOURCE");
        // The length is checked on the trimmed reason. A null reason compares as false and passes.
        if (command.Reason?.Trim().Length > 500) throw new ReturnValidationException("İade nedeni 500 karakteri geçemez.", "INVALID_REASON");

        // These checks use a short-lived connection and run before the card refund, so these
        // rejections happen before any device IO.
        using (var partialConn = factory.Create())
        {
            partialConn.Open();
            // Counts posted partial sales of this sale whose restaurant check is still open.
            var partialCheckOpen = await partialConn.ExecuteScalarAsync<long>(new CommandDefinition(
                ("SELECT COUNT(*) FROM restaurant_check_partial_sales ps JOIN restaurant_checks c ON c.id = ps.check_id\r\n" +
                 " WHERE ps.sale_id=@SaleId AND ps.status='Posted' AND c.lifecycle_status='Open'"),
                new { SaleId = command.SaleId },
                cancellationToken: ct));
            if (partialCheckOpen > 0)
                throw new ReturnValidationException("Bu satış açık bir adisyonun payı. Önce adisyonu kapatın, sonra iade edin.", "PARTIAL_SALE_CHECK_OPEN");

            // The same invoiced check is repeated inside the transaction.
            if (await CreditCollectionLedger.IsInvoicedAsync(partialConn, null, command.SaleId, ct))
            {
                throw new ReturnValidationException(InvoicedReturnMessage, "SALE_INVOICED_IN_OFFICE");
            }
        }

        // Cihaz üzerinden KART iadesi koordinasyonu (transaction DIŞINDA, IO yapar).
        var cardRefund = await TryRefundCardsOnDeviceAsync(command, ct);
        var warning = cardRefund.Warning;

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation makes the idempotency lookup, the returnable-quantity reads and
        // the inserts behave as if they ran one at a time against concurrent returns.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Idempotency check by tenant and client request id. A known key for the same sale
            // returns the stored id and total with the flag set to true, unlike the false a fresh
            // return gets. A known key for another sale is rejected.
            var existing = await conn.QuerySingleOrDefaultAsync<ExistingReturn?>(new CommandDefinition(
                "SELECT id AS ReturnId, tenant_id AS TenantId, original_sale_id AS SaleId, total_amount AS TotalAmount FROM returns WHERE tenant_id=@TenantId AND client_request_id=@ClientRequestId",
                new { command.Scope.TenantId, command.ClientRequestId }, tx, cancellationToken: ct));
            if (existing is not null)
            {
                if (existing.SaleId != command.SaleId) throw new ReturnValidationException("İşlem anahtarı başka satışta kullanılmış.", "INVALID_CLIENT_REQUEST_ID");

                tx.Commit();

                return new ReturnResult(existing.ReturnId, existing.TotalAmount, true, null);
            }

            // The sale is reloaded inside the transaction, so returnable quantities reflect every
            // return committed before this point.
            var sale = await LoadAsync(conn, tx, dialect, command.SaleId, command.Scope, true, ct);
            // Beyond LoadAsync's own rule, the status here must be one of these three values.
            if (sale.Status is not ("Completed" or "PartiallyRefunded" or "Refunded")) throw new ReturnValidationException("Bu fiş iade için uygun değil.", "SALE_NOT_RETURNABLE");
            if (await CreditCollectionLedger.IsInvoicedAsync(conn, tx, command.SaleId, ct)) throw new ReturnValidationException(InvoicedReturnMessage, "SALE_INVOICED_IN_OFFICE");

            // Quantities per sale line are summed, while the disposition is taken from the first
            // entry. For example, entries of 1 restock and 2 waste for one line become a return of
            // 3 with the restock disposition.
            var requested = command.Lines.GroupBy(x => x.SaleLineId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity), StringComparer.Ordinal);
            var dispositions = command.Lines.GroupBy(x => x.SaleLineId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Disposition, StringComparer.Ordinal);
            var available = sale.Lines.ToDictionary(x => x.SaleLineId, StringComparer.Ordinal);
            long total = 0;
            // Every requested line must exist on the sale and fit its remaining returnable
            // quantity. The total is the sum of the per-line allocations.
            foreach (var (lineId, qty) in requested)
            {
                if (!available.TryGetValue(lineId, out var line)) throw new ReturnValidationException("İadeye konu satış satırı bulunamadı.", "SALE_LINE_NOT_FOUND");
                if (line.ReturnableQuantity == 0) throw new ReturnValidationException("Bu ürün daha önce tamamen iade edilmiş.", "LINE_FULLY_RETURNED");
                if (qty > line.ReturnableQuantity) throw new ReturnValidationException("Seçilen miktar iade edilebilir miktarı aşıyor.", "RETURN_EXCEEDS_SOLD_QUANTITY");
                // checked raises OverflowException if the sum leaves the long range. The catch
                // block then rolls the transaction back.
                total = checked(total + Allocate(line.LineTotal, qty, line.SoldQuantity));
            }

            // The distinct products of the returned lines feed the stock-tracking lookup and the
            // recipe context.
            var returnedProductIds = requested.Keys.Select(k => available[k].ProductId).Distinct(StringComparer.Ordinal).ToArray();
            // Products with track_stock=0 get no direct stock movement of their own, only modifier
            // components.
            var noStockTrackingIds = (await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT id FROM products WHERE tenant_id=@TenantId AND id IN @Ids AND track_stock=0",
                new { TenantId = command.Scope.TenantId, Ids = returnedProductIds }, tx, cancellationToken: ct))).ToHashSet(StringComparer.Ordinal);

            // Loads the modifiers recorded on the returned lines. A stored count below 1 is raised
            // to 1.
            var modifierRows = await conn.QueryAsync<SaleLineModifierRow>(new CommandDefinition(
                "SELECT sale_line_id, option_id, count FROM sale_line_modifiers WHERE sale_line_id IN @Ids",
                new { Ids = requested.Keys.ToArray() }, tx, cancellationToken: ct));
            var modifiersByLine = modifierRows.ToList()
                .GroupBy(r => r.sale_line_id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key,
                    g => (IReadOnlyList<SelectedModifierLine>)g.Select(r => new SelectedModifierLine(r.option_id, (int)Math.Max(1, r.count))).ToList(),
                    StringComparer.Ordinal);

            // Option ids let the recipe context resolve the recipes behind modifiers as well as
            // products.
            var returnedOptionIds = modifierRows.Select(r => r.option_id).Distinct(StringComparer.Ordinal).ToArray();
            // When the recipe module is off, the empty recipe context is used instead.
            var isRestaurant = await RestaurantGuard.IsRecipeModuleEnabledAsync(conn, command.Scope.TenantId, tx, ct, capabilities);
            var recipeContext = isRestaurant
                ? await RecipeService.BuildSaleContextAsync(conn, tx, command.Scope.TenantId, returnedProductIds, returnedOptionIds, ct)
                : SaleRecipeContext.Empty;
            // A counter shared by all lines, so component movement ids ('C') stay unique across
            // the whole return. It is incremented inside the local function.
            var componentMovementSeq = 0;

            // Finds returned lines whose product is an online placeholder, with the mapped real
            // product, its unit and stock flag. The warehouse comes from the sale's earliest
            // ONLINE_MAPPING sale movement. Results are keyed by sale line id.
            var placeholderLines = (await SafeListQuery.QueryListSafeAsync<OnlinePlaceholderReturnLine>(conn, new CommandDefinition(
                    "SELECT sl.id AS \"SaleLineId\", sl.online_stock_product_id AS \"MappedProductId\", mp.unit AS \"MappedUnit\",\r\n" +
                    "       mp.track_stock AS \"MappedTrackStock\",\r\n" +
                    "       (SELECT sm.warehouse_id FROM stock_movements sm\r\n" +
                    "         WHERE sm.document_id = sl.sale_id AND sm.reason_code = 'ONLINE_MAPPING' AND sm.movement_type = 'SALE'\r\n" +
                    "         ORDER BY sm.created_at, sm.id LIMIT 1) AS \"MappedWarehouseId\"\r\n" +
                    "  FROM sale_lines sl\r\n" +
                    "  JOIN products p ON p.id = sl.product_id AND p.is_online_placeholder = 1\r\n" +
                    "  LEFT JOIN products mp ON mp.id = sl.online_stock_product_id\r\n" +
                    " WHERE sl.id IN @Ids",
                    new { Ids = requested.Keys.ToArray() }, tx, cancellationToken: ct)))
                .ToDictionary(r => r.SaleLineId, StringComparer.Ordinal);
            var mappedProductIds = placeholderLines.Values
                .Where(r => r.MappedProductId != null)
                .Select(r => r.MappedProductId!)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // Mapped products get their own recipe context, built only when the recipe module is
            // on and any mapping exists.
            var mappedRecipeContext = isRestaurant && mappedProductIds.Length > 0
                ? await RecipeService.BuildSaleContextAsync(conn, tx, command.Scope.TenantId, mappedProductIds, ct)
                : SaleRecipeContext.Empty;

            // Mapped products are resolved without modifiers.
            var emptyModifiers = Array.Empty<SelectedModifierLine>();
            // The list collecting what the current line restocks. The local function appends to
            // it. It is replaced for each line and registered in restockedBySaleLine, so the
            // outbox payload lists the restocked items per line.
            List<StockComponentV2Wire>? restockSink = null;
            var restockedBySaleLine = new Dictionary<string, List<StockComponentV2Wire>>(StringComparer.Ordinal);

            // One timestamp is used for every row this return writes.
            var now = clock.GetUtcNow();

            // A blank reason is stored as null, and a non-blank one is stored trimmed.
            var reason = string.IsNullOrWhiteSpace(command.Reason) ? null : command.Reason.Trim();
            if (reason?.Length > 500) throw new ReturnValidationException("İade nedeni 500 karakteri geçemez.", "INVALID_REASON");

            // The return row's id is the client request id itself. The card refund columns come
            // from the device result obtained before the transaction.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO returns (id,tenant_id,branch_id,terminal_id,original_sale_id,performed_by,performed_by_role,source,reason,total_amount,client_request_id,created_at,card_refund_status,card_refund_amount,card_refund_reference) VALUES (@Id,@TenantId,@BranchId,@TerminalId,@SaleId,@UserId,@Role,@Source,@Reason,@Total,@ClientRequestId,@Now,@CardRefundStatus,@CardRefundAmount,@CardRefundReference)",
                new { Id = command.ClientRequestId, command.Scope.TenantId, command.Scope.BranchId, command.Scope.TerminalId, SaleId = command.SaleId, command.Scope.UserId, Role = command.PerformedByRole, Source = command.Source, Reason = reason, Total = total, ClientRequestId = command.ClientRequestId, Now = now, CardRefundStatus = cardRefund.Status.ToString(), CardRefundAmount = cardRefund.CardLegAmountMinor, CardRefundReference = cardRefund.DeviceReference }, tx, cancellationToken: ct));

            // A 1-based position used in the 'L' and 'R' child ids. For example, the first line
            // gets the first 20 characters of the request id plus L00001, which is 26 characters,
            // the length of a ULID.
            var index = 0;
            var lineRefundAmounts = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var (lineId, qty) in requested)
            {
                index++;
                var line = available[lineId];
                // Uses the same allocation as the validation loop, so the line amounts add up to
                // the stored total.
                var lineTotal = Allocate(line.LineTotal, qty, line.SoldQuantity);
                lineRefundAmounts[lineId] = lineTotal;
                var returnLineId = ChildId(command.ClientRequestId, 'L', index);
                var disposition = dispositions.GetValueOrDefault(lineId, "restock");

                // A new sink is created even for waste lines, which leaves their restock list
                // empty.
                restockSink = new List<StockComponentV2Wire>();
                restockedBySaleLine[lineId] = restockSink;

                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO return_lines (id,return_id,original_sale_line_id,product_id,variant_id,returned_quantity,unit_price,total_amount,disposition,created_at) VALUES (@Id,@ReturnId,@SaleLineId,@ProductId,@VariantId,@Quantity,@UnitPrice,@Total,@Disposition,@Now)",
                    new { Id = returnLineId, ReturnId = command.ClientRequestId, SaleLineId = lineId, line.ProductId, line.VariantId, Quantity = qty, UnitPrice = line.UnitPrice, Total = lineTotal, Disposition = disposition, Now = now }, tx, cancellationToken: ct));

                // A placeholder line never restocks the placeholder product. Only a restocked line
                // with a mapped product adds stock, and continue skips the normal path in every
                // case.
                if (placeholderLines.TryGetValue(lineId, out var placeholderLine))
                {
                    if (disposition == "restock" && placeholderLine.MappedProductId is { } mappedId)
                    {
                        // Uses the warehouse of the mapping movement when known, otherwise the
                        // line's warehouse.
                        var warehouseId = placeholderLine.MappedWarehouseId ?? line.WarehouseId;
                        // A mapped product with a recipe restocks its components. A stock-tracked
                        // mapped product restocks itself. Otherwise nothing is moved.
                        if (mappedRecipeContext.HasRecipe(mappedId))
                        {
                            var resolution = mappedRecipeContext.Resolve(mappedId, placeholderLine.MappedUnit ?? line.Unit, qty, emptyModifiers);
                            await RestockRecipeComponentsAsync(lineId, warehouseId, resolution.Components, now, reason);
                        }
                        else if (placeholderLine.MappedTrackStock != 0L)
                        {
                            restockSink.Add(new StockComponentV2Wire(mappedId, null, qty, warehouseId));
                            // The 'R' id uses the line index, so each line has at most one direct
                            // movement.
                            var movementId = ChildId(command.ClientRequestId, 'R', index);
                            await conn.ExecuteAsync(new CommandDefinition(
                                "INSERT INTO stock_movements (id,tenant_id,branch_id,warehouse_id,product_id,variant_id,movement_type,quantity,unit,unit_cost,total_cost,document_id,document_type,user_id,terminal_id,source_event_id,source_sale_id,source_sale_line_id,note,occurred_at,created_at) VALUES (@Id,@TenantId,@BranchId,@WarehouseId,@ProductId,'','SALE_RETURN',@Quantity,@Unit,@UnitPrice,@Total,@ReturnId,'SALE_RETURN',@UserId,@TerminalId,@Id,@SaleId,@SaleLineId,@Reason,@Now,@Now)",
                                new { Id = movementId, command.Scope.TenantId, command.Scope.BranchId, WarehouseId = warehouseId, ProductId = mappedId, Quantity = qty, Unit = placeholderLine.MappedUnit ?? line.Unit, UnitPrice = line.UnitPrice, Total = lineTotal, ReturnId = command.ClientRequestId, UserId = command.Scope.UserId, TerminalId = command.Scope.TerminalId, SaleId = command.SaleId, SaleLineId = lineId, Reason = reason, Now = now }, tx, cancellationToken: ct));

                            // The snapshot is adjusted by a positive delta equal to the returned
                            // quantity, linked to the movement just written.
                            await conn.ExecuteAsync(new CommandDefinition(
                                dialect.UpsertStockSnapshot,
                                new { command.Scope.TenantId, command.Scope.BranchId, WarehouseId = warehouseId, ProductId = mappedId, VariantId = "", Delta = qty, MovementId = movementId, Now = now }, tx, cancellationToken: ct));
                        }
                    }
                    continue;
                }

                // For restock, a product with a recipe returns its components. A non-tracked
                // product returns only its modifier components. A tracked product returns itself
                // plus any modifier components. Waste lines write no stock rows.
                if (disposition == "restock")
                {
                    var modifiers = modifiersByLine.GetValueOrDefault(lineId, emptyModifiers);
                    if (recipeContext.HasRecipe(line.ProductId))
                    {
                        var resolution = recipeContext.Resolve(line.ProductId, line.Unit, qty, modifiers);
                        await RestockRecipeComponentsAsync(lineId, line.WarehouseId, resolution.Components, now, reason);
                    }
                    else if (noStockTrackingIds.Contains(line.ProductId))
                    {
                        if (modifiers.Count > 0)
                        {
                            var resolution = recipeContext.Resolve(line.ProductId, line.Unit, qty, modifiers);
                            await RestockRecipeComponentsAsync(lineId, line.WarehouseId, resolution.Components, now, reason);
                        }
                    }
                    else
                    {
                        // An empty variant becomes null in the sync payload, while the movement
                        // row keeps the line's variant value as it is.
                        restockSink.Add(new StockComponentV2Wire(line.ProductId, string.IsNullOrEmpty(line.VariantId) ? null : line.VariantId, qty, line.WarehouseId));
                        var movementId = ChildId(command.ClientRequestId, 'R', index);
                        await conn.ExecuteAsync(new CommandDefinition(
                            "INSERT INTO stock_movements (id,tenant_id,branch_id,warehouse_id,product_id,variant_id,movement_type,quantity,unit,unit_cost,total_cost,document_id,document_type,user_id,terminal_id,source_event_id,source_sale_id,source_sale_line_id,note,occurred_at,created_at) VALUES (@Id,@TenantId,@BranchId,@WarehouseId,@ProductId,@VariantId,'SALE_RETURN',@Quantity,@Unit,@UnitPrice,@Total,@ReturnId,'SALE_RETURN',@UserId,@TerminalId,@Id,@SaleId,@SaleLineId,@Reason,@Now,@Now)",
                            new { Id = movementId, command.Scope.TenantId, command.Scope.BranchId, line.WarehouseId, line.ProductId, line.VariantId, Quantity = qty, line.Unit, UnitPrice = line.UnitPrice, Total = lineTotal, ReturnId = command.ClientRequestId, UserId = command.Scope.UserId, TerminalId = command.Scope.TerminalId, SaleId = command.SaleId, SaleLineId = lineId, Reason = reason, Now = now }, tx, cancellationToken: ct));

                        await conn.ExecuteAsync(new CommandDefinition(
                            dialect.UpsertStockSnapshot,
                            new { command.Scope.TenantId, command.Scope.BranchId, line.WarehouseId, ProductId = line.ProductId, VariantId = line.VariantId, Delta = qty, MovementId = movementId, Now = now }, tx, cancellationToken: ct));

                        if (modifiers.Count > 0)
                        {
                            var resolution = recipeContext.Resolve(line.ProductId, line.Unit, qty, modifiers);
                            await RestockRecipeComponentsAsync(lineId, line.WarehouseId, resolution.Components, now, reason);
                        }
                    }
                }
            }

            // Runs after every line has its amount, because it splits those per-line refunds
            // across the sale's payment legs.
            await InsertPaymentDistributionAsync(conn, tx, dialect, command.Scope, command.ClientRequestId, sale, lineRefundAmounts, now, ct);

            // Every sale line must have nothing left after this return. Lines not in the request
            // subtract 0, so they must already be fully returned. For example, a line sold 3 with
            // 1 returned before and 2 now leaves 0.
            var allReturned = sale.Lines.All(l => l.ReturnableQuantity - requested.GetValueOrDefault(l.SaleLineId) == 0);
            // Also bumps row_version on the sale.
            await conn.ExecuteAsync(new CommandDefinition("UPDATE sales SET status=@Status, updated_at=@Now, row_version=row_version+1 WHERE id=@SaleId", new { Status = allReturned ? "Refunded" : "PartiallyRefunded", SaleId = command.SaleId, Now = now }, tx, cancellationToken: ct));
            // Records the return total and the full-return flag in the ProCari ledger under the
            // default refund policy.
            await ProCariLedger.RecordReturnAsync(conn, tx, dialect, command.Scope.TenantId, command.Scope.BranchId, command.Scope.TerminalId, command.Scope.UserId, command.SaleId, command.ClientRequestId, total, allReturned, ProCariRefundPolicy.Default, now, ct);
            // lines serializes the summed quantity per sale line id.
            var auditPayload = System.Text.Json.JsonSerializer.Serialize(new
            {
                returnId = command.ClientRequestId,
                command.SaleId,
                Source = command.Source,
                command.PerformedByRole,
                totalAmount = total,
                lines = requested
            });

            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO audit_logs (id,tenant_id,branch_id,terminal_id,user_id,action,entity_type,entity_id,new_value,correlation_id,created_at) VALUES (@Id,@TenantId,@BranchId,@TerminalId,@UserId,'sale.return.complete','Return',@ReturnId,@Payload,@ReturnId,@Now)",
                new { Id = Ulid.NewUlid(now), command.Scope.TenantId, command.Scope.BranchId, command.Scope.TerminalId, command.Scope.UserId, ReturnId = command.ClientRequestId, Payload = auditPayload, Now = now }, tx, cancellationToken: ct));

            // The terminal's open shift at this moment goes into the sync payload.
            var refundShiftId = await ShiftService.FindOpenShiftIdAsync(conn, tx, command.Scope.TenantId, command.Scope.TerminalId, ct);

            // Reads back the return_payments rows written in this transaction and buckets them
            // into cash, card, credit and everything else.
            var refundMix = await conn.QuerySingleAsync<RefundMixRow>(new CommandDefinition(
                $"SELECT COALESCE({dialect.AsLong("SUM(CASE WHEN method='CASH' THEN amount ELSE 0 END)")},0) AS Cash,\r\n" +
                $"       COALESCE({dialect.AsLong("SUM(CASE WHEN method='CARD' THEN amount ELSE 0 END)")},0) AS Card,\r\n" +
                $"       COALESCE({dialect.AsLong("SUM(CASE WHEN method='CREDIT' THEN amount ELSE 0 END)")},0) AS Credit,\r\n" +
                $"       COALESCE({dialect.AsLong("SUM(CASE WHEN method NOT IN ('CASH','CARD','CREDIT') THEN amount ELSE 0 END)")},0) AS Other\r\n  FROM return_payments WHERE return_id=@ReturnId",
                new { ReturnId = command.ClientRequestId }, tx, cancellationToken: ct));
            // Return lines are read back inside the transaction for the sync payload.
            var returnedLineRows = await conn.QueryAsync<RefundLinePayloadRow>(new CommandDefinition(
                "SELECT original_sale_line_id AS OriginalSaleLineId, product_id AS ProductId, variant_id AS VariantId, returned_quantity AS ReturnedQuantity, unit_price AS UnitPrice, total_amount AS TotalAmount, disposition AS Disposition FROM return_lines WHERE return_id=@ReturnId",
                new { ReturnId = command.ClientRequestId }, tx, cancellationToken: ct));
            var returnedLines = returnedLineRows.ToList();
            var odenmezRefunds = await OdenmezRefunds.ForReturnAsync(conn, tx, command.ClientRequestId, ct);

            // A version-2 refund event with the per-method mix, the returned lines and, for each
            // line, its restocked items, or an empty list when nothing was restocked.
            var refundPayload = SyncPayloadJson.SerializeExact(new SaleRefundCompletedV2Wire(
                command.ClientRequestId,
                command.SaleId,
                refundShiftId,
                total,
                refundMix.Cash,
                refundMix.Card,
                refundMix.Credit,
                refundMix.Other,
                command.Scope.UserId,
                command.Source,
                command.Reason,
                returnedLines.Select(l => new RefundLineV2Wire(l.OriginalSaleLineId, l.ProductId, l.VariantId, l.ReturnedQuantity, l.UnitPrice, l.TotalAmount, l.Disposition, (IReadOnlyList<StockComponentV2Wire>?)restockedBySaleLine.GetValueOrDefault(l.OriginalSaleLineId) ?? Array.Empty<StockComponentV2Wire>())).ToList(),
                now,
                null,
                odenmezRefunds
            ));
            // The outbox row is written inside the same transaction, so the event commits together
            // with the return. Its id and entity id are the return id, with type
            // SaleRefundCompleted and version 2.
            await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
                command.ClientRequestId,
                command.Scope.TenantId,
                command.Scope.BranchId,
                command.Scope.TerminalId,
                "Return",
                command.ClientRequestId,
                "SaleRefundCompleted",
                2,
                null,
                refundPayload,
                now,
                null,
                null,
                false
            ), ct);
            tx.Commit();

            // Runs after commit, on its own connections from the factory.
            await Online.OnlineOrderEvents.TryOnSaleStatusChangedAsync(factory, dialect, command.Scope.TenantId, command.Scope.TerminalId, command.SaleId, now, ct);

            // The return is already committed, so a failure to queue the print job is only logged
            // and the return still succeeds.
            try
            {
                await printQueue.EnqueueInventoryDocumentReceiptAsync(command.Scope.TenantId, command.Scope.BranchId, command.Scope.TerminalId, command.ClientRequestId, command.Scope.UserId, ct);
            }
            catch (Exception receiptFailure)
            {
                logger.LogError(receiptFailure, "İade fişi yazdırma işi kuyruğa alınamadı. returnId={ReturnId}", command.ClientRequestId);
            }

            return new ReturnResult(command.ClientRequestId, total, false, warning);

            // Writes one 'C' stock movement and one snapshot delta for each resolved component. It
            // captures the connection, transaction, command, current sink and counter from the
            // enclosing method.
            async Task RestockRecipeComponentsAsync(string saleLineId, string warehouseId, IReadOnlyList<ResolvedComponent> components, DateTimeOffset restockNow, string? restockReason)
            {
                foreach (var component in components)
                {
                    // Components that resolve to zero or less are skipped and get no movement.
                    if (component.BaseQtyScaled <= 0) continue;

                    restockSink?.Add(new StockComponentV2Wire(component.ComponentProductId, null, component.BaseQtyScaled, warehouseId));
                    var componentMovementId = ChildId(command.ClientRequestId, 'C', ++componentMovementSeq);
                    await conn.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO stock_movements (id,tenant_id,branch_id,warehouse_id,product_id,movement_type,quantity,unit,unit_cost,total_cost,document_id,document_type,user_id,terminal_id,source_event_id,source_sale_id,source_sale_line_id,note,occurred_at,created_at) VALUES (@Id,@TenantId,@BranchId,@WarehouseId,@ProductId,'SALE_RETURN',@Quantity,@Unit,@UnitCost,@Total,@ReturnId,'SALE_RETURN',@UserId,@TerminalId,@Id,@SaleId,@SaleLineId,@Reason,@Now,@Now)",
                        new { Id = componentMovementId, command.Scope.TenantId, command.Scope.BranchId, WarehouseId = warehouseId, ProductId = component.ComponentProductId, Quantity = component.BaseQtyScaled, component.Unit, UnitCost = component.UnitCostMinor, Total = component.CostMinor, ReturnId = command.ClientRequestId, UserId = command.Scope.UserId, TerminalId = command.Scope.TerminalId, SaleId = command.SaleId, SaleLineId = saleLineId, Reason = restockReason, Now = restockNow }, tx, cancellationToken: ct));

                    await conn.ExecuteAsync(new CommandDefinition(
                        dialect.UpsertStockSnapshot,
                        new { command.Scope.TenantId, command.Scope.BranchId, WarehouseId = warehouseId, ProductId = component.ComponentProductId, VariantId = "", Delta = component.BaseQtyScaled, MovementId = componentMovementId, Now = restockNow }, tx, cancellationToken: ct));
                }
            }
        }
        catch
        {
            tx.Rollback();

            throw;
        }
    }

    /// <summary>
    /// Repeats CreateAsync's checks without throwing. Any failed precondition or an existing return
    /// with this key returns NoCardLeg, leaving the real error to CreateAsync and not refunding a
    /// replayed request twice. Only a device decline throws.
    /// </summary>
    private async Task<CardRefundGatewayResult> TryRefundCardsOnDeviceAsync(CreateReturnCommand command, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();

        var already = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM returns WHERE tenant_id=@TenantId AND client_request_id=@ClientRequestId",
            new { command.Scope.TenantId, command.ClientRequestId }, cancellationToken: ct));

        if (already > 0) return CardRefundGatewayResult.NoCardLeg;

        ReceiptSale sale;
        // Only validation errors are turned into NoCardLeg. Other exceptions propagate.
        try { sale = await LoadAsync(conn, null, dialect, command.SaleId, command.Scope, requireReturnable: true, ct); }
        catch (ReturnValidationException) { return CardRefundGatewayResult.NoCardLeg; }

        if (sale.Status is not ("Completed" or "PartiallyRefunded" or "Refunded")) return CardRefundGatewayResult.NoCardLeg;

        // Per-line amounts use the same summing and allocation as CreateAsync, so the device
        // receives the same line refunds.
        var requested = command.Lines
            .GroupBy(x => x.SaleLineId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity), StringComparer.Ordinal);

        var available = sale.Lines.ToDictionary(x => x.SaleLineId, StringComparer.Ordinal);
        var lineRefundAmounts = new Dictionary<string, long>(StringComparer.Ordinal);

        foreach (var (lineId, qty) in requested)
        {
            if (!available.TryGetValue(lineId, out var line) || line.ReturnableQuantity == 0 || qty > line.ReturnableQuantity)
                return CardRefundGatewayResult.NoCardLeg;

            lineRefundAmounts[lineId] = Allocate(line.LineTotal, qty, line.SoldQuantity);
        }

        // When the sale has card legs but none of them was collected on the device, the gateway is
        // not called and the card amount is zero. A sale with no card legs still goes on to the
        // gateway.
        if (command.PaymentNotCollected)
        {
            // Device-collected card legs are those neither marked externally collected nor flagged
            // okc_disi.
            var deviceCardLegs = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM sale_payments WHERE sale_id=@SaleId AND method='CARD' AND externally_collected=0 AND okc_disi=0",
                new { command.SaleId }, cancellationToken: ct));
            var cardLegs = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM sale_payments WHERE sale_id=@SaleId AND method='CARD'",
                new { command.SaleId }, cancellationToken: ct));

            if (cardLegs > 0 && deviceCardLegs == 0)
            {
                return new CardRefundGatewayResult(CardRefundGatewayStatus.NotCollected, null, 0L, null);
            }
        }

        // The device is asked to refund the per-line amounts for this sale.
        var result = await cardRefunds.RefundAsync(command.Scope.TenantId, command.Scope.BranchId, command.SaleId, lineRefundAmounts, ct);

        if (result.IsDeclined)
            throw new ReturnValidationException(result.Message ?? "Kart iadesi cihazdan reddedildi.", "CARD_REFUND_DECLINED");

        return result;
    }

    /// <summary>
    /// Loads the header by id within the tenant and branch, joined to its branch, terminal and
    /// cashier. It then loads the lines with already-returned quantities from
    /// ReturnedQuantityLedger and the payments ordered by creation time and id.
    /// </summary>
    private static async Task<ReceiptSale> LoadAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string saleId, AuthenticatedScope scope, bool requireReturnable, CancellationToken ct)
    {
        var sale = await conn.QuerySingleOrDefaultAsync<SaleRow>(new CommandDefinition(
            "SELECT s.id AS SaleId,s.document_no AS ReceiptNumber," + dialect.TimestampAsText("s.completed_at") + " AS CompletedAt,s.status AS Status,s.grand_total AS GrandTotal,s.customer_id AS CustomerId,b.name AS Branch,t.name AS Terminal,u.full_name AS Cashier,s.terminal_id AS SaleTerminalId,s.cancel_reason AS CancelReason FROM sales s JOIN branches b ON b.id=s.branch_id JOIN terminals t ON t.id=s.terminal_id JOIN users u ON u.id=s.user_id WHERE s.id=@SaleId AND s.tenant_id=@TenantId AND s.branch_id=@BranchId",
            new { SaleId = saleId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        // A sale of another tenant or branch is reported as not found.
        if (sale is null) throw new ReturnValidationException("Fiş bulunamadı.", "RECEIPT_NOT_FOUND");
        // With requireReturnable set, the status must pass the ledger's returnability rule.
        if (requireReturnable && !ReturnedQuantityLedger.IsReturnableSaleStatus(sale.Status)) throw new ReturnValidationException("Bu fiş iade için uygun değil.", "SALE_NOT_RETURNABLE");

        // Variant names are filled only when variant line naming is enabled for the tenant.
        var showVariant = await VariantLineNaming.IsEnabledAsync(conn, tx, scope.TenantId, ct);

        // Each line's warehouse is the one on the sale's earliest SALE movement for that product,
        // or the caller's warehouse when there is none. Returnable quantity is sold minus
        // returned, floored at 0.
        var lines = (await conn.QueryAsync<LineRow>(new CommandDefinition(
            "SELECT sl.id AS SaleLineId,sl.product_id AS ProductId,COALESCE((SELECT sm.warehouse_id FROM stock_movements sm WHERE sm.document_id=sl.sale_id AND sm.product_id=sl.product_id AND sm.movement_type='SALE' ORDER BY sm.created_at,sm.id LIMIT 1),@WarehouseId) AS WarehouseId,COALESCE(sl.source_barcode,'') AS Barcode,sl.product_name AS ProductName,sl.unit AS Unit,sl.quantity AS SoldQuantity,sl.unit_price AS UnitPrice,sl.line_total AS LineTotal,"
                + ReturnedQuantityLedger.Sql(dialect, "sl.id") + " AS ReturnedQuantity,sl.variant_id AS VariantId,sl.variant_name AS VariantName FROM sale_lines sl WHERE sl.sale_id=@SaleId ORDER BY sl.line_no",
            new { SaleId = saleId, scope.WarehouseId }, tx, cancellationToken: ct))).Select(x => new ReceiptSaleLine(x.SaleLineId, x.ProductId, x.WarehouseId, x.Barcode, x.ProductName, x.Unit, x.SoldQuantity, x.ReturnedQuantity, Math.Max(0, x.SoldQuantity - x.ReturnedQuantity), x.UnitPrice, x.LineTotal, x.VariantId, showVariant ? VariantLineNaming.Normalize(x.VariantName) : null)).ToArray();
        var payments = (await conn.QueryAsync<ReceiptPayment>(new CommandDefinition("SELECT id AS Id,method AS Method,amount AS Amount,change_given AS ChangeGiven,customer_id AS CustomerId FROM sale_payments WHERE sale_id=@SaleId ORDER BY created_at,id", new { SaleId = saleId }, tx, cancellationToken: ct))).ToArray();

        // The amount still refundable. For example, a line total of 1000 with 4 sold and 1
        // returned leaves 3 returnable, which gives 750.
        var amount = lines.Sum(x => Allocate(x.LineTotal, x.ReturnableQuantity, x.SoldQuantity));

        return new ReceiptSale(sale.SaleId, sale.ReceiptNumber, DateTimeOffset.Parse(sale.CompletedAt, System.Globalization.CultureInfo.InvariantCulture), sale.Branch, sale.Terminal, sale.Cashier, sale.Status, sale.GrandTotal, amount, sale.CustomerId, lines, payments, sale.SaleTerminalId, sale.CancelReason, null, null, null);
    }

    /// <summary>
    /// Splits the per-line refunds across the sale's payment legs and writes one return_payments
    /// row for each positive share. Credit shares reduce the customer's balance. IKRAM shares stop
    /// at the payment row. Other methods get a treasury CIKIS entry when a cash account resolves.
    /// </summary>
    private static async Task InsertPaymentDistributionAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string returnId, ReceiptSale sale, IReadOnlyDictionary<string, long> lineRefundAmounts, DateTimeOffset now, CancellationToken ct)
    {
        // Nothing is written when the sale has no payments or no line amounts.
        if (sale.Payments.Count == 0 || lineRefundAmounts.Count == 0) return;
        // The allocation is done by the card refund gateway, which is passed each leg's amount and
        // change given.
        var perPayment = await CardRefundGateway.AllocateToPaymentsAsync(conn, tx, sale.Payments.Select(p => new PaymentLeg(p.Id, p.Amount, p.ChangeGiven)).ToArray(), lineRefundAmounts, ct);
        string? saleShiftId = await ShiftService.FindOpenShiftIdAsync(conn, tx, scope.TenantId, scope.TerminalId, ct);
        // The treasury entry uses the branch's business date for now, which may differ from the
        // calendar date.
        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, scope.BranchId, now, ct);
        var byId = sale.Payments.ToDictionary(p => p.Id, StringComparer.Ordinal);
        var index = 0;
        foreach (var (paymentId, amount) in perPayment)
        {
            // Skipped legs do not advance the index, so 'P' ids stay consecutive.
            if (amount <= 0 || !byId.TryGetValue(paymentId, out var payment)) continue;
            index++;
            var returnPaymentId = ChildId(returnId, 'P', index);
            // Veresiye ödemesinde satırın müşterisi yoksa fişin müşterisine dönülür.
            var creditCustomerId = payment.Method == "CREDIT" ? (payment.CustomerId ?? sale.CustomerId) : null;
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO return_payments (id,return_id,method,amount,customer_id,sale_payment_id,created_at) VALUES (@Id,@ReturnId,@Method,@Amount,@CustomerId,@SalePaymentId,@Now)",
                new { Id = returnPaymentId, ReturnId = returnId, payment.Method, Amount = amount, CustomerId = creditCustomerId, SalePaymentId = paymentId, Now = now }, tx, cancellationToken: ct));
            if (creditCustomerId is not null)
            {
                // The account entry id is the first 21 characters of the 'P' id, which is 20
                // characters of the return id plus P, followed by CR and a three-digit index. For
                // example, index 2 ends in PCR002, which is 26 characters.
                await CariLedger.TryInsertHareketAsync(conn, tx, dialect, scope, $"{returnPaymentId[..21]}CR{index:D3}", creditCustomerId, now, "alacak", amount, "manuel", returnId, "Satış iadesi: veresiye borcu azaltma", now, ct);

                await CreditCollectionLedger.ReduceForReturnAsync(conn, tx, sale.SaleId, creditCustomerId, amount, now, ct);
            }
            else if (payment.Method != "IKRAM")
            {
                var refundGlAccountId = await TreasuryLedger.ResolveKasaHesapIdAsync(conn, tx, scope.TenantId, scope.TerminalId, scope.BranchId, payment.Method, ct);
                // The cash account is resolved from tenant, terminal, branch and payment method.
                // When none resolves, no treasury row is written. The entry uses the 'K' child id.
                if (refundGlAccountId is not null)
                    await TreasuryLedger.TryInsertHareketAsync(conn, tx, dialect, scope, ChildId(returnId, 'K', index), refundGlAccountId, "CIKIS", amount, "IADE", $"IADE-{returnId}-{payment.Method}{index}", "Sale", sale.SaleId, saleShiftId, $"Satış iadesi: {returnId}", businessDate, now, ct);
            }
        }
    }

    /// <summary>
    /// Row for the idempotency lookup. Its columns are aliased to these property names.
    /// </summary>
    private sealed record ExistingReturn(string ReturnId, string TenantId, string SaleId, long TotalAmount);

    /// <summary>
    /// Per-method sums read back from return_payments. Methods other than cash, card and credit add
    /// to Other.
    /// </summary>
    private sealed class RefundMixRow
    {
        public long Cash { get; set; }
        public long Card { get; set; }
        public long Credit { get; set; }
        public long Other { get; set; }
    }

    /// <summary>
    /// A return_lines row read back for the sync payload.
    /// </summary>
    private sealed class RefundLinePayloadRow
    {
        public string OriginalSaleLineId { get; set; } = string.Empty;
        public string ProductId { get; set; }
        public string VariantId { get; set; } = string.Empty;
        public long ReturnedQuantity { get; set; }
        public long UnitPrice { get; set; }
        public long TotalAmount { get; set; }
        public string Disposition { get; set; } = string.Empty;
    }


    /// <summary>
    /// Sale header row. CompletedAt arrives as text from dialect.TimestampAsText and is parsed with
    /// the invariant culture.
    /// </summary>
    private sealed record SaleRow(
        string SaleId,
        string ReceiptNumber,
        string CompletedAt,
        string Status,
        long GrandTotal,
        string? CustomerId,
        string Branch,
        string Terminal,
        string Cashier,
        string SaleTerminalId,
        string? CancelReason);

    /// <summary>
    /// A sale line row. ReturnedQuantity comes from the ledger subquery and WarehouseId is already
    /// resolved by the query.
    /// </summary>
    private sealed record LineRow(
        string SaleLineId,
        string ProductId,
        string WarehouseId,
        string Barcode,
        string ProductName,
        string Unit,
        long SoldQuantity,
        long UnitPrice,
        long LineTotal,
        long ReturnedQuantity,
        string? VariantId,
        string? VariantName);

    /// <summary>
    /// Snake-case members match the column names directly, so the query needs no aliases.
    /// </summary>
    private sealed record SaleLineModifierRow(string sale_line_id, string option_id, long count);

    /// <summary>
    /// Prorates total by quantity / denominator, rounding halves away from zero, and gives 0 when
    /// nothing was sold. For example, 1000 for 1 of 3 gives 333, and 100 for 1 of 8, which is 12.5,
    /// gives 13.
    /// </summary>
    private static long Allocate(long total, long quantity, long denominator) => denominator == 0 ? 0 : MoneyMath.DivideRounded(total * quantity, denominator, RoundingMode.MidpointAwayFromZero);
    /// <summary>
    /// Keeps the first 20 characters of the id, then a kind letter and a five-digit index, giving
    /// 26 characters. The same request always yields the same child ids.
    /// </summary>
    private static string ChildId(string id, char kind, int index) => $"{id[..20]}{kind}{index:D5}";
}
