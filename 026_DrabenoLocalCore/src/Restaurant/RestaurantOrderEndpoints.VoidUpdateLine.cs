/*
 * Voids or edits a single line on an open restaurant check inside one serializable transaction,
 * and computes line amounts for a quantity. Each "Once" method replays a stored result for a known
 * ClientRequestId, re-checks the check, the line and its row_version, and applies manager-approval
 * and stock-disposition rules when the line was already sent to the kitchen. It then writes line
 * changes, waste records, cancellation tickets and adjustments, and recomputes totals. Last, it
 * stores the result for replay and commits. Print job ids reach the CommittedWork holder only
 * after commit, so UpdateLineAsync signals printing only for work that was actually saved.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    // ===== Ara satır iptali =====

    private static async Task<IResult> VoidLineOnceAsync(
        string id,
        string lineId,
        VoidRestaurantCheckLineRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        HttpContext http,
        RecipeService recipes,
        TimeProvider clock,
        string? preApprovedByUserId,
        CommittedWork committed,
        CancellationToken ct)
    {
        // Scope, the timestamp and the request hash are fixed once per attempt, so every row
        // written in this transaction carries the same time and user.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var requestHash = HashRequest(request);
        // Kitchen job ids are collected here and handed to CommittedWork only after tx.Commit(),
        // so a rolled-back attempt never exposes them.
        var newlyQueuedJobIds = new List<string>();
        using var conn = factory.Create();
        conn.Open();

        // Serializable: ayarlar okunur, iptal ve stok etkisi aynı işlemde yazılır.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A stored result for the same ClientRequestId and hash is returned as is, and the
            // transaction is committed rather than rolled back, so a repeated request gets the
            // first response without voiding twice.
            var cached = await TryGetCachedResultAsync(conn, tx, scope, "VOID_LINE", request.ClientRequestId, requestHash, ct);
            if (cached is not null) { tx.Commit(); return cached; }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null)
                return Rollback(tx, NotFound());
            // Only checks whose lifecycle_status is exactly "Open" can be changed; any other
            // status gets CHECK_NOT_OPEN.
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // The line must belong to this check; a valid line id from another check gives
            // NotFound. is_voided is read as an integer through the dialect so the comparison
            // below works on every database.
            var line = await conn.QuerySingleOrDefaultAsync<LineForVoidRow>(new CommandDefinition(
                $"""
                SELECT id, check_id, kitchen_status, {dialect.BoolAsInt("is_voided")} AS is_voided,
                       quantity, product_name, unit, note, sent_revision, row_version, product_id, kitchen_name
                  FROM restaurant_check_lines WHERE id=@Id AND check_id=@CheckId
                """,
                new { Id = lineId, CheckId = id }, tx, cancellationToken: ct));
            if (line is null)
                return Rollback(tx, NotFound());
            if (line.is_voided != 0)
                return Rollback(tx, Invalid("Satır zaten iptal edilmiş."));
            // Optimistic concurrency: the client sends the row_version it last saw. Every write in
            // this file bumps row_version, so a stale client gets 409 Conflict instead of
            // overwriting a newer change.
            if (line.row_version != request.RowVersion)
                return Rollback(tx, Results.Conflict(new { error = "Satır başka bir yerden değiştirildi." }));

            var wasSentToKitchen = WasSentToKitchen(line.kitchen_status);
            string? authorizedByUserId = null;
            if (wasSentToKitchen)
            {
                // Garson filtresi yönetici onayı kontrolünden önce uygulanır.
                var waiterSentError = await WaiterSentLineFlagErrorAsync(
                    conn, tx, dialect, http, user, preApprovedByUserId is not null, scope.BranchId, ct);
                if (waiterSentError is not null)
                    return Rollback(tx, waiterSentError);

                // A missing settings row or null value falls back to 1, so approval is required by
                // default. A nonzero setting without the void_sent_line permission needs a
                // pre-approved manager. Otherwise no approval is needed and authorizedByUserId
                // stays null.
                var requireManager = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    $"SELECT {dialect.BoolAsInt("require_manager_for_sent_line_void")} FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                    new { BranchId = scope.BranchId }, tx, cancellationToken: ct)) ?? 1;
                if (requireManager != 0 && !Drabeno.LocalCore.Auth.Permissions.Has(user, "restaurant.check.void_sent_line"))
                {
                    if (preApprovedByUserId is null)
                        return Rollback(tx, Results.Json(new { error = "Mutfağa gönderilmiş ürün iptali için yönetici onayı gerekir.", code = "MANAGER_APPROVAL_REQUIRED" }, statusCode: 403));
                    // The pre-approved manager is recorded as the authorizer only when approval
                    // was actually needed.
                    authorizedByUserId = preApprovedByUserId;
                }
            }

            // İptal stok etkisi: mutfağa gönderilmiş satır hazırlanmış olabilir —
            // zayi mi edileceği yoksa stoğa mı iade edileceği seçimi gerekebilir.
            var sentLines = new List<LineForVoidRow>();
            // sentLines holds at most this one line. An unsent line leaves it empty, so
            // DecideCancelWaste gets no candidates.
            if (wasSentToKitchen) sentLines.Add(line);

            var cancelStock = await LoadCancelStockSettingsAsync(conn, tx, scope, ct);
            // First-send times are loaded only in "auto_time" mode; other modes get an empty
            // ordinal dictionary.
            var firstSentAt = cancelStock.Mode == "auto_time"
                ? await LoadFirstSentAtAsync(conn, tx, dialect, sentLines.Select(l => l.id).ToList(), ct)
                : new Dictionary<string, string>(StringComparer.Ordinal);
            // When the settings cannot decide between waste and return-to-stock and the request
            // gives no StockDisposition, the void stops with 409 STOCK_DISPOSITION_REQUIRED so the
            // client can ask and resend.
            var (needsChoice, toWaste) = DecideCancelWaste(sentLines, cancelStock, firstSentAt, request.StockDisposition, now);
            if (needsChoice)
                return Rollback(tx, Results.Json(new { error = "Hazırlanmış ürün. Zayi mi edilsin, stoğa mı iade edilsin?", code = "STOCK_DISPOSITION_REQUIRED" }, statusCode: 409));

            // The line is soft-voided, not deleted. authorized_by_user_id is null unless a manager
            // approval was consumed above.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_check_lines
                   SET is_voided=@IsVoided, voided_reason=@Reason, voided_at=@Now, voided_by_user_id=@UserId,
                       authorized_by_user_id=@AuthorizedByUserId, row_version=row_version+1
                 WHERE id=@Id
                """,
                new { Id = lineId, IsVoided = true, request.Reason, Now = now, UserId = scope.UserId, AuthorizedByUserId = authorizedByUserId },
                tx, cancellationToken: ct));

            // Zayi kaydı satır güncellemesinden sonra yazılır.
            if (toWaste.Count > 0)
                await recipes.RecordCancelWasteAsync(conn, tx, scope,
                    await AttachModifiersToWasteAsync(conn, tx, toWaste, ct),
                    "LINE_VOID", "LINE_VOID", now, ct, request.Reason);

            // Sadece mutfağa gönderilmiş satırın iptali mutfağa iptal fişi olarak gider.
            var cancellationJobIds = new List<string>();
            // The cancellation ticket carries the line's sent_revision and its full quantity,
            // because the whole line is being voided.
            if (wasSentToKitchen)
                cancellationJobIds = await IssueCancellationTicketsAsync(
                    conn, tx, scope, id, lineId, line.sent_revision, line.quantity, line.kitchen_label,
                    line.unit, check.customer_name_snapshot, request.Reason, now, ct);
            newlyQueuedJobIds.AddRange(cancellationJobIds);

            // Satıra bağlı ayarlamalar da iptal edilir.
            await CancelLineAdjustmentsAsync(conn, tx, scope, id, lineId, now, ct);

            // Hiç gönderilmemiş satır birleştirilmiş bir park satışından geldiyse o satış serbest bırakılır.
            if (line.sent_revision == 0)
            {
                // source_parked_sale_id is read here because the earlier line query does not
                // select it. A line with sent_revision 0 coming from a merged parked sale frees
                // that sale.
                var sourceParkedSaleId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT source_parked_sale_id FROM restaurant_check_lines WHERE id=@Id",
                    new { Id = lineId }, tx, cancellationToken: ct));
                if (sourceParkedSaleId is not null)
                    await Pos.ParkedSales.ParkedSaleEndpointRouteBuilderExtensions.ReleaseMergedWithoutLinesAsync(
                        conn, tx, scope, [sourceParkedSaleId], now, ct);
            }

            // Totals must be recomputed before the partial-sale check, because that check reads
            // the new total. If it fails, the void, waste, tickets and adjustment cancellations
            // all roll back together.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            // Kısmi ödeme sonrası yeni toplam kontrol edilir.
            var totalProblem = await PartialSaleTotalProblemAsync(conn, tx, dialect, id, ct);
            if (totalProblem is not null)
                return Rollback(tx, totalProblem);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", lineId, "LineVoided", now, ct);

            // Detail is loaded inside the transaction so the response shows this void. It is
            // stored under the ClientRequestId before commit, so the replay record and the change
            // are saved together.
            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            var result = Results.Ok(detail);
            await StoreOperationResultAsync(conn, tx, scope, "VOID_LINE", request.ClientRequestId, lineId, requestHash, detail, ct);
            tx.Commit();
            committed.JobIds = newlyQueuedJobIds;
            return result;
        }
        catch
        {
            // Rollback hatası sessizce yutulmaz.
            TransactionRetry.SafeRollback(tx);
            // After rollback the exception is rethrown unchanged, so the caller sees the original
            // failure.
            throw;
        }
    }

    // ===== Satır düzenleme =====
    //
    //   • Mutfağa gönderilmemiş satır → not/miktar yerinde güncellenir.
    //   • Gönderilmiş satırda sadece miktar artışı → artış ayrı yeni satır olarak eklenir.
    //   • Gönderilmiş satırda not değişmeden miktar azalışı → satır yeni miktarla kalır,
    //     azalan kısım iptal edilmiş ayrı satır olarak kaydedilir ve mutfağa iptal fişi gider.
    //   • Gönderilmiş satırda not değişimi → eski satır iptal edilir (iptal fişi),
    //     yeni not ve miktarla taze satır eklenir.
    private static async Task<IResult> UpdateLineAsync(
        string id,
        string lineId,
        UpdateRestaurantCheckLineRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthService auth,
        HttpContext http,
        PrintJobQueueSignal signal,
        RecipeService recipes,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Zero or negative quantities are rejected before any database work; removing a line goes
        // through the void path instead.
        if (request.Quantity <= 0)
            return Invalid("Miktar sıfırdan büyük olmalıdır. Satırı tamamen kaldırmak için iptal uç noktasını kullanın.");

        // Yönetici onayı işlemden önce bir kez doğrulanır; yeniden denemede tekrar tüketilmez.
        var (preApprovedByUserId, approvalError) = await PreAuthenticateSentLineApprovalAsync(
            request.ManagerApproval, user, auth, http, ct);
        // An approval error ends the request here, before any transaction or check mutation is
        // started.
        if (approvalError is not null) return approvalError;

        // One CommittedWork is shared with every run of the delegate. It is only filled after a
        // commit, and SignalPrintJobsAsync runs once the mutation has returned.
        var committed = new CommittedWork();
        var result = await RunCheckMutationAsync(http, [id], () => UpdateLineOnceAsync(id, lineId, request, user, factory, dialect, http, recipes, clock, preApprovedByUserId, committed, ct), ct);
        await committed.SignalPrintJobsAsync(signal, ct);
        return result;
    }

    private static async Task<IResult> UpdateLineOnceAsync(
        string id,
        string lineId,
        UpdateRestaurantCheckLineRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        HttpContext http,
        RecipeService recipes,
        TimeProvider clock,
        string? preApprovedByUserId,
        CommittedWork committed,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var requestHash = HashRequest(request);
        var newlyQueuedJobIds = new List<string>();
        using var conn = factory.Create();
        conn.Open();

        // Serializable: iptal/iade stok etkisi aynı işlemde yazılır.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Replay lookup uses LinePriceOperationType as the operation key, and the same key is
            // used when storing the result below.
            var cached = await TryGetCachedResultAsync(conn, tx, scope, LinePriceOperationType, request.ClientRequestId, requestHash, ct);
            if (cached is not null) { tx.Commit(); return cached; }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null)
                return Rollback(tx, NotFound());
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // unit_price/vat_rate_bp/tax_mode: yeni miktar için satır tutarları yeniden hesaplanır.
            var line = await conn.QuerySingleOrDefaultAsync<LineForUpdateRow>(new CommandDefinition(
                $"""
                SELECT id, check_id, kitchen_status, {dialect.BoolAsInt("is_voided")} AS is_voided,
                       quantity, product_name, unit, note, sent_revision, row_version, product_id,
                       unit_price, vat_rate_bp, tax_mode, list_unit_price, happy_hour_rule_id, happy_hour_bp, course_no, added_by_user_id, kitchen_name
                  FROM restaurant_check_lines WHERE id=@Id AND check_id=@CheckId
                """,
                new { Id = lineId, CheckId = id }, tx, cancellationToken: ct));
            if (line is null)
                return Rollback(tx, NotFound());
            if (line.is_voided != 0)
                return Rollback(tx, Invalid("Satır zaten iptal edilmiş."));
            if (line.row_version != request.RowVersion)
                return Rollback(tx, Results.Conflict(new { error = "Satır başka bir yerden değiştirildi." }));

            var sentEdit = WasSentToKitchen(line.kitchen_status);
            // A null Note keeps the current note. Any supplied value is normalized first, and
            // noteChanged is an ordinal comparison against the stored note.
            var newNote = request.Note is null ? line.note : NormalizeOptional(request.Note);
            var noteChanged = !string.Equals(newNote, line.note, StringComparison.Ordinal);
            // The request quantity is converted to the scaled integer form used by the quantity
            // column, so it compares directly with line.quantity.
            var newQuantity = new QuantityScaled(request.Quantity).Scaled;

            // Hangi satır "aktif" kalıyor (yayın/denetim için).
            var resultEntityId = lineId;

            // An unsent line is edited in place: amounts come from the stored unit_price,
            // vat_rate_bp and tax_mode. No approval, waste or ticket handling applies because the
            // kitchen has seen nothing.
            if (!sentEdit)
            {
                // Henüz mutfağa gönderilmemiş: not/miktar yerinde güncellenir.
                var (lineNet, vatAmount, lineTotal) = LineAmounts(line.unit_price, line.vat_rate_bp, line.tax_mode, newQuantity);
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE restaurant_check_lines
                       SET quantity=@Quantity, note=@Note, line_net=@LineNet, vat_amount=@VatAmount,
                           line_total=@LineTotal, row_version=row_version+1
                     WHERE id=@Id
                    """,
                    new { Id = lineId, Quantity = newQuantity, Note = newNote, LineNet = lineNet, VatAmount = vatAmount, LineTotal = lineTotal },
                    tx, cancellationToken: ct));
                // Satırın ek seçenekleri yeni miktara ölçeklenir.
                await RescaleLineModifiersAsync(conn, tx, lineId, newQuantity, ct);
            }
            else if (noteChanged || newQuantity != line.quantity)
            {
                // A pure increase on a sent line adds only the difference as a new line. For
                // example, 2 to 5 inserts a sibling of 3 and leaves the original untouched, with
                // no approval needed. resultEntityId then points at the new line.
                if (!noteChanged && newQuantity > line.quantity)
                {
                    // Sadece miktar artışı: artış ayrı bir yeni satır olarak eklenir.
                    resultEntityId = await InsertSiblingLineAsync(conn, tx, scope, id, line, newQuantity - line.quantity, line.note, now, ct, null, false);
                    // Ek seçenekler yeni satıra kopyalanır.
                    await CopyLineModifiersAsync(conn, tx, lineId, resultEntityId, newQuantity - line.quantity, now, ct);
                }
                else
                {
                    // Azalış veya not değişimi: yönetici onayı ve stok etkisi kontrol edilir.
                    var waiterSentError = await WaiterSentLineFlagErrorAsync(
                        conn, tx, dialect, http, user, preApprovedByUserId is not null, scope.BranchId, ct);
                    if (waiterSentError is not null)
                        return Rollback(tx, waiterSentError);
                    string? authorizedByUserId = null;
                    // Same rule as in the void path: no settings row means approval is required,
                    // unless the user holds the void_sent_line permission.
                    var requireManager = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                        $"SELECT {dialect.BoolAsInt("require_manager_for_sent_line_void")} FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                        new { BranchId = scope.BranchId }, tx, cancellationToken: ct)) ?? 1;
                    if (requireManager != 0 && !Drabeno.LocalCore.Auth.Permissions.Has(user, "restaurant.check.void_sent_line"))
                    {
                        if (preApprovedByUserId is null)
                            return Rollback(tx, Results.Json(new { error = "Mutfağa gönderilmiş ürün değişikliği için yönetici onayı gerekir.", code = "MANAGER_APPROVAL_REQUIRED" }, statusCode: 403));
                        authorizedByUserId = preApprovedByUserId;
                    }

                    // removedQty is positive only for a decrease, for example 5 to 3 gives 2. A
                    // note change with the same or larger quantity gives zero or less, which skips
                    // the stock decision entirely.
                    var removedQty = line.quantity - newQuantity;   // azalış
                    var toWaste = new List<CancelWasteLine>();
                    if (removedQty > 0)
                    {
                        var cancelStock = await LoadCancelStockSettingsAsync(conn, tx, scope, ct);
                        var firstSentAt = cancelStock.Mode == "auto_time"
                            ? await LoadFirstSentAtAsync(conn, tx, dialect, new[] { lineId }, ct)
                            : new Dictionary<string, string>(StringComparer.Ordinal);
                        // Only the removed part is offered for waste or return, even when the note
                        // also changed.
                        var (needsChoice, wasteFromDecide) = DecideCancelWaste(
                            new[] { new CancelCandidate(lineId, line.product_id, line.unit, removedQty) },
                            cancelStock, firstSentAt, request.StockDisposition, now);
                        if (needsChoice)
                            return Rollback(tx, Results.Json(new { error = "Hazırlanmış ürün. Zayi mi edilsin, stoğa mı iade edilsin?", code = "STOCK_DISPOSITION_REQUIRED" }, statusCode: 409));
                        toWaste = wasteFromDecide;
                    }
                    // A blank reason becomes a default text; otherwise the reason is trimmed. The
                    // note-change branch uses its own default when no reason is given.
                    var reduceReason = string.IsNullOrWhiteSpace(request.Reason) ? "Miktar güncellendi" : request.Reason.Trim();

                    if (!noteChanged)
                    {
                        // Miktar azalışı: satır yeni miktarla kalır, azalan kısım iptal edilmiş ayrı satır olur.
                        var (lineNet, vatAmount, lineTotal) = LineAmounts(line.unit_price, line.vat_rate_bp, line.tax_mode, newQuantity);
                        // The kept line gets the new quantity and amounts, and sent_revision is
                        // incremented. The original sent_revision was captured earlier and is
                        // still used for the cancellation ticket below.
                        await conn.ExecuteAsync(new CommandDefinition(
                            """
                            UPDATE restaurant_check_lines
                               SET quantity=@Quantity, line_net=@LineNet, vat_amount=@VatAmount, line_total=@LineTotal,
                                   sent_revision=sent_revision+1, row_version=row_version+1
                             WHERE id=@Id
                            """,
                            new { Id = lineId, Quantity = newQuantity, LineNet = lineNet, VatAmount = vatAmount, LineTotal = lineTotal },
                            tx, cancellationToken: ct));
                        // Modifiers and adjustments are rescaled from the old to the new quantity.
                        // With 5 to 3, adjustments scale using both 5 and 3.
                        await RescaleLineModifiersAsync(conn, tx, lineId, newQuantity, ct);
                        // Satıra bağlı ayarlamalar da yeni miktara ölçeklenir.
                        await ScaleLineAdjustmentsAsync(conn, tx, lineId, line.quantity, newQuantity, ct);

                        // Azalan kısım için iptal edilmiş kardeş satır.
                        var removedLineId = await InsertSiblingLineAsync(conn, tx, scope, id, line, removedQty, line.note, now, ct,
                            new SiblingVoid(reduceReason, authorizedByUserId), true);
                        await CopyLineModifiersAsync(conn, tx, lineId, removedLineId, removedQty, now, ct);
                        if (toWaste.Count > 0)
                            await recipes.RecordCancelWasteAsync(conn, tx, scope,
                                await AttachModifiersToWasteAsync(conn, tx, toWaste, ct), "LINE_VOID", "LINE_VOID", now, ct, request.Reason);
                        // The kitchen ticket is for removedQty only, not the whole line.
                        newlyQueuedJobIds.AddRange(await IssueCancellationTicketsAsync(
                            conn, tx, scope, id, lineId, line.sent_revision, removedQty,
                            line.kitchen_label, line.unit, check.customer_name_snapshot,
                            reduceReason, now, ct));
                        // The voided sibling gets its own LineVoided log entry. The kept line is
                        // logged later as LineUpdated through resultEntityId.
                        await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", removedLineId, "LineVoided", now, ct);
                    }
                    else
                    {
                        // Not değişimi: eski satır iptal edilir, yeni not ve miktarla taze satır eklenir.
                        await conn.ExecuteAsync(new CommandDefinition(
                            """
                            UPDATE restaurant_check_lines
                               SET is_voided=@IsVoided, voided_reason=@Reason, voided_at=@Now, voided_by_user_id=@UserId,
                                   authorized_by_user_id=@AuthorizedByUserId, row_version=row_version+1
                             WHERE id=@Id
                            """,
                            new
                            {
                                Id = lineId,
                                IsVoided = true,
                                Reason = string.IsNullOrWhiteSpace(request.Reason) ? "Miktar/not güncellemesi (satır yeniden oluşturuldu)" : reduceReason,
                                Now = now,
                                UserId = scope.UserId,
                                AuthorizedByUserId = authorizedByUserId,
                            },
                            tx, cancellationToken: ct));

                        // Waste here covers only the decreased amount. For example, 5 to 3 with a
                        // new note records waste for 2, while the cancellation ticket below covers
                        // all 5 of the old line.
                        if (toWaste.Count > 0)
                            await recipes.RecordCancelWasteAsync(conn, tx, scope,
                                await AttachModifiersToWasteAsync(conn, tx, toWaste, ct), "LINE_VOID", "LINE_VOID", now, ct, request.Reason);

                        newlyQueuedJobIds.AddRange(await IssueCancellationTicketsAsync(
                            conn, tx, scope, id, lineId, line.sent_revision, line.quantity,
                            line.kitchen_label, line.unit, check.customer_name_snapshot,
                            reduceReason, now, ct));

                        // The replacement line is inserted with the new quantity and note, gets
                        // modifiers copied at that quantity, and becomes resultEntityId.
                        resultEntityId = await InsertSiblingLineAsync(conn, tx, scope, id, line, newQuantity, newNote, now, ct, null, true);
                        await CopyLineModifiersAsync(conn, tx, lineId, resultEntityId, newQuantity, now, ct);

                        // Eski satıra bağlı ayarlamalar iptal edilir.
                        await CancelLineAdjustmentsAsync(conn, tx, scope, id, lineId, now, ct);
                    }
                }
            }

            // This also runs when a sent line had no real change, so totals are recomputed and
            // LineUpdated is logged even though no line row changed.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            // Kısmi ödeme sonrası yeni toplam kontrol edilir.
            var totalProblem = await PartialSaleTotalProblemAsync(conn, tx, dialect, id, ct);
            if (totalProblem is not null)
                return Rollback(tx, totalProblem);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", resultEntityId, "LineUpdated", now, ct);

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            var result = Results.Ok(detail);
            // The stored result is keyed by resultEntityId, which may be a newly inserted line
            // rather than lineId.
            await StoreOperationResultAsync(conn, tx, scope, LinePriceOperationType, request.ClientRequestId, resultEntityId, requestHash, detail, ct);
            tx.Commit();
            committed.JobIds = newlyQueuedJobIds;
            return result;
        }
        catch
        {
            // Rollback hatası sessizce yutulmaz.
            TransactionRetry.SafeRollback(tx);
            // Rollback comes first, then the original exception is rethrown; using then disposes
            // tx and conn.
            throw;
        }
    }

    // unitPrice/vatRateBp long gelir (DB kolon tipi).
    private static (long LineNet, long VatAmount, long LineTotal) LineAmounts(long unitPriceMinor, long vatRateBp, string taxMode, long quantityScaled)
    {
        // vatRateBp comes in as a long matching the column type and is narrowed to int for
        // VatRateBp.
        var vatRate = new VatRateBp((int)vatRateBp);
        // gross is unit price times scaled quantity, rounded half-up into minor units.
        var gross = MoneyMath.MultiplyByQuantity(new MoneyMinor(unitPriceMinor), new QuantityScaled(quantityScaled), RoundingMode.HalfUp);
        // Only the exact string "inclusive" means the price includes VAT; any other tax_mode is
        // treated as VAT added on top.
        if (taxMode == "inclusive")
        {
            // Inclusive: total is gross and net is gross minus the extracted VAT. For example, a
            // gross of 1180 with 180 extracted returns (1000, 180, 1180).
            var vat = MoneyMath.ExtractVatFromGross(gross, vatRate, RoundingMode.HalfUp);
            return ((gross - vat).Minor, vat.Minor, gross.Minor);
        }

        // Exclusive: net is gross and VAT is added on top. For example, a gross of 1000 with 180
        // VAT returns (1000, 180, 1180).
        var extraVat = MoneyMath.MultiplyByRate(gross, vatRate, RoundingMode.HalfUp);
        return (gross.Minor, extraVat.Minor, (gross + extraVat).Minor);
    }
}
