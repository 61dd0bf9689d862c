/*
 * Places a guest's QR self-order on a restaurant check inside one serializable transaction, or
 * returns a JSON error. The QR configuration, optional guest session, ordering window, table state
 * and request size are checked first. A replay with a known client request id returns its stored
 * answer. Every line is validated and priced before anything is written. Lines are then written or
 * merged into a table or takeaway check, totals are recomputed and kitchen jobs may be dispatched.
 * The transaction commits before print workers are signalled, so signalled job ids belong to
 * committed work.
 */
using System.Data;
using System.Text.Json;
using System.Threading.Channels;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.Primitives;
using Drabeno.Sync.Contracts;
using static Drabeno.LocalCore.Restaurant.RestaurantOrderEndpoints;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantQrEndpoints
{
    /// <summary>
    /// Returns 200 with check number, check id and status ("Received" or "Accepted"), or a 4xx
    /// result carrying a Turkish message and a machine code. Every early exit after the transaction
    /// opens passes the transaction to Rollback. The only commits are the idempotent replay and the
    /// success path.
    /// </summary>
    private static async Task<IResult> SelfOrderAttemptAsync(string token, SelfOrderRequest request,
        Drabeno.LocalCore.Data.IDbConnectionFactory factory, SqlDialect dialect, IPrinterResolver resolver,
        PrintJobQueueSignal signal, TimeProvider clock, SessionRequirement session, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // A blank or whitespace id becomes null, which turns off idempotency for this call.
        // Otherwise the id is trimmed, so " abc " and "abc" count as the same key. Ids over 80
        // characters are rejected before any database work.
        string? clientRequestId = string.IsNullOrWhiteSpace(request.ClientRequestId) ? null : request.ClientRequestId.Trim();
        if (clientRequestId != null && clientRequestId.Length > 80)
            return Results.BadRequest(new { error = "İstek kimliği geçersiz.", code = "INVALID_REQUEST_ID" });

        using var db = factory.Create();
        db.Open();
        // Serializable isolation keeps the checks and the writes below on one consistent view
        // until the single commit at the end.
        using var tx = db.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var config = await LoadConfigAsync(db, tx, token, ct);
            // An unknown token and a disabled menu both return the same 404 QR_INVALID.
            if (config is null || config.is_enabled == 0)
                return Rollback(tx, Results.NotFound(new { error = "Menü kapalı.", code = "QR_INVALID" }));

            RestaurantQrSecurity.SessionRow? qrSession = null;
            // The guest session is validated only when the caller requires one. Otherwise
            // qrSession stays null, and every later session-binding step is skipped.
            if (session.Required)
            {
                var (validated, rejected) = await RestaurantQrSecurity.ValidateAsync(db, tx, session.SessionId, config.id, now, true, ct);
                if (rejected != null)
                    return Rollback(tx, rejected);
                qrSession = validated;
            }

            var settings = await RestaurantQrSecurity.LoadSettingsAsync(db, tx, config.branch_id, ct);
            bool serviceUserActive = await RestaurantQrSecurity.IsServiceUserActiveAsync(db, tx, config.tenant_id, config.service_user_id, ct);

            // A venue-wide code first checks ordering with no table, then resolves the guest's
            // chosen table. The table-specific config replaces the venue config for every later
            // step.
            if (config.IsVenue)
            {
                var venueState = RestaurantQrSecurity.Evaluate(config.ordering_enabled != 0, settings, now, false, false, serviceUserActive);
                if (!venueState.Enabled)
                    return Rollback(tx, Results.Json(new { error = venueState.Message, code = venueState.Reason }, statusCode: 403));
                var (tableConfig, tableRejected) = await SelectVenueTableAsync(db, tx, config, request.TableId, qrSession, ct, false);
                if (tableRejected != null)
                    return Rollback(tx, tableRejected);
                config = tableConfig;
                if (qrSession != null)
                    qrSession = await RestaurantQrSecurity.LoadAsync(db, tx, qrSession.id, ct);
            }

            string? openCheckId = config.table_id == null ? null : await FindOpenTableCheckIdAsync(db, tx, config.table_id, ct);
            bool tableOpen = config.table_id != null && await RestaurantQrSecurity.IsTableOpenAsync(db, tx, config.table_id, openCheckId, ct);
            // The second evaluation includes the table and whether it is open. A closed table
            // gives 409, and any other refusal gives 403.
            var state = RestaurantQrSecurity.Evaluate(config.ordering_enabled != 0, settings, now, config.table_id != null, tableOpen, serviceUserActive);
            if (!state.Enabled)
                return Rollback(tx, Results.Json(new { error = state.Message, code = state.Reason },
                    statusCode: state.Reason == "TABLE_NOT_OPEN" ? 409 : 403));

            // Size limits are checked before products load: a line count over MaxSelfOrderLines,
            // or any single quantity over MaxSelfOrderLineQuantity, rejects the whole order.
            if (request.Lines.Count > MaxSelfOrderLines || request.Lines.Any(l => l.Quantity > MaxSelfOrderLineQuantity))
                return Rollback(tx, Results.BadRequest(new { error = "Sipariş çok büyük; lütfen personele başvurun.", code = "ORDER_TOO_LARGE" }));

            string? terminalId = await db.ExecuteScalarAsync<string>(new CommandDefinition(QrOwnerTerminalSql,
                new { TenantId = config.tenant_id, BranchId = config.branch_id }, tx, cancellationToken: ct));
            // Without an owning terminal for the branch no check can be created, so the order is
            // refused.
            if (terminalId == null)
                return Rollback(tx, Results.BadRequest(new { error = "Şube terminali yok.", code = "NO_TERMINAL" }));

            // If the config names no service user, one is fetched or created. Line inserts then
            // always carry a user id.
            if (config.service_user_id == null)
                config = config with { service_user_id = await QrSystemUser.GetOrCreateAsync(db, tx, config.tenant_id, now, ct) };

            AuthenticatedScope scope = await BuildServiceScopeAsync(db, tx, config, terminalId, ct);
            // For venue codes the resolved table id is part of the hash. Reusing a request id for
            // another table therefore counts as different content.
            string requestHash = config.IsVenue
                ? RestaurantOrderEndpoints.HashRequest(new { token, request.Lines, request.CustomerName, request.CustomerPhone, request.GuestCount, request.Note, TableId = config.table_id })
                : RestaurantOrderEndpoints.HashRequest(new { token, request.Lines, request.CustomerName, request.CustomerPhone, request.GuestCount, request.Note });

            if (clientRequestId != null)
            {
                var cached = await db.QuerySingleOrDefaultAsync<(string? RequestHash, string? ResponseJson)>(new CommandDefinition(
                    "SELECT request_hash, response_json FROM restaurant_qr_order_requests WHERE tenant_id=@TenantId AND qr_config_id=@ConfigId AND client_request_id=@Rid",
                    new { TenantId = scope.TenantId, ConfigId = config.id, Rid = clientRequestId }, tx, cancellationToken: ct));
                // A stored hash means this request id was already handled. The read-only
                // transaction is committed. A matching hash replays the stored response, and a
                // different hash returns 409 IDEMPOTENCY_KEY_REUSED.
                if (cached.RequestHash != null)
                {
                    tx.Commit();
                    return cached.RequestHash != requestHash
                        ? Results.Conflict(new { error = "Aynı istek kimliği farklı içerikle kullanıldı.", code = "IDEMPOTENCY_KEY_REUSED" })
                        : Results.Ok(ParseCachedResponse(cached.ResponseJson!));
                }
            }

            string? menuId = await QrMenuResolver.ResolveMenuIdAsync(db, tx, config.branch_id, config.menu_id, config.MenuTableId, now, ct, config.MenuHallId);
            // Product ids are de-duplicated with ordinal comparison, so two lines for the same
            // product trigger one lookup.
            string[] productIds = request.Lines.Select(l => l.ProductId).Distinct(StringComparer.Ordinal).ToArray();
            var products = (await QrMenuResolver.LoadProductsAsync(db, tx, config.tenant_id, config.branch_id, menuId, productIds, ct))
                .ToDictionary(p => p.id, StringComparer.Ordinal);
            var soldOut = await ProductAvailability.SoldOutAsync(db, tx, dialect, config.tenant_id, productIds, now, ct);

            var pricing = new List<ModifierPricing.Result>(request.Lines.Count);
            // All lines are validated before any write. The pricing list is filled in request
            // order, so pricing[i] later matches request.Lines[i].
            foreach (var line in request.Lines)
            {
                if (line.Quantity <= 0)
                    return Rollback(tx, Results.BadRequest(new { error = "Miktar geçersiz.", code = "INVALID_QUANTITY" }));
                // A missing product gives PRODUCT_NOT_FOUND when no menu was resolved, and
                // PRODUCT_NOT_IN_MENU when it falls outside the resolved menu.
                if (!products.TryGetValue(line.ProductId, out var product))
                    return Rollback(tx, menuId == null
                        ? Results.BadRequest(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" })
                        : Results.BadRequest(new { error = "Ürün bu menüde yok.", code = "PRODUCT_NOT_IN_MENU" }));
                if (product.is_active == 0)
                    return Rollback(tx, Results.BadRequest(new { error = "'" + product.name + "' satışa kapalı.", code = "PRODUCT_INACTIVE" }));
                if (!QrSelfOrderLimits.IsValidQuantity(product.unit, line.Quantity))
                    return Rollback(tx, Results.BadRequest(new { error = "'" + product.DisplayName + "' için miktar tam adet olmalı.", code = "INVALID_QUANTITY", productId = product.id }));
                if (soldOut.ContainsKey(product.id))
                    return Rollback(tx, Results.BadRequest(new { error = ProductAvailability.SoldOutMessage(product.DisplayName), code = "PRODUCT_SOLD_OUT", productId = product.id }));
                var modifiers = await ModifierPricing.ResolveAsync(db, tx, scope, product.id, line.ModifierOptionIds, ct);
                if (modifiers.IsError)
                    return Rollback(tx, Results.BadRequest(new { error = product.DisplayName + ": " + modifiers.ErrorMessage, code = modifiers.ErrorCode, productId = product.id }));
                // Example: an effective price of 1000 with a modifier delta of -1200 gives -200,
                // so the line is rejected. A sum of exactly 0 is allowed.
                if (product.EffectivePrice + modifiers.Delta < 0)
                    return Rollback(tx, Results.BadRequest(new { error = "Modifiye toplamı ürünü negatif fiyata düşüremez.", code = "MODIFIER_NEGATIVE_PRICE" }));
                pricing.Add(modifiers);
            }

            string checkId;
            // A table order joins the table's open check if there is one. Otherwise a new "Table"
            // check and table session are opened. A takeaway order always gets a new check with
            // the customer's phone.
            if (config.table_id != null)
            {
                // The open check is looked up again here, right before the check is chosen.
                string? existingCheckId = await FindOpenTableCheckIdAsync(db, tx, config.table_id, ct);
                if (existingCheckId == null)
                {
                    checkId = await CreateCheckAsync(db, tx, dialect, config, terminalId, "Table", request.CustomerName, null, request.GuestCount, now, ct);
                    await RestaurantTableSessions.OpenOrAttachSessionAsync(db, tx, scope, config.table_id, checkId,
                        request.GuestCount is > 0 and <= 99 ? request.GuestCount.Value : 1, null, now, ct);
                }
                else
                {
                    checkId = existingCheckId;
                }
            }
            else
            {
                checkId = await CreateCheckAsync(db, tx, dialect, config, terminalId, "Takeaway", request.CustomerName, request.CustomerPhone, null, now, ct);
            }

            // New lines are numbered after the highest existing line_no. A new check starts from
            // 0, so its first line is 1.
            long lineNo = await db.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(MAX(line_no),0) FROM restaurant_check_lines WHERE check_id=@CheckId",
                new { CheckId = checkId }, tx, cancellationToken: ct));
            // Only venue orders tag lines with a session reference, taken from the loaded session
            // or else the request's reference. Other orders store null.
            string? lineSessionRef = config.IsVenue ? qrSession?.id ?? session.LineSessionRef : null;

            string? boundCheckId = config.IsVenue && qrSession != null ? qrSession.check_id : null;
            // A venue session bound to a different check is released only if it has no active
            // lines of its own on that check.
            bool releaseBoundCheck = boundCheckId != null && boundCheckId != checkId
                && !await RestaurantQrSecurity.HasOwnActiveLinesAsync(db, tx, qrSession!.id, boundCheckId, ct);
            if (releaseBoundCheck)
            {
                await RestaurantQrSecurity.ReleaseCheckAsync(db, tx, qrSession!.id, boundCheckId!, ct);
                qrSession = qrSession with { check_id = null };
            }

            if (qrSession != null && config.table_id != null)
            {
                // A session still bound to another check after the release step cannot order here,
                // so it gets 401 SESSION_EXPIRED.
                if (qrSession.check_id != null && qrSession.check_id != checkId)
                    return Rollback(tx, Results.Json(new { error = "Oturumunuz sona erdi; menüyü yeniden okutun.", code = "SESSION_EXPIRED" }, statusCode: 401));
                await RestaurantQrSecurity.BindCheckAsync(db, tx, qrSession.id, checkId, ct);
            }

            // Merging is on only when the branch setting reads 1. A missing settings row gives
            // null and therefore no merging.
            bool mergeLines = await db.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT " + dialect.BoolAsInt("merge_sale_lines") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                new { BranchId = config.branch_id }, tx, cancellationToken: ct)) == 1;
            string? orderNote = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
            var rules = await HappyHourPricing.LoadRulesAsync(db, tx, config.tenant_id, config.branch_id, ct);
            // Happy-hour rules are filtered by the local time of now, taken from the clock's time
            // zone, not UTC.
            var activeRules = HappyHourPricing.ActiveAt(rules, HappyHourPricing.ToLocal(now, clock.LocalTimeZone));

            long nextLineNo = lineNo;
            bool firstLine = true;
            for (int i = 0; i < request.Lines.Count; i++)
            {
                var line = request.Lines[i];
                var product = products[line.ProductId];
                var modifiers = pricing[i];
                var quantity = new QuantityScaled(line.Quantity);
                var rule = HappyHourPricing.BestFor(activeRules, product.id, product.category_id);
                var unitPrice = new MoneyMinor(HappyHourPricing.UnitPrice(product.EffectivePrice, modifiers.Delta, rule));
                var vatRate = new VatRateBp((int)product.vat_rate_bp);
                string? note = string.IsNullOrWhiteSpace(line.Note) ? null : line.Note.Trim();
                // The order-wide note is appended to the first line only. Example: "no onions" and
                // "window seat" become "no onions — window seat". With no line note, the order
                // note is used on its own.
                if (firstLine && orderNote != null)
                    note = note == null ? orderNote : note + " — " + orderNote;
                firstLine = false;

                // Only modifier-free lines can merge. The query looks for the earliest pending,
                // unvoided, undiscounted, modifier-free QR line on this check. It must match the
                // product, unit price, VAT, tax mode, note, happy-hour rule and session reference.
                if (mergeLines && modifiers.Options.Count == 0)
                {
                    var mergeTarget = await db.QuerySingleOrDefaultAsync<(string? Id, long Quantity)>(new CommandDefinition(
                        "SELECT rcl.id, rcl.quantity\r\n  FROM restaurant_check_lines rcl\r\n WHERE rcl.check_id=@CheckId AND rcl.product_id=@ProductId AND rcl.is_voided=0 AND rcl.line_source='QR'\r\n   AND rcl.kitchen_status='Pending' AND rcl.unit_price=@UnitPrice AND rcl.vat_rate_bp=@VatRateBp AND rcl.tax_mode=@TaxMode\r\n   AND rcl.discount_amount=0 AND COALESCE(rcl.note,'')=COALESCE(@Note,'')\r\n   AND COALESCE(rcl.happy_hour_rule_id,'')=COALESCE(@HappyHourRuleId,'')\r\n   AND COALESCE(rcl.qr_session_id,'')=COALESCE(@LineSessionRef,'')\r\n   AND NOT EXISTS (SELECT 1 FROM restaurant_check_line_modifiers m WHERE m.check_line_id=rcl.id)\r\n ORDER BY rcl.line_no LIMIT 1",
                        new { CheckId = checkId, ProductId = product.id, UnitPrice = unitPrice.Minor, VatRateBp = vatRate.BasisPoints, TaxMode = product.tax_mode,
                              Note = note, HappyHourRuleId = rule?.RuleId, LineSessionRef = lineSessionRef },
                        tx, cancellationToken: ct));
                    if (mergeTarget.Id != null)
                    {
                        // The scaled quantities are added, and net, VAT and total are recomputed
                        // for the combined quantity rather than summed. Continue skips the
                        // line-number increment, so merging uses no number.
                        var merged = new QuantityScaled(mergeTarget.Quantity + quantity.Scaled);
                        var (mergedNet, mergedVat, mergedTotal) = LineMoney(unitPrice, merged, vatRate, product.tax_mode);
                        await db.ExecuteAsync(new CommandDefinition(
                            "UPDATE restaurant_check_lines SET quantity=@Quantity, line_net=@LineNet, vat_amount=@VatAmount, line_total=@LineTotal, row_version=row_version+1, added_at=@Now WHERE id=@Id",
                            new { Id = mergeTarget.Id, Quantity = merged.Scaled, LineNet = mergedNet.Minor, VatAmount = mergedVat.Minor, LineTotal = mergedTotal.Minor, Now = now },
                            tx, cancellationToken: ct));
                        continue;
                    }
                }

                nextLineNo++;
                var (lineNet, vatAmount, lineTotal) = LineMoney(unitPrice, quantity, vatRate, product.tax_mode);
                // The same id is used as check_line_id in the modifier rows below.
                string lineId = Ulid.NewUlid(now).ToString();
                await db.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO restaurant_check_lines\r\n (id, check_id, line_no, product_id, product_name, quantity, unit, unit_price,\r\n  vat_rate_bp, tax_mode, line_net, vat_amount, line_total, note, added_by_user_id, row_version,\r\n  line_source, added_at, list_unit_price, happy_hour_rule_id, happy_hour_bp, qr_session_id)\r\nVALUES\r\n (@Id, @CheckId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,\r\n  @VatRateBp, @TaxMode, @LineNet, @VatAmount, @LineTotal, @Note, @UserId, 1,\r\n  'QR', @Now, @ListUnitPrice, @HappyHourRuleId, @HappyHourBp, @LineSessionRef)",
                    new
                    {
                        Id = lineId, CheckId = checkId, LineNo = nextLineNo, ProductId = product.id, ProductName = product.DisplayName,
                        Quantity = quantity.Scaled, Unit = product.unit, UnitPrice = unitPrice.Minor, VatRateBp = vatRate.BasisPoints,
                        TaxMode = product.tax_mode, LineNet = lineNet.Minor, VatAmount = vatAmount.Minor, LineTotal = lineTotal.Minor,
                        Note = note, UserId = config.service_user_id, Now = now,
                        ListUnitPrice = rule != null ? product.EffectivePrice + modifiers.Delta : (long?)null,
                        HappyHourRuleId = rule?.RuleId, HappyHourBp = rule?.Bp, LineSessionRef = lineSessionRef
                    },
                    tx, cancellationToken: ct));

                foreach (var option in modifiers.Options)
                {
                    // Each option's total is its per-unit delta multiplied by the line quantity,
                    // rounded half-up.
                    var totalDelta = MoneyMath.MultiplyByQuantity(new MoneyMinor(option.PriceDelta), quantity, RoundingMode.HalfUp);
                    await db.ExecuteAsync(new CommandDefinition(
                        "INSERT INTO restaurant_check_line_modifiers\r\n (id, check_line_id, modifier_id, modifier_name_snapshot, quantity, unit_price_delta, total_price_delta, kitchen_visible, created_at)\r\nVALUES (@Id, @CheckLineId, @ModifierId, @Name, 1000, @UnitDelta, @TotalDelta, 1, @Now)",
                        new { Id = Ulid.NewUlid(now).ToString(), CheckLineId = lineId, ModifierId = option.OptionId, Name = option.Name,
                              UnitDelta = option.PriceDelta, TotalDelta = totalDelta.Minor, Now = now },
                        tx, cancellationToken: ct));
                }
            }

            // Totals are recomputed from every non-voided line on the check, not only the new
            // ones. Remaining is grand total minus posted payments. Example: lines of 5000 and
            // 2500 with 3000 paid leave 4500.
            await db.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_checks SET\r\n    subtotal_net = (SELECT COALESCE(SUM(line_net),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),\r\n    tax_total    = (SELECT COALESCE(SUM(vat_amount),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),\r\n    grand_total  = (SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided),\r\n    remaining_amount = (SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@Id AND NOT is_voided)\r\n          - (SELECT COALESCE(SUM(applied_amount),0) FROM restaurant_check_payments WHERE check_id=@Id AND status='Posted' AND payment_kind='Payment'),\r\n    row_version = row_version + 1\r\n WHERE id=@Id",
                new { Id = checkId }, tx, cancellationToken: ct));

            var jobIds = new List<string>();
            string status = "Received";
            // Auto-accept needs the effective setting and also no pending staff-entered lines on
            // the check. When either fails, nothing is dispatched and the status stays "Received".
            if (RestaurantQrSecurity.EffectiveAutoAccept(settings, config.auto_accept != 0, config.IsDineIn, config.IsVenue))
            {
                long staffPending = await db.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id AND line_source<>'QR' AND kitchen_status='Pending' AND NOT is_voided",
                    new { Id = checkId }, tx, cancellationToken: ct));
                if (staffPending == 0)
                {
                    var dispatch = await RestaurantOrderEndpoints.DispatchPendingLinesCoreAsync(db, tx, scope, checkId,
                        "QR-KIT-" + Ulid.NewUlid(now), resolver, dialect, clock, ct, null);
                    jobIds.AddRange(dispatch.JobIds);
                    status = "Accepted";
                }
            }

            // The logged event type follows the final status, so auto-accepted orders are recorded
            // differently from received ones.
            await db.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_change_log (tenant_id, branch_id, check_id, entity_type, entity_id, event_type, changed_at) VALUES (@TenantId, @BranchId, @CheckId, 'RestaurantCheck', @CheckId, @EventType, @Now)",
                new { TenantId = config.tenant_id, BranchId = config.branch_id, CheckId = checkId,
                      EventType = status == "Accepted" ? "SelfOrderAutoAccepted" : "SelfOrderReceived", Now = now },
                tx, cancellationToken: ct));

            string? checkNo = await db.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT check_no FROM restaurant_checks WHERE id=@Id", new { Id = checkId }, tx, cancellationToken: ct));

            // last_order_at is written as an ISO 8601 round-trip string.
            await db.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_qr_configs SET order_count = order_count + 1, last_order_at=@Now WHERE id=@Id",
                new { Now = now.ToString("O"), Id = config.id }, tx, cancellationToken: ct));

            var response = new { checkNo, checkId, status };
            // The exact response body is stored with the request hash, so a retry with the same id
            // gets the same body from the replay branch above.
            if (clientRequestId != null)
                await db.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO restaurant_qr_order_requests (tenant_id, qr_config_id, client_request_id, check_id, request_hash, response_json, created_at)\r\nVALUES (@TenantId, @ConfigId, @Rid, @CheckId, @Hash, @Json, @Now)",
                    new { TenantId = scope.TenantId, ConfigId = config.id, Rid = clientRequestId, CheckId = checkId, Hash = requestHash,
                          Json = JsonSerializer.Serialize(response), Now = now.ToString("O") },
                    tx, cancellationToken: ct));

            tx.Commit();
            // Job ids are signalled only after commit, so print workers never learn of jobs from a
            // rolled-back order.
            foreach (string jobId in jobIds)
                await signal.Writer.WriteAsync(jobId, ct);
            return Results.Ok(response);
        }
        catch
        {
            // Any exception rolls back and is rethrown unchanged, so the caller sees the original
            // error.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }
}
