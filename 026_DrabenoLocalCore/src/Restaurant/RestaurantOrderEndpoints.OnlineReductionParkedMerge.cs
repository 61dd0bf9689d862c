/*
 * Handles two kinds of change to an open restaurant check. ReduceForOnlineChangeAsync runs inside
 * the caller's transaction and removes quantities when an online order shrinks. It matches lines
 * by product id, or by a placeholder product plus an external item ref or platform name. Each
 * matched line is voided whole or reduced, kitchen cancellation tickets are issued for lines
 * already sent, totals are recomputed, and any externally collected payment above the new total is
 * trimmed. MergeParkedSaleAsync checks the request, then runs MergeParkedSaleOnceAsync through
 * RunCheckMutationAsync. In one serializable transaction, that method claims a parked sale and
 * copies its lines, modifiers, discounts and order note onto a Table or Delivery check. It stores
 * the response under the client request id, so a repeated request gets the same result back.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.Primitives;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Sales;
using Drabeno.Patron.Shared;
using Drabeno.LocalCore.Online;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Uses the caller's connection and transaction and never commits. Returns null when the check
    /// is missing, not Open, or already tied to a sale. Otherwise it returns the cancellation job
    /// ids and the names of reductions that could not be fully applied.
    /// </summary>
    internal static async Task<OnlineReductionResult?> ReduceForOnlineChangeAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string checkId, string onlineOrderId, IReadOnlyList<OnlineLineReduction> reductions,
        string reason, DateTimeOffset now, CancellationToken ct)
    {
        var check = await LoadCheckForUpdateAsync(conn, tx, scope, checkId, ct);
        if (check is null || check.lifecycle_status != "Open" || check.sale_id is not null) return null;
        // An empty user id is stored as null in voided_by_user_id rather than as an empty string.
        var actor = string.IsNullOrEmpty(scope.UserId) ? null : scope.UserId;
        var jobIds = new List<string>();
        var unmatched = new List<string>();
        // The placeholder product is looked up only when some reduction carries an external ref or
        // platform name. If the lookup gives null, those reductions fall back to matching by
        // product id alone, or become unmatched.
        string? placeholderId = reductions.Any(r => !string.IsNullOrEmpty(r.ExternalItemRef) || !string.IsNullOrEmpty(r.PlatformName))
            ? await OnlinePlaceholderProduct.FindIdAsync(conn, tx, scope.TenantId, ct) : null;

        foreach (var reduction in reductions)
        {
            var remaining = reduction.RemoveQuantityScaled;
            var predicates = new List<string>();
            if (!string.IsNullOrEmpty(reduction.ProductId)) predicates.Add("product_id=@ProductId");
            // The external ref takes priority over the platform name, so at most one placeholder
            // predicate is added. It is ORed with the product id predicate when both are present.
            if (placeholderId is not null && !string.IsNullOrEmpty(reduction.ExternalItemRef)) predicates.Add("(product_id=@PlaceholderId AND external_item_ref=@ExternalItemRef)");
            else if (placeholderId is not null && !string.IsNullOrEmpty(reduction.PlatformName)) predicates.Add("(product_id=@PlaceholderId AND product_name=@PlatformName)");
            // A reduction with nothing to match on is reported as unmatched under its platform
            // name, then its product id, then "?".
            if (predicates.Count == 0) { unmatched.Add(reduction.PlatformName ?? reduction.ProductId ?? "?"); continue; }

            // Only non-voided lines of this check are read, newest line_no first, so later
            // additions are reduced before older ones.
            var lines = (await conn.QueryAsync<LineForUpdateRow>(new CommandDefinition(
                    $"""
                    SELECT id, check_id, kitchen_status, {dialect.BoolAsInt("is_voided")} AS is_voided,
                           quantity, product_name, unit, note, sent_revision, row_version, product_id,
                           unit_price, vat_rate_bp, tax_mode, list_unit_price, happy_hour_rule_id, happy_hour_bp, course_no, added_by_user_id, kitchen_name
                      FROM restaurant_check_lines
                     WHERE check_id=@CheckId AND ({string.Join(" OR ", predicates)}) AND NOT is_voided
                     ORDER BY line_no DESC
                    """, new { CheckId = checkId, reduction.ProductId, PlaceholderId = placeholderId, reduction.ExternalItemRef, PlatformName = reduction.PlatformName },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
            // İade edilen fiyat/KDV farkı varsa önce o fiyattaki satırları dene
            // (ör. "Alkollü" @870 iade + yeni "Alkollüsüz" @850 → alkollüsüz iptal EDILMEZ);
            // fiyattan bağımsız geri kalanı eski (sonraki eklenen ilk) sırayla.
            lines = lines.OrderBy(l => reduction.UnitPrices.Contains(l.unit_price) ? reduction.UnitPrices.ToList().IndexOf(l.unit_price) : int.MaxValue).ToList();

            // OrderBy is stable, so lines with equal price rank keep the newest-first order from
            // the query. Example: UnitPrices [870] with lines priced 850 (newer) and 870 puts the
            // 870 line first.
            foreach (var line in lines)
            {
                // Example: remaining 3000 against lines of 2000 and 2000. The first line takes
                // 2000 and is voided, and the second takes 1000 and is reduced to 1000.
                if (remaining <= 0) break;
                var take = Math.Min(remaining, line.quantity);
                // Whether the line was sent decides if the kitchen must get a cancellation ticket
                // and if sent_revision changes.
                var sent = WasSentToKitchen(line.kitchen_status);
                // When the whole line is consumed it is voided. Otherwise only its quantity and
                // amounts shrink.
                if (take == line.quantity)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE restaurant_check_lines
                           SET is_voided=@IsVoided, voided_reason=@Reason, voided_at=@Now, voided_by_user_id=@UserId, row_version=row_version+1
                         WHERE id=@Id
                        """, new { Id = line.id, IsVoided = true, Reason = reason, Now = now, UserId = actor }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                    // The ticket covers the full line quantity. Its job ids are collected so the
                    // caller can dispatch them.
                    if (sent) jobIds.AddRange(await IssueCancellationTicketsAsync(conn, tx, scope, checkId, line.id, line.sent_revision, line.quantity,
                        line.kitchen_label, line.unit, check.customer_name_snapshot, reason, now, ct));
                    // Adjustments on a voided line are cancelled too, so they no longer count
                    // toward the check total.
                    await CancelLineAdjustmentsAsync(conn, tx, scope, checkId, line.id, now, ct);
                    await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckLine", line.id, "LineVoided", now, ct);
                }
                else
                {
                    // Net, VAT and total are recomputed from the stored unit price for the
                    // quantity that remains.
                    var newQuantity = line.quantity - take;
                    var (lineNet, vatAmount, lineTotal) = LineAmounts(line.unit_price, line.vat_rate_bp, line.tax_mode, newQuantity);
                    // sent_revision is bumped only for sent lines, marking that the
                    // kitchen-visible quantity changed.
                    await conn.ExecuteAsync(new CommandDefinition(
                        $"""
                        UPDATE restaurant_check_lines
                           SET quantity=@Quantity, line_net=@LineNet, vat_amount=@VatAmount, line_total=@LineTotal,
                               {(sent ? "sent_revision=sent_revision+1, " : "")}row_version=row_version+1
                         WHERE id=@Id
                        """, new { Id = line.id, Quantity = newQuantity, LineNet = lineNet, VatAmount = vatAmount, LineTotal = lineTotal }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                    // Modifier totals are rescaled to the new quantity so they stay consistent
                    // with the line.
                    await RescaleLineModifiersAsync(conn, tx, line.id, newQuantity, ct);
                    // İndirimler de orantılı küçültülür.
                    await ScaleLineAdjustmentsAsync(conn, tx, line.id, line.quantity, newQuantity, ct);
                    if (sent)
                    {
                        // For a sent line, a voided sibling holding the removed quantity is
                        // inserted so that portion stays on record. The ticket uses the original
                        // line id and the sent_revision read before the update.
                        var removedLineId = await InsertSiblingLineAsync(conn, tx, scope, checkId, line, take, note: line.note, now, ct,
                            new SiblingVoid(reason, null), true);
                        // Modifiers are copied onto the sibling for the removed quantity only.
                        await CopyLineModifiersAsync(conn, tx, line.id, removedLineId, take, now, ct);
                        jobIds.AddRange(await IssueCancellationTicketsAsync(conn, tx, scope, checkId, line.id, line.sent_revision, take,
                            line.kitchen_label, line.unit, check.customer_name_snapshot, reason, now, ct));
                        await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckLine", removedLineId, "LineVoided", now, ct);
                    }
                    // Every reduced line is logged as updated, whether or not a sibling was
                    // created.
                    await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckLine", line.id, "LineUpdated", now, ct);
                }
                // Decremented after each line, so the loop stops once the requested quantity is
                // covered.
                remaining -= take;
            }
            // Any quantity left after all candidate lines are used up is reported as unmatched.
            if (remaining > 0) unmatched.Add(reduction.PlatformName ?? reduction.ProductId ?? "?");
        }

        // Totals must be recomputed before grand_total and paid_total are read below.
        await RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);

        // İade/iptal sonrası: önceden yansıtılmış (dışarıda alındı) ödemelerin
        // artık toplamı aşan PARASI iadeye dönüşür — ödenen tutar toplamı NET
        // SİLİNMEZ; aşan kısım düşülür ki bakiyeye 0 olarak yansısın.
        var totals = await conn.QuerySingleAsync<(long grand_total, long paid_total)>(new CommandDefinition(
            "SELECT grand_total, paid_total FROM restaurant_checks WHERE id=@Id",
            new { Id = checkId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Example: paid 10000 and grand 8500 give an excess of 1500, taken off applied and
        // tendered amounts.
        if (totals.paid_total > totals.grand_total)
        {
            var excess = totals.paid_total - totals.grand_total;
            // Only the posted, externally collected payment whose request id is "OMO-PAY-" plus
            // the order id, and which has at least the excess applied, is reduced. If no row
            // qualifies, nothing changes.
            var cut = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_check_payments
                   SET applied_amount=applied_amount-@Excess, tendered_amount=tendered_amount-@Excess, row_version=row_version+1
                 WHERE check_id=@CheckId AND client_request_id=@Crid AND externally_collected=1 AND status='Posted' AND applied_amount>=@Excess
                """, new { Excess = excess, CheckId = checkId, Crid = "OMO-PAY-" + onlineOrderId },
                tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // Totals are recomputed again only when a payment row was actually reduced.
            if (cut > 0) await RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);
        }
        return new OnlineReductionResult(jobIds, unmatched);
    }

    /// <summary>
    /// Rejects a non-ULID request id or a missing sale.park permission before any connection is
    /// opened. Then it hands the attempt to RunCheckMutationAsync, keyed by the check id.
    /// </summary>
    static Task<IResult> MergeParkedSaleAsync(
        string id, MergeParkedSaleToCheckRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        if (!Ulid.IsValid(request.ClientRequestId)) return Task.FromResult<IResult>(Invalid("Geçersiz istek kimliği."));
        if (!Permissions.Has(user, "sale.park"))
            return Task.FromResult<IResult>(Results.Json(new { error = "Bekletilen satış çağırma yetkiniz yok.", code = "FORBIDDEN" }, statusCode: StatusCodes.Status403Forbidden));
        return RunCheckMutationAsync(http, [id], () => MergeParkedSaleOnceAsync(id, request, user, factory, dialect, clock, ct), ct);
    }

    /// <summary>
    /// Each call is a single attempt with its own connection and transaction. Every failure path
    /// rolls back before returning.
    /// </summary>
    static async Task<IResult> MergeParkedSaleOnceAsync(
        string id, MergeParkedSaleToCheckRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The hash is stored with the result so a reused request id can be matched against the
        // body that produced the result.
        var requestHash = HashRequest(request);

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the line_no read, the claim and the inserts consistent
        // against concurrent changes to the same check.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A cached result for this request id under "ADD_LINE" is returned as-is. The
            // read-only transaction is committed without making any changes.
            if (await TryGetCachedResultAsync(conn, tx, scope, "ADD_LINE", request.ClientRequestId, requestHash, ct) is { } cached)
            {
                tx.Commit();
                return cached;
            }
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            // Closed or otherwise non-Open checks cannot receive lines.
            if (check.lifecycle_status != "Open") return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // Yalnız masa/paket servis adisyonuna.
            var checkType = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT check_type FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            if (checkType != "Table" && checkType != "Delivery")
                return Rollback(tx, Invalid("Bekletilen satış yalnız masa ve paket servis adisyonuna eklenebilir.", "PARKED_SALE_CHECK_TYPE"));

            // The parked sale is claimed inside this transaction, so any later rollback also
            // releases the claim.
            var (claim, failure) = await ParkedSaleEndpointRouteBuilderExtensions.ClaimForMergeAsync(conn, tx, dialect, scope, request.Id, request.Code, id, now, ct);
            if (failure is not null) return Rollback(tx, failure);

            var lines = claim.Lines;
            // Any line with a variant rejects the whole parked sale.
            var withVariant = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l.VariantName));
            if (withVariant is not null)
                return Rollback(tx, Invalid(
                    $"'{withVariant.ProductName}' varyantlı ürün; varyantlı ürün içeren bekletme adisyona eklenemez. Satış ekranında çağırın.",
                    "PARKED_SALE_VARIANT_NOT_SUPPORTED"));
            // Lines without a product id, with zero or negative quantity, or with a negative price
            // cannot be copied, so the merge is refused.
            if (lines.Any(l => string.IsNullOrEmpty(l.ProductId) || l.QuantityScaled <= 0 || l.UnitPriceMinor < 0))
                return Rollback(tx, Invalid("Bu bekletme adisyona eklenemiyor; satış ekranında çağırın.", "PARKED_SALE_LINES_UNSUPPORTED"));

            // Products are read for this tenant only, excluding deleted ones, with each id queried
            // once.
            var products = (await conn.QueryAsync<ParkedMergeProductRow>(new CommandDefinition(
                $"""
                SELECT p.id AS Id, p.name AS Name, p.unit AS Unit, p.vat_rate_bp AS VatRateBp, p.tax_mode AS TaxMode,
                       {dialect.BoolAsInt("p.is_active")} AS IsActive
                  FROM products p
                 WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.id IN @Ids
                """, new { scope.TenantId, Ids = lines.Select(l => l.ProductId).Distinct(StringComparer.Ordinal).ToArray() },
                tx, flags: CommandFlags.Buffered, cancellationToken: ct))).ToDictionary(p => p.Id, StringComparer.Ordinal);
            // Every line must resolve to an existing, active product. The first failure aborts the
            // whole merge.
            foreach (var l in lines)
            {
                if (!products.TryGetValue(l.ProductId, out var p)) return Rollback(tx, Invalid($"'{l.ProductName}' ürünü artık kayıtlı değil.", "PARKED_SALE_PRODUCT_MISSING"));
                if (p.IsActive == 0) return Rollback(tx, Invalid($"'{p.Name}' satışa kapalı.", "PARKED_SALE_PRODUCT_INACTIVE"));
            }

            // Amounts use the parked unit price and quantity but the product's current VAT rate
            // and tax mode.
            var amounts = lines.Select(l =>
            {
                var p = products[l.ProductId];
                return LineAmounts(l.UnitPriceMinor, p.VatRateBp, p.TaxMode, l.QuantityScaled);
            }).ToList();
            // Discounts are split from the recomputed line totals, the parked line totals and the
            // claimed total. The result is indexed like lines.
            var discounts = SplitParkedSaleDiscounts(amounts.Select(a => a.LineTotal).ToList(), lines.Select(l => l.LineTotalMinor).ToList(), claim.TotalMinor);

            // New lines continue after the highest existing line_no, starting at 1 on an empty
            // check.
            var lineNo = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(MAX(line_no),0) FROM restaurant_check_lines WHERE check_id=@CheckId", new { CheckId = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            var lineIds = new List<string>(lines.Count);
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var p = products[line.ProductId];
                var (lineNet, vatAmount, lineTotal) = amounts[i];
                // The name and unit come from the current product record, and the line links back
                // to the parked sale id.
                var lineId = Ulid.NewUlid(now);
                lineIds.Add(lineId);
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO restaurant_check_lines
                     (id, check_id, line_no, product_id, product_name, quantity, unit, unit_price,
                      vat_rate_bp, tax_mode, line_net, vat_amount, line_total, note, added_by_user_id, row_version,
                      source_parked_sale_id)
                    VALUES
                     (@Id, @CheckId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,
                      @VatRateBp, @TaxMode, @LineNet, @VatAmount, @LineTotal, @Note, @UserId, 1,
                      @ParkedSaleId)
                    """,
                    new
                    {
                        Id = lineId, CheckId = id, LineNo = ++lineNo, ProductId = p.Id, ProductName = p.Name,
                        Quantity = line.QuantityScaled, Unit = p.Unit, UnitPrice = line.UnitPriceMinor,
                        p.VatRateBp, p.TaxMode, LineNet = lineNet, VatAmount = vatAmount, LineTotal = lineTotal,
                        Note = Drabeno.LocalCore.Sales.OrderNotes.Normalize(line.Note), UserId = scope.UserId, ParkedSaleId = claim.Id
                    },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct));

                // A null modifier list is treated as empty, and modifiers with blank names are
                // skipped.
                foreach (var m in line.Modifiers ?? Array.Empty<ParkedSaleLineModifier>())
                {
                    if (string.IsNullOrWhiteSpace(m.Name)) continue;
                    // The modifier's total delta is its unit delta times the line quantity, while
                    // the row's own quantity is fixed at 1000.
                    var lineDelta = MoneyMath.MultiplyByQuantity(new MoneyMinor(m.PriceDelta), new QuantityScaled(line.QuantityScaled));
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO restaurant_check_line_modifiers
                         (id, check_line_id, modifier_id, modifier_name_snapshot, quantity, unit_price_delta,
                          total_price_delta, kitchen_visible, created_at)
                        VALUES
                         (@Id, @CheckLineId, @ModifierId, @Name, 1000, @UnitDelta, @TotalDelta, 1, @Now)
                        """,
                        new { Id = Ulid.NewUlid(now), CheckLineId = lineId, ModifierId = string.IsNullOrWhiteSpace(m.OptionId) ? null : m.OptionId, Name = m.Name, UnitDelta = m.PriceDelta, TotalDelta = lineDelta.Minor, Now = now },
                        tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                }

                // Only positive shares become discount adjustments, authorized by the user who
                // parked the sale.
                if (discounts[i] > 0)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO restaurant_check_adjustments
                         (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
                          requested_by_user_id, authorized_by_user_id, created_at)
                        VALUES
                         (@Id, @CheckId, @CheckLineId, 'Discount', @Amount, NULL, @Reason,
                          @RequestedBy, @AuthorizedBy, @Now)
                        """,
                        new { Id = Ulid.NewUlid(now), CheckId = id, CheckLineId = lineId, Amount = discounts[i], Reason = $"Bekletme {claim.Code} indirimi", RequestedBy = scope.UserId, AuthorizedBy = claim.ParkedByUserId, Now = now },
                        tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                }
            }

            // The parked order note is joined to any existing check note instead of replacing it.
            if (claim.OrderNote is not null)
            {
                var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT note FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_checks SET note=@Note WHERE id=@Id",
                    new { Note = Drabeno.LocalCore.Sales.OrderNotes.Join(existing, claim.OrderNote), Id = id },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            }

            // Totals are recomputed once after all inserts, then each new line gets a LineAdded
            // change log entry.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            foreach (var lineId in lineIds)
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", lineId, "LineAdded", now, ct);

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            var response = new { detail, parkedSale = new { claim.Id, claim.Code, claim.Label, itemCount = lines.Count, totalMinor = claim.TotalMinor } };
            // The response is stored under "ADD_LINE" with the request id before commit, so a
            // retry replays it instead of merging again.
            await StoreOperationResultAsync(conn, tx, scope, "ADD_LINE", request.ClientRequestId, claim.Id, requestHash, response, ct);
            tx.Commit();
            return Results.Ok(response);
        }
        catch { TransactionRetry.SafeRollback(tx); throw; }
    }
}
