/*
 * Moves chosen lines from one restaurant check to another inside a single serializable
 * transaction. The target is either a given check or the open check of a given table, and a new
 * check is opened on that table when it has none. After validation, the source and target checks
 * are loaded and gated by status, fiscal lock, optional version and payments. Whole lines are then
 * reassigned and partial lines split with their adjustments prorated. Both checks' totals are
 * recomputed, logs and a table event are written, and CloseSourceIfEmptiedAsync cancels a table
 * source left with no lines or payments.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Tek hat transfer gövdesi — hedef adisyonda zaten bulunan satırlar da bulunmuş sayılır.
    /// Hedef adisyon ya da hedef masadan tam olarak biri seçilmezse 400 TRANSFER_TARGET_REQUIRED,
    /// aynı adisyonsa 400 TRANSFER_LINES_SELF.
    /// </summary>
    private static async Task<IResult> TransferLinesOnceAsync(
        string id, TransferLinesRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Satırlar: Items yoksa LineIds (eski sözleşme) — miktarsız, satır bütün taşınır.
        var rawItems = request.Items ?? request.LineIds?.Select(lid => new TransferLineItem(lid, null)).ToArray() ?? [];
        // Items wins whenever it is non-null, so an empty Items array with LineIds present still
        // lands here; LineIds is used only when Items is null.
        if (rawItems.Count == 0)
        {
            return Invalid("Taşınacak satır seçilmedi.");
        }
        var targetCheckId = NormalizeOptional(request.TargetCheckId);
        var targetTableId = NormalizeOptional(request.TargetTableId);
        // Exactly one target is accepted: both missing or both given fail the same way.
        if ((targetCheckId is null) == (targetTableId is null))
        {
            return Invalid("Hedef adisyon ya da hedef masa belirtilmelidir.", "TRANSFER_TARGET_REQUIRED");
        }
        // This only catches a direct target check id; a table target that resolves to the source
        // check is caught after the lookup below.
        if (string.Equals(targetCheckId, id, StringComparison.Ordinal))
        {
            return Invalid("Satırlar aynı adisyona taşınamaz.", "TRANSFER_LINES_SELF");
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // Duplicate line ids collapse to the first entry's quantity, e.g. [{A,2},{A,5}] becomes
        // A→2; a null quantity means move the whole line.
        var itemsByLineId = rawItems
            .GroupBy(i => i.LineId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Quantity, StringComparer.Ordinal);
        // The keys are distinct, so the later count comparisons against lineIds.Length are not
        // inflated by duplicates in the request.
        var lineIds = itemsByLineId.Keys.ToArray();

        using var conn = factory.Create();
        conn.Open();
        // Every check below and every write share this one transaction, so an early exit leaves
        // nothing behind, including a check opened for the target table.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Özellik anahtarı kapalıysa transfer 403.
            if (!await IsFeatureEnabledAsync(conn, tx, dialect, scope, "item_transfer_enabled", ct))
            {
                // The feature flag is read inside the transaction and is tested before anything
                // about the checks is loaded.
                return Rollback(tx, TypedResults.Json(new { error = "Ürün taşıma özelliği bu şubede kapalı.", code = "ITEM_TRANSFER_DISABLED" }, statusCode: 403));
            }
            var source = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            // A source check not found for the caller's scope yields 404 rather than a validation
            // error.
            if (source is null) { return Rollback(tx, NotFound()); }
            if (source.lifecycle_status != "Open")
            {
                // İdempotent yeniden deneme: önceki deneme kaynağı boşaltıp iptal ettiyse ve
                // satırların tümü başka adisyondaysa güncel detay döner.
                var sourceCancelled = source.lifecycle_status == "Cancelled"
                    && await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT COUNT(*) FROM restaurant_check_lines WHERE id IN @Ids AND check_id<>@Id AND NOT is_voided",
                        new { Ids = lineIds, Id = id }, tx, cancellationToken: ct)) == lineIds.Length;
                // For an idempotent retry, the source must be Cancelled and every requested id
                // must be a non-voided line on some other check. For example, three ids all found
                // elsewhere give a count of 3, which passes. Any other non-Open state gives
                // SOURCE_NOT_OPEN.
                if (!sourceCancelled)
                {
                    return Rollback(tx, Invalid("Kaynak adisyon açık değil.", "SOURCE_NOT_OPEN"));
                }
                // The retry answer is the detail of the cancelled source, committed without
                // writes, matching what the first successful attempt returned.
                var cancelledResult = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Microsoft.AspNetCore.Http.Results.Ok(cancelledResult);
            }

            // Hedef masa seçiliyse masanın açık adisyonu hedef olur; yoksa masada yeni adisyon açılır.
            if (targetTableId is not null)
            {
                // The table must belong to the caller's tenant and branch, be active and not be
                // soft-deleted.
                var tableExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM restaurant_tables WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND is_active AND deleted_at IS NULL",
                    new { Id = targetTableId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                if (tableExists == 0)
                {
                    return Rollback(tx, Invalid("Hedef masa bulunamadı.", "TARGET_TABLE_NOT_FOUND"));
                }
                // Dapper's QuerySingleOrDefault returns null for no row and throws for several
                // rows; a throw falls into the outer catch and rolls back.
                targetCheckId = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                    "SELECT id FROM restaurant_checks WHERE table_id=@TableId AND lifecycle_status='Open' AND tenant_id=@TenantId AND branch_id=@BranchId",
                    new { TableId = targetTableId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
                // The table's open check can be the source itself, which is rejected just like a
                // direct self-target.
                if (string.Equals(targetCheckId, id, StringComparison.Ordinal))
                {
                    return Rollback(tx, Invalid("Satırlar aynı adisyona taşınamaz.", "TRANSFER_LINES_SELF"));
                }
                // A null result means the table has no open check, so one is opened for it using
                // the source id and the client request id.
                if (targetCheckId is null)
                {
                    try
                    {
                        targetCheckId = await OpenTableCheckForTransferAsync(conn, tx, dialect, scope, id, targetTableId, request.ClientRequestId, now, ct);
                    }
                    // Aynı anda başka terminal masayı açtıysa 409.
                    catch (Exception ex) when (IsUniqueViolation(ex))
                    {
                        // A unique violation while opening is turned into 409 so the terminal can
                        // reload its table list and retry.
                        return Rollback(tx, TypedResults.Conflict(new { error = "Hedef masada bu sırada adisyon açıldı. Masa listesi yenilendi, tekrar deneyin.", code = "TABLE_ALREADY_OPEN" }));
                    }
                }
            }

            // Kaynak adisyonun bir payının mali fişi kesildiyse satırlar taşınamaz.
            if (await ActivePartialSaleTotalAsync(conn, tx, dialect, id, ct) > 0)
            {
                return Rollback(tx, TypedResults.Conflict(new { error = "Bu adisyonun bir payının mali fişi kesildi; ürünleri başka adisyona taşınamaz.", code = "PARTIAL_FISCAL_LOCKED" }));
            }
            if (targetCheckId is null)
            {
                return Rollback(tx, Invalid("Hedef adisyon belirtilmelidir.", "TRANSFER_TARGET_REQUIRED"));
            }
            // The target is loaded only after the source and after the table branch, so it is the
            // resolved check in both target modes.
            var target = await LoadCheckForUpdateAsync(conn, tx, scope, targetCheckId, ct);
            if (target is null) { return Rollback(tx, Invalid("Hedef adisyon bulunamadı.", "TARGET_NOT_FOUND")); }
            if (target.lifecycle_status != "Open") { return Rollback(tx, Invalid("Hedef adisyon açık değil.", "TARGET_NOT_OPEN")); }

            // This value may be null for a source check without a table; it is stamped on moved
            // lines and used for the table event.
            var sourceTableId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT table_id FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, cancellationToken: ct));

            // ExpectedVersion: kaynak adisyonu başka terminal değiştirdiyse 409 STALE_VERSION.
            if (request.ExpectedVersion is not null)
            {
                // The version test is skipped when the request sends no ExpectedVersion.
                var currentVersion = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT row_version FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, cancellationToken: ct));
                if (request.ExpectedVersion != currentVersion)
                {
                    return Rollback(tx, TypedResults.Conflict(new { error = "Masa başka bir terminal tarafından değiştirildi. Güncel durum yeniden yüklendi.", code = "STALE_VERSION" }));
                }
            }

            // Satırlar mutfak (kitchen_status, sent_revision, sent_to_kitchen_at) ve kampanya
            // (list_unit_price, happy_hour_*) alanlarıyla okunur; bölünen satırda yeni satıra aktarılır.
            var sourceLines = await conn.QueryAsync<TransferLineRow>(new CommandDefinition(
                @"SELECT id, check_id, quantity, product_id, product_name, unit, unit_price, vat_rate_bp, tax_mode,
       note, kitchen_status, sent_revision, " + dialect.TimestampAsText("sent_to_kitchen_at") + @" AS sent_to_kitchen_at, course_no, added_by_user_id,
       list_unit_price, happy_hour_rule_id, happy_hour_bp
  FROM restaurant_check_lines WHERE id IN @Ids AND NOT is_voided",
                new { Ids = lineIds }, tx, cancellationToken: ct));
            // The line query is not filtered by check, so rows are split between source and target
            // and any other row is ignored. For example, with 3 ids where 2 are on the source and
            // 1 is already on the target, 2+1=3 passes. Ids that are voided or sit on a third
            // check make the sum fall short.
            var atSource = sourceLines.Where(l => l.check_id == id).ToList();
            var atTarget = sourceLines.Where(l => l.check_id == targetCheckId).Select(l => l.id).ToArray();
            if (atSource.Count + atTarget.Length != lineIds.Length)
            {
                return Rollback(tx, Invalid("Bir veya daha fazla satır bu adisyonda bulunamadı.", "LINE_NOT_FOUND"));
            }

            // Ödemesi olan satır taşınamaz. Miktar yoksa ya da satır miktarına eşit/büyükse satır
            // bütün taşınır; küçükse satır bölünür; sıfır veya negatifse 400.
            if (atSource.Count > 0)
            {
                // Lines already on the target skip everything in this block, which keeps retries
                // from moving them again. One posted payment allocation on any selected source
                // line blocks the whole transfer.
                var paidAllocations = await conn.ExecuteScalarAsync<long>(new CommandDefinition(@"SELECT COUNT(*) FROM restaurant_payment_allocations a
  JOIN restaurant_check_payments p ON p.id = a.check_payment_id
 WHERE a.check_line_id IN @Ids AND p.status='Posted'",
                    new { Ids = atSource.Select(l => l.id).ToArray() }, tx, cancellationToken: ct));
                if (paidAllocations > 0) { return Rollback(tx, Invalid("Ödemesi yapılmış satır taşınamaz.", "LINE_HAS_PAYMENT")); }
                var wholeIds = new List<string>(atSource.Count);
                var splitLines = new List<(TransferLineRow line, long moveQty, long remainingQty)>();
                foreach (var line in atSource)
                {
                    // The indexer cannot miss, because every row here was selected by these keys.
                    var moveQty = itemsByLineId[line.id];
                    // A requested quantity at or above the line's moves the line whole, e.g.
                    // moving 5 of a quantity-3 line moves all 3.
                    if (moveQty is null || moveQty >= line.quantity)
                    {
                        wholeIds.Add(line.id);
                        continue;
                    }
                    // Zero or negative quantities reach this test only after the whole-line test,
                    // and nothing has been written yet when it returns.
                    if (moveQty <= 0)
                    {
                        return Rollback(tx, Invalid("Taşınacak miktar sıfırdan büyük olmalıdır.", "INVALID_QUANTITY"));
                    }
                    // For example, moving 1 of 3 records moveQty 1 and remainingQty 2.
                    splitLines.Add((line, moveQty.Value, line.quantity - moveQty.Value));
                }
                if (wholeIds.Count > 0)
                {
                    var nextLineNo = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(MAX(line_no),0) FROM restaurant_check_lines WHERE check_id=@Target",
                        new { Target = targetCheckId }, tx, cancellationToken: ct));
                    // COALESCE keeps the first origin check and table when a line is moved more
                    // than once.
                    await conn.ExecuteAsync(new CommandDefinition(@"UPDATE restaurant_check_lines
   SET check_id=@Target, line_no=line_no+@Offset,
       source_check_id=COALESCE(source_check_id,@Source), source_table_id=COALESCE(source_table_id,@SourceTableId)
 WHERE check_id=@Source AND id IN @Ids",
                        new { Target = targetCheckId, Source = id, Offset = nextLineNo, SourceTableId = sourceTableId, Ids = wholeIds }, tx, cancellationToken: ct));
                    // This has no cancelled_at filter, so every adjustment row of the whole lines
                    // follows them to the target.
                    await conn.ExecuteAsync(new CommandDefinition(@"UPDATE restaurant_check_adjustments SET check_id=@Target WHERE check_id=@Source AND check_line_id IN @Ids",
                        new { Target = targetCheckId, Source = id, Ids = wholeIds }, tx, cancellationToken: ct));
                }

                // Bölünen satır: taşınan miktar hedefte yeni satır olur, kalan miktar kaynakta kalır;
                // satırın indirimleri miktar oranında bölünür.
                if (splitLines.Count > 0)
                {
                    // The maximum is read again after the whole-line move, so split lines are
                    // numbered after those lines, e.g. 10, 11 following 6 and 9.
                    var splitLineNo = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COALESCE(MAX(line_no),0) FROM restaurant_check_lines WHERE check_id=@Target",
                        new { Target = targetCheckId }, tx, cancellationToken: ct));
                    foreach (var (line, moveQty, remainingQty) in splitLines)
                    {
                        splitLineNo++;
                        // Each new line gets a fresh ULID built from the shared request time.
                        var newLineId = Ulid.NewUlid(now).ToString();
                        // Net, VAT and total are computed separately for the moved part and the
                        // remaining part from the same unit price, rate and tax mode, rather than
                        // by dividing the stored totals.
                        var (newNet, newVat, newTotal) = LineAmounts(line.unit_price, line.vat_rate_bp, line.tax_mode, moveQty);
                        var (remNet, remVat, remTotal) = LineAmounts(line.unit_price, line.vat_rate_bp, line.tax_mode, remainingQty);
                        // Columns that TransferLineRow does not carry are copied by subqueries on
                        // the original row. That row still exists here, and the update below does
                        // not touch those columns. The new line starts at row_version 1.
                        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO restaurant_check_lines
 (id, check_id, line_no, product_id, product_name, quantity, unit, unit_price,
  vat_rate_bp, tax_mode, line_net, vat_amount, line_total, note, kitchen_status,
  sent_revision, sent_to_kitchen_at, course_no, added_by_user_id, source_check_id, source_table_id, row_version,
  list_unit_price, happy_hour_rule_id, happy_hour_bp, source_parked_sale_id, external_item_ref, kitchen_name,
  line_source, added_at, qr_session_id)
VALUES
 (@Id, @CheckId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,
  @VatRateBp, @TaxMode, @LineNet, @VatAmount, @LineTotal, @Note, @KitchenStatus,
  @SentRevision, @SentToKitchenAt, @CourseNo, @AddedBy, @SourceCheckId, @SourceTableId, 1,
  @ListUnitPrice, @HappyHourRuleId, @HappyHourBp,
  (SELECT source_parked_sale_id FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT external_item_ref FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT kitchen_name FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT line_source FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT added_at FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT qr_session_id FROM restaurant_check_lines WHERE id=@FromLineId))",
                            new { Id = newLineId, CheckId = targetCheckId, LineNo = splitLineNo, line.product_id, line.product_name,
                                  Quantity = moveQty, line.unit, line.unit_price, line.vat_rate_bp, line.tax_mode,
                                  LineNet = newNet, VatAmount = newVat, LineTotal = newTotal, line.note, line.kitchen_status,
                                  line.sent_revision, line.sent_to_kitchen_at, line.course_no, AddedBy = line.added_by_user_id,
                                  SourceCheckId = id, SourceTableId = sourceTableId, line.list_unit_price,
                                  line.happy_hour_rule_id, line.happy_hour_bp, FromLineId = line.id }, tx, cancellationToken: ct));
                        // Kaynak satırdaki fiyat değişikliği izi yeni satıra kopyalanır.
                        await CopyPriceOverrideTraceAsync(conn, tx, line.id, newLineId, ct);
                        // The original line keeps its id on the source, with the remaining
                        // quantity and amounts and a bumped row_version.
                        await conn.ExecuteAsync(new CommandDefinition(@"UPDATE restaurant_check_lines
   SET quantity=@Quantity, line_net=@LineNet, vat_amount=@VatAmount, line_total=@LineTotal, row_version=row_version+1
 WHERE id=@Id",
                            new { Id = line.id, Quantity = remainingQty, LineNet = remNet, VatAmount = remVat, LineTotal = remTotal }, tx, cancellationToken: ct));

                        // Only adjustments that are not cancelled are prorated; cancelled ones
                        // stay on the source line unchanged.
                        var fullAdjs = await conn.QueryAsync<AdjustmentSplitRow>(new CommandDefinition(
                            @"SELECT id, adjustment_type, amount, percent_bp, vat_rate_bp, tax_mode, reason,
       requested_by_user_id, authorized_by_user_id, " + dialect.TimestampAsText("created_at") + @" AS created_at
  FROM restaurant_check_adjustments WHERE check_line_id=@LineId AND cancelled_at IS NULL",
                            new { LineId = line.id }, tx, cancellationToken: ct));
                        foreach (var adj in fullAdjs.ToList())
                        {
                            // The moved share is amount × moveQty / quantity, e.g. 900 × 1 / 3 =
                            // 300 moved and 600 left. The remainder is taken by subtraction so the
                            // two parts add back to the original amount.
                            var splitAmt = adj.amount * moveQty / line.quantity;
                            var remAmt = adj.amount - splitAmt;
                            await conn.ExecuteAsync(new CommandDefinition(
                                "UPDATE restaurant_check_adjustments SET amount=@Amount WHERE id=@Id", new { Id = adj.id, Amount = remAmt }, tx, cancellationToken: ct));
                            // A zero share inserts no adjustment on the new line, while the source
                            // adjustment is still rewritten with its remainder.
                            if (splitAmt != 0)
                            {
                                // The copy keeps the original created_at and both user ids, and
                                // attaches to the new line on the target check.
                                await conn.ExecuteAsync(new CommandDefinition(
                                    @"INSERT INTO restaurant_check_adjustments
 (id, check_id, check_line_id, adjustment_type, amount, percent_bp, vat_rate_bp, tax_mode,
  reason, requested_by_user_id, authorized_by_user_id, created_at)
VALUES
 (@Id, @CheckId, @CheckLineId, @AdjustmentType, @Amount, @PercentBp, @VatRateBp, @TaxMode,
  @Reason, @RequestedBy, @AuthorizedBy, @CreatedAt)",
                                    new { Id = Ulid.NewUlid(now).ToString(), CheckId = targetCheckId, CheckLineId = newLineId, AdjustmentType = adj.adjustment_type, Amount = splitAmt,
                                          PercentBp = adj.percent_bp, VatRateBp = adj.vat_rate_bp, TaxMode = adj.tax_mode, Reason = adj.reason, RequestedBy = adj.requested_by_user_id, AuthorizedBy = adj.authorized_by_user_id, CreatedAt = adj.created_at }, tx, cancellationToken: ct));
                            }
                        }
                    }
                }
                // Totals are recomputed after all line and adjustment writes, and
                // CloseSourceIfEmptiedAsync depends on the source's fresh grand_total.
                await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
                await RecomputeTotalsAsync(conn, tx, dialect, scope, targetCheckId, now, ct);
                // The two log entries point at each other, one as out on the source and one as in
                // on the target.
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", targetCheckId, "LinesTransferredOut", now, ct);
                await InsertChangeLogAsync(conn, tx, scope, targetCheckId, "RestaurantCheck", id, "LinesTransferredIn", now, ct);
                // Masa olayı: taşınan satırlar tek kayıtta.
                await RestaurantTableSessions.InsertEventAsync(conn, tx, scope, "TABLE_ITEMS_TRANSFERRED", sourceTableId, null, id, scope.UserId,
                    JsonSerializer.Serialize(new { fromCheckId = id, toCheckId = targetCheckId, lineIds }), now, ct);

                // This runs last so it sees the source after its totals were recomputed.
                await CloseSourceIfEmptiedAsync(conn, tx, dialect, scope, id, targetCheckId, now, ct);
            }
            // The response is the source check's detail, also when every line was already on the
            // target and nothing was written.
            var result = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Microsoft.AspNetCore.Http.Results.Ok(result);
        }
        catch
        {
            // Thrown exceptions roll back here and propagate; the early returns above roll back
            // through Rollback instead.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Taşıma sonrası satırı ve ödemesi kalmayan masa adisyonu iptal edilir,
    /// masa oturumu kapatılır ve iptal olayı yayınlanır.
    /// </summary>
    private static async Task CloseSourceIfEmptiedAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string sourceCheckId, string targetCheckId, DateTimeOffset now, CancellationToken ct)
    {
        // QuerySingleAsync expects exactly one row, and the caller has already loaded this check
        // in the same transaction.
        var src = await conn.QuerySingleAsync<(string check_type, long grand_total)>(new CommandDefinition(
            "SELECT check_type, grand_total FROM restaurant_checks WHERE id=@Id", new { Id = sourceCheckId }, tx, cancellationToken: ct));
        // Only table checks whose recomputed grand total is zero are candidates; a zero total
        // alone can still hide zero-priced lines, hence the count below.
        if (src.check_type != "Table" || src.grand_total != 0)
        {
            return;
        }
        // Non-voided lines and posted payments are summed into one number, so any single one keeps
        // the check open.
        var liveLines = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT (SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided)
     + (SELECT COUNT(*) FROM restaurant_check_payments WHERE check_id=@Id AND status='Posted')",
            new { Id = sourceCheckId }, tx, cancellationToken: ct));
        if (liveLines > 0)
        {
            return;
        }

        // The update matches by id alone, with the user recorded as last modifier and the shared
        // request time as closed_at.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_checks
   SET lifecycle_status='Cancelled', closed_at=@Now, row_version=row_version+1,
       last_modified_by_user_id=@UserId
 WHERE id=@Id",
            new { Id = sourceCheckId, Now = now, scope.UserId }, tx, cancellationToken: ct));
        // The table session closes before the change log and the cancel event, which names the
        // target check in its reason text.
        await RestaurantTableSessions.CloseSessionForCheckAsync(conn, tx, scope, sourceCheckId, scope.UserId, now, ct);
        await InsertChangeLogAsync(conn, tx, scope, sourceCheckId, "RestaurantCheck", targetCheckId, "CheckEmptiedByTransfer", now, ct);
        await RestaurantCheckEvents.EmitCancelledAsync(conn, tx, dialect, scope, sourceCheckId, null, $"Ürünler taşındı (hedef {targetCheckId})", now, ct);
    }
}
