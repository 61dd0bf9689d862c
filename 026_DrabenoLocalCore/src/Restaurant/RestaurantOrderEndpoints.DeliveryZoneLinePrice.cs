/*
 * Attaches a delivery-zone fee to a restaurant check and overrides the unit price of a single
 * check line, each inside a serializable transaction. A zone is either auto-applied inside the
 * caller's transaction, by matching a region name against active zones, or set explicitly by
 * request. Both zone paths end in ApplyDeliveryZoneCoreAsync, which replaces open DeliveryFee
 * adjustments, writes the zone to the check header and recomputes totals. For a price change,
 * SetLinePriceAsync first settles permission or manager approval. It then runs
 * SetLinePriceOnceAsync through RunCheckMutationAsync, which can repeat it, and logs the outcome.
 * CopyPriceOverrideTraceAsync carries the override audit fields from one line to another.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Teslimat bölgesini, kanalın bildirdiği bölge adıyla eşleşen aktif bölgeye göre otomatik atar.
    /// Ayar kapalıysa ya da aynı isimde aktif bölge yoksa sessizce geçilir.
    /// </summary>
    internal static async Task TryAutoApplyDeliveryZoneAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope,
        string checkId, string? region, DateTimeOffset now, CancellationToken ct)
    {
        // A null, empty or whitespace region returns before any database access, so the check
        // stays as it is.
        if (string.IsNullOrWhiteSpace(region)) return;
        // Auto-apply needs both the zone-fee flag and the configured-fee flag, while the explicit
        // endpoint checks only the zone-fee flag.
        var flags = await RestaurantChargeSettings.LoadFlagsAsync(conn, tx, dialect, scope.BranchId, ct);
        if (!flags.DeliveryZoneFeeEnabled || !flags.DeliveryFeeConfigured) return;

        // Zones are ordered by sort_order, then name, so if several active zones match the region
        // after trimming and case folding, the first in that order is used.
        var zones = await conn.QueryAsync<DeliveryZoneRow>(new CommandDefinition(
            "SELECT id, name, " + dialect.AsLong("fee") + " AS fee FROM restaurant_delivery_zones\r\n"
            + " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND is_active=1\r\n"
            + " ORDER BY sort_order, name",
            new { scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        // Case-insensitive comparison under tr-TR follows Turkish casing for dotted and dotless i,
        // so "İZMİR" matches "izmir".
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var wanted = region.Trim();
        var match = zones.FirstOrDefault(z => string.Compare(z.name.Trim(), wanted, tr, System.Globalization.CompareOptions.IgnoreCase) == 0);
        // No matching zone leaves the check untouched.
        if (match is null) return;

        // The auto path has no caller request id, so a fresh ULID is used. If the fee product is
        // unavailable, the core returns an error before writing anything, and that result is
        // ignored here, so the zone is simply not applied.
        await ApplyDeliveryZoneCoreAsync(conn, tx, dialect, scope, checkId, match, Ulid.NewUlid(now).ToString(), now, ct);
    }
    /// <summary>
    /// Makes one attempt at setting or clearing a check's zone in its own serializable transaction,
    /// and commits only on success.
    /// </summary>
    private static async Task<IResult> SetDeliveryZoneOnceAsync(string id, SetCheckDeliveryZoneRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A delivery-fee adjustment already carrying this client request id means the request
            // was applied before, so the current detail is returned without re-applying. Clearing
            // the zone or choosing a zero-fee zone inserts no adjustment, so replays of those
            // requests are not found here and run again.
            var cached = await conn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT check_id FROM restaurant_check_adjustments WHERE client_request_id=@Crid", new { Crid = request.ClientRequestId }, tx, cancellationToken: ct));
            if (cached is not null)
            {
                var existing = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Results.Ok(existing);
            }

            // The check must exist in the caller's scope and still be Open.
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            if (check.lifecycle_status != "Open") return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // Zones apply only to checks whose check_type is Delivery.
            var checkType = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT check_type FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, cancellationToken: ct));
            if (checkType != "Delivery")
                return Rollback(tx, Invalid("Teslimat bölgesi yalnız paket servis adisyonuna uygulanır.", "DELIVERY_ZONE_NOT_DELIVERY"));

            var flags = await RestaurantChargeSettings.LoadFlagsAsync(conn, tx, dialect, scope.BranchId, ct);
            if (!flags.DeliveryZoneFeeEnabled)
                return Rollback(tx, Invalid(
                    "Teslimat bölgesi ücreti bu şubede kapalı (Restoran Ayarları › Teslimat ücreti).", "DELIVERY_ZONE_FEE_DISABLED"));

            DeliveryZoneRow? zone = null;
            // When the normalized zone id is null, zone stays null and the core clears the check's
            // zone and cancels any open delivery fee.
            var zoneId = NormalizeOptional(request.ZoneId);
            if (zoneId is not null)
            {
                // An id that belongs to another branch or names an inactive or deleted zone is
                // reported as not found.
                zone = await LoadActiveZoneAsync(conn, tx, dialect, scope, zoneId, ct);
                if (zone is null)
                    return Rollback(tx, Invalid("Teslimat bölgesi bulunamadı veya pasif.", "DELIVERY_ZONE_NOT_FOUND"));
            }

            // A non-null result is a validation error. The core returns it before any write, so
            // the rollback discards no changes.
            var applied = await ApplyDeliveryZoneCoreAsync(conn, tx, dialect, scope, id, zone, request.ClientRequestId, now, ct);
            if (applied is not null) return Rollback(tx, applied);

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(detail);
        }
        catch { TransactionRetry.SafeRollback(tx); throw; }
    }

    /// <summary>
    /// Returns null unless the zone is active, not deleted, and belongs to the caller's tenant and
    /// branch.
    /// </summary>
    private static Task<DeliveryZoneRow?> LoadActiveZoneAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string zoneId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<DeliveryZoneRow>(new CommandDefinition(
            "SELECT id, name, " + dialect.AsLong("fee") + " AS fee FROM restaurant_delivery_zones\r\n"
            + " WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND is_active=1",
            new { Id = zoneId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Returns null on success or an error result, and never commits, because the caller owns the
    /// transaction. On success at most one open DeliveryFee adjustment remains on the check.
    /// </summary>
    private static async Task<IResult?> ApplyDeliveryZoneCoreAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string checkId, DeliveryZoneRow? zone, string clientRequestId, DateTimeOffset now, CancellationToken ct)
    {
        // The fee product is required only when a positive fee will be charged. A null zone or a
        // zero-fee zone skips this check.
        if (zone is not null && zone.fee > 0)
        {
            // Counts the active, non-deleted product set as the branch's default delivery-fee
            // product, so the result is 0 or 1.
            var productCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM products p\r\n"
                + "  JOIN branch_restaurant_settings s ON s.default_delivery_fee_product_id = p.id\r\n"
                + " WHERE s.branch_id=@BranchId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active",
                new { scope.BranchId, scope.TenantId }, tx, cancellationToken: ct));
            if (productCount == 0)
                return Invalid(
                    "Teslimat ücreti ürünü aktif değil veya bulunamıyor (Restoran Ayarları › Teslimat ücreti).", "CHARGE_PRODUCT_UNAVAILABLE");
        }

        // Every open DeliveryFee adjustment on the check is collected, whether or not a zone
        // created it. For example, switching from a 1500 zone to a 2000 zone cancels the 1500 row
        // and adds a 2000 row, so the fee is 2000, not 3500.
        var previous = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type='DeliveryFee'",
            new { CheckId = checkId }, tx, cancellationToken: ct))).ToList();
        if (previous.Count > 0)
        {
            // The cancelled_at IS NULL guard keeps an adjustment's first cancellation time if it
            // is somehow already cancelled.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_adjustments SET cancelled_at=@Now WHERE id IN @Ids AND cancelled_at IS NULL",
                new { Ids = previous, Now = now }, tx, cancellationToken: ct));
            // Each cancelled adjustment gets its own change-log entry.
            foreach (var adjustmentId in previous)
                await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckAdjustment", adjustmentId, "AdjustmentCancelled", now, ct);
        }

        if (zone is not null && zone.fee > 0)
        {
            var adjustmentId = Ulid.NewUlid(now).ToString();
            // The acting user is recorded as both requester and authorizer. The reason is the fee
            // prefix plus the zone name, and client_request_id is stored so the explicit endpoint
            // can detect a replay.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO restaurant_check_adjustments\r\n"
                + " (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,\r\n"
                + "  requested_by_user_id, authorized_by_user_id, created_at, client_request_id)\r\n"
                + "VALUES\r\n"
                + " (@Id, @CheckId, NULL, 'DeliveryFee', @Amount, NULL, @Reason, @UserId, @UserId, @Now, @Crid)",
                new
                {
                    Id = adjustmentId,
                    CheckId = checkId,
                    Amount = zone.fee,
                    Reason = DeliveryZoneFeeReasonPrefix + zone.name,
                    scope.UserId,
                    Now = now,
                    Crid = clientRequestId
                }, tx, cancellationToken: ct));
            await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckAdjustment", adjustmentId, "AdjustmentAdded", now, ct);
        }

        // Bölge başlığa da yazılır; daha önce yazılmış bir bölge adı varsa üstüne yazılmaz.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_checks\r\n"
            + "   SET delivery_zone_id=@ZoneId,\r\n"
            + "       delivery_region_snapshot = CASE WHEN delivery_region_snapshot IS NULL OR delivery_region_snapshot = ''\r\n"
            + "                                       THEN @ZoneName ELSE delivery_region_snapshot END\r\n"
            + " WHERE id=@Id",
            new { Id = checkId, ZoneId = zone?.id, ZoneName = zone?.name }, tx, cancellationToken: ct));
        // Totals are recomputed after the adjustments and the header have changed, so the grand
        // total reflects the new fee.
        await RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);
        return null;
    }

    /// <summary>
    /// Checks the price and approval outside any transaction, then runs the database work through
    /// the mutation runner and always logs one summary line.
    /// </summary>
    private static async Task<IResult> SetLinePriceAsync(
        string id, string lineId, SetRestaurantCheckLinePriceRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, AuthService auth, Microsoft.AspNetCore.Http.HttpContext http, TimeProvider clock,
        ILogger<Program> log, CancellationToken ct)
    {
        // Zero or negative prices are rejected before authentication or database work.
        if (request.UnitPrice <= 0)
            return Invalid("Fiyat sıfırdan büyük olmalıdır.", "LINE_PRICE_NOT_POSITIVE");

        string? approvedByUserId = null;
        // Users who may change prices themselves proceed with no approver recorded. Everyone else
        // must supply manager credentials.
        if (!CanChangeLinePrice(user))
        {
            if (request.ManagerApproval is null)
                return Results.Json(new { Message = "Masada fiyat değiştirmek için yönetici onayı gerekir.", ErrorCode = "MANAGER_APPROVAL_REQUIRED" }, statusCode: StatusCodes.Status403Forbidden);
            // The manager's credentials go through normal authentication, with the client IP and
            // trace id as audit context.
            var approver = await auth.AuthenticateAsync(
                new LoginRequest(request.ManagerApproval.Username, request.ManagerApproval.Password),
                new LoginAuditContext(http.Connection.RemoteIpAddress?.ToString(), http.TraceIdentifier, request.ManagerApproval.Username), ct);
            // Bad credentials give 401. A missing approval or an approver without rights gives
            // 403.
            if (approver is null)
                return Results.Json(new { Message = "Yönetici kullanıcı adı veya şifresi hatalı.", ErrorCode = "MANAGER_APPROVAL_INVALID_CREDENTIALS" }, statusCode: StatusCodes.Status401Unauthorized);
            var approverPrincipal = approver.CreatePrincipal();
            // The approver must pass the same rule as CanChangeLinePrice.
            if (!Permissions.IsManager(approverPrincipal) && !Permissions.Has(approverPrincipal, "restaurant.check.line_price"))
                return Results.Json(new { Message = "Bu kullanıcının onaylama yetkisi yok.", ErrorCode = "MANAGER_APPROVAL_INSUFFICIENT_PERMISSION" }, statusCode: StatusCodes.Status403Forbidden);
            approvedByUserId = approver.UserId;
        }

        var started = clock.GetTimestamp();
        var retries = 0;
        int? status = null;
        long? previousPrice = null;
        try
        {
            // The closure overwrites previousPrice on every attempt, so the log shows the value
            // from the last attempt.
            var result = await RunCheckMutationAsync(http, [id], async () =>
            {
                var (result, prev) = await SetLinePriceOnceAsync(id, lineId, request, user, factory, dialect, clock, approvedByUserId, ct);
                previousPrice = prev;
                return result;
            }, ct, onRetry: n => retries = n);
            // If the result carries no status code, or an exception skips this line, status stays
            // null and the log prints HATA.
            status = (result as IStatusCodeHttpResult)?.StatusCode;
            return result;
        }
        finally
        {
            // Runs in finally, so success, rejection and exception are each logged along with the
            // retry count and elapsed milliseconds.
            log.LogInformation("[ADISYON] Satır fiyatı check={CheckId} satir={LineId} eski={PreviousPrice} yeni={UnitPrice} onaylayan={ApprovedBy} istek={ClientRequestId} durum={Status} yeniden_deneme={Retries} sure_ms={ElapsedMs}",
                id, lineId, previousPrice?.ToString() ?? "-", request.UnitPrice, approvedByUserId ?? "-", request.ClientRequestId, status?.ToString() ?? "HATA", retries, (long)clock.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Makes one attempt at the price change and returns the HTTP result plus the line's price
    /// before the change, for logging.
    /// </summary>
    private static async Task<(IResult Result, long? PreviousPrice)> SetLinePriceOnceAsync(
        string id, string lineId, SetRestaurantCheckLinePriceRequest request, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, string? approvedByUserId, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The request hash is stored with the client request id, so a repeated request can be
        // matched to its stored result.
        var requestHash = HashRequest(request);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A stored result is replayed as is. The line is not read in that case, so the
            // previous price is null.
            var cached = await TryGetCachedResultAsync(conn, tx, scope, LinePriceOperationType, request.ClientRequestId, requestHash, ct);
            if (cached is not null) { tx.Commit(); return (Result: cached, PreviousPrice: null); }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return (Result: Rollback(tx, NotFound()), PreviousPrice: null);
            if (check.lifecycle_status != "Open") return (Result: Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN")), PreviousPrice: null);

            // is_voided is selected through BoolAsInt so it maps to an integer on every dialect.
            var line = await conn.QuerySingleOrDefaultAsync<LinePriceRow>(new CommandDefinition(
                "SELECT id, " + dialect.BoolAsInt("is_voided") + @" AS is_voided, quantity, unit_price, vat_rate_bp, tax_mode, row_version
  FROM restaurant_check_lines WHERE id=@Id AND check_id=@CheckId",
                new { Id = lineId, CheckId = id }, tx, cancellationToken: ct));
            if (line is null) return (Result: Rollback(tx, NotFound()), PreviousPrice: null);
            if (line.is_voided != 0) return (Result: Rollback(tx, Invalid("Satır zaten iptal edilmiş.")), PreviousPrice: null);
            // Optimistic concurrency: the client's row_version must equal the stored one, or 409
            // Conflict is returned.
            if (line.row_version != request.RowVersion)
                return (Result: Rollback(tx, Results.Conflict(new { Message = "Satır başka bir yerden değiştirildi." })), PreviousPrice: line.unit_price);

            // Any open line-level adjustment, such as a discount or a complimentary item, blocks
            // the change.
            var adjustmentCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_adjustments WHERE check_id=@CheckId AND check_line_id=@LineId AND cancelled_at IS NULL",
                new { CheckId = id, LineId = lineId }, tx, cancellationToken: ct));
            if (adjustmentCount > 0)
                return (Result: Rollback(tx, Invalid(
                    "Bu üründe indirim veya ikram var. Fiyatı değiştirmek için önce indirimi kaldırın.",
                    "LINE_HAS_ADJUSTMENT")), PreviousPrice: line.unit_price);

            // A posted payment allocated to this line blocks the change.
            var allocationCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM restaurant_payment_allocations a
                  JOIN restaurant_check_payments p ON p.id = a.check_payment_id
                 WHERE a.check_line_id=@LineId AND p.status='Posted'
                """,
                new { LineId = lineId }, tx, cancellationToken: ct));
            if (allocationCount > 0)
                return (Result: Rollback(tx, Invalid("Bu ürünün ödemesi alınmış. Fiyatı değiştirilemez.", "LINE_HAS_PAYMENT_ALLOCATION")), PreviousPrice: line.unit_price);

            // An unchanged price skips the update, totals and change log, but the detail is still
            // stored and returned as OK, and row_version is not bumped.
            if (line.unit_price != request.UnitPrice)
            {
                // Net, VAT and total are derived from the new unit price with the line's VAT rate,
                // tax mode and quantity.
                var (netAmount, vatAmount, lineTotal) = LineAmounts(request.UnitPrice, line.vat_rate_bp, line.tax_mode, line.quantity);
                // The happy-hour and list-price fields are cleared. The original price is kept
                // once the line is already overridden, so after two changes it still refers to the
                // first override. row_version is incremented for the next concurrency check.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE restaurant_check_lines
                       SET unit_price=@UnitPrice, line_net=@LineNet, vat_amount=@VatAmount, line_total=@LineTotal,
                           list_unit_price=NULL, happy_hour_rule_id=NULL, happy_hour_bp=NULL,
                           price_override_original_unit_price=CASE WHEN price_overridden=1 THEN price_override_original_unit_price ELSE unit_price END,
                           price_overridden=1, price_overridden_by_user_id=@UserId,
                           price_override_approved_by_user_id=@ApprovedBy, price_overridden_at=@Now,
                           row_version=row_version+1
                     WHERE id=@Id
                    """,
                    new { Id = lineId, request.UnitPrice, LineNet = netAmount, VatAmount = vatAmount, LineTotal = lineTotal, UserId = scope.UserId, ApprovedBy = approvedByUserId, Now = now }, tx, cancellationToken: ct));
                // Totals must be recomputed before the paid check reads grand_total.
                await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);

                // For example, if 500 is already paid and the new price brings the grand total to
                // 400, the change is rejected and the rollback undoes the line update.
                var afterChange = await conn.QuerySingleAsync<CheckPaidRow>(new CommandDefinition(
                    "SELECT grand_total, paid_total FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, cancellationToken: ct));
                if (afterChange.paid_total > afterChange.grand_total)
                    return (Result: Rollback(tx, Invalid(
                        "Alınan ödeme yeni adisyon toplamını aşıyor. Daha düşük fiyat girilemez.", "PAID_EXCEEDS_TOTAL")), PreviousPrice: line.unit_price);

                // The change log is written only when the price actually changed.
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", lineId, "LinePriceChanged", now, ct);
            }

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            // The detail is stored under the operation type, request id and hash so a retried
            // request gets the same response.
            await StoreOperationResultAsync(conn, tx, scope, LinePriceOperationType, request.ClientRequestId, lineId, requestHash, detail, ct);
            tx.Commit();
            return (Result: Results.Ok(detail), PreviousPrice: line.unit_price);
        }
        catch { TransactionRetry.SafeRollback(tx); throw; }
    }

    /// <summary>
    /// Allows the change through the explicit line-price permission or manager status.
    /// </summary>
    internal static bool CanChangeLinePrice(System.Security.Claims.ClaimsPrincipal user)
        => Permissions.Has(user, "restaurant.check.line_price") || Permissions.IsManager(user);

    /// <summary>
    /// Copies the override fields from one line to another inside the caller's transaction. Each
    /// column is read from the source by its own subquery, and the EXISTS guard leaves the target
    /// untouched unless the source is overridden.
    /// </summary>
    internal static async Task CopyPriceOverrideTraceAsync(
        IDbConnection conn, IDbTransaction tx, string fromLineId, string toLineId, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE restaurant_check_lines
               SET price_overridden=(SELECT s.price_overridden FROM restaurant_check_lines s WHERE s.id=@FromId),
                   price_override_original_unit_price=(SELECT s.price_override_original_unit_price FROM restaurant_check_lines s WHERE s.id=@FromId),
                   price_overridden_by_user_id=(SELECT s.price_overridden_by_user_id FROM restaurant_check_lines s WHERE s.id=@FromId),
                   price_override_approved_by_user_id=(SELECT s.price_override_approved_by_user_id FROM restaurant_check_lines s WHERE s.id=@FromId),
                   price_overridden_at=(SELECT s.price_overridden_at FROM restaurant_check_lines s WHERE s.id=@FromId)
             WHERE id=@ToId
               AND EXISTS (SELECT 1 FROM restaurant_check_lines s WHERE s.id=@FromId AND s.price_overridden=1)
            """, new { FromId = fromLineId, ToId = toLineId }, tx, cancellationToken: ct));
    }
}
