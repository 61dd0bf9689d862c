/*
 * Adds discounts, complimentary items and check-level charges (service, cover and delivery fee) to
 * an open restaurant check, and cancels adjustments. AddAdjustmentAsync checks the request shape
 * and any manager credentials before a transaction exists, then passes AddAdjustmentOnceAsync as a
 * delegate to RunCheckMutationAsync together with the check id. Each run of AddAdjustmentOnceAsync
 * opens its own serializable transaction, short-circuits on a known client request id, and loads
 * the check. It then works out the amount in integer minor units, enforces the line and check caps
 * and the approval rules, inserts the adjustment row, recomputes totals, writes a change log entry
 * and returns the fresh check detail. Charge types branch into AddChargeAsync on the same
 * connection and transaction, and that method commits or rolls back itself.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.Patron.Shared;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    internal const int BulkFulfillmentMaxItems = 500;
    public const string WaiterLanOriginItemKey = "WaiterLanOrigin";
    public const string DeliveryPaymentCorrectionReferenceType = "DeliveryPaymentCorrection";
    private const string DeliveryZoneFeeReasonPrefix = "Teslimat bölgesi: ";
    private const string LinePriceOperationType = "UPDATE_LINE";
    internal const int RoundNoteMaxLength = 200;
    /// <summary>
    /// Machine-readable code that pairs with ConcurrentUpdateMessage, so clients can match on the
    /// code rather than the localized text.
    /// </summary>
    internal const string ConcurrentUpdateCode = "E_CONCURRENT_UPDATE";
    internal const string ConcurrentUpdateMessage = """
        Adisyon başka bir işlemle güncelleniyor, lütfen tekrar deneyin.
        """;
    internal const string CheckSettlingCode = "E_CHECK_SETTLING";
    internal const string CheckSettlingMessage = """
        Adisyonda kasada ödeme/kapanış işlemi sürüyor, birkaç saniye sonra tekrar deneyin.
        """;
    internal const string PartialFiscalUnavailableCode = "PARTIAL_FISCAL_UNAVAILABLE";
    internal const string TableOccupiedReversalMessage = """
        Mali fiş kesilemedi; adisyon yeniden açıldı ancak masa doluydu, adisyonu Tüm Siparişler'de bulabilirsiniz.
        """;
    internal const string ZReportReversalMessage = """
        Yazarkasa Z raporu istiyor; adisyon yeniden açıldı, tahsilat alınmadı. Z raporunu alıp ödemeyi yeniden alın.
        """;
    internal const string DeviceNotReadyPendingMessage = """
        Mali cihaz uygun durumda değil; satış 'Mali Fiş Bekliyor'da. Fişi Yeniden Kes ile tamamlayın.
        """;
    internal const string PaperOutPendingMessage = """
        Yazarkasa kağıt bitti bildirdi. Kağıt varsa yazıcı kapağını ve kağıt sensörünü kontrol edip tekrar deneyin; kağıt yoksa takın. Satış 'Mali Fiş Bekliyor'da; Fişi Yeniden Kes ile tamamlayın.
        """;
    internal const string BatteryOutPendingMessage = """
        Yazarkasa şarj/pil bitti bildirdi; şarj edip tekrar deneyin. Satış 'Mali Fiş Bekliyor'da; Fişi Yeniden Kes ile tamamlayın.
        """;
    internal const string CloseReversalReopenReasonCode = "FISCAL_CLOSE_REVERSAL";
    public const string ReopenMethodLocal = "Local";
    public const string ReopenMethodDeviceCancel = "DeviceCancel";
    public const string ReopenMethodRefund = "Refund";
    public const string ReopenMethodContinue = "Continue";
    private const int ClosedListMaxRows = 1000;
    private const int ClosedListScanLimit = 5000;
    /// <summary>
    /// Shared FROM clause. The LEFT JOINs keep checks that have no table or no linked sale in the
    /// result, with the joined columns left null.
    /// </summary>
    private const string ReopenCandidateSqlBody = """
          FROM restaurant_checks c
          LEFT JOIN restaurant_tables t ON t.id = c.table_id
          LEFT JOIN sales s ON s.id = c.sale_id
        """;
    private const string SettleRevertReason = "Sipariş anında kapanış tamamlanamadı — otomatik geri alındı";
    private static async Task<IResult> AddAdjustmentAsync(
        string id, AddRestaurantAdjustmentRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, AuthService auth, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        // A type is accepted if it is in either ChargeTypes or AdjustmentTypes. isCharge is
        // computed once here and passed into the per-attempt method, which uses it to choose
        // between the charge and discount paths.
        var isCharge = ChargeTypes.Contains(request.AdjustmentType);
        if (!AdjustmentTypes.Contains(request.AdjustmentType) && !isCharge)
            return Invalid("Geçersiz ayarlama tipi.", null);
        if (string.IsNullOrWhiteSpace(request.Reason))
            return Invalid("Neden zorunludur.", null);
        // The client request id must be a valid ULID because it is stored as the idempotency key
        // on the inserted adjustment row.
        if (!Ulid.IsValid(request.ClientRequestId))
            return Invalid("Geçersiz istek kimliği.", null);

        string? preApprovedByUserId = null;
        // Supplied manager credentials are checked outside the transaction, even when the amount
        // may turn out not to need approval. The remote IP address, trace id and username go into
        // the login audit context.
        if (request.ManagerApproval is { } approval)
        {
            var approved = await auth.AuthenticateAsync(new LoginRequest(approval.Username, approval.Password),
                new LoginAuditContext(http.Connection.RemoteIpAddress?.ToString(), http.TraceIdentifier, approval.Username), ct);
            if (approved is null)
                return Results.Json(new { error = "Yönetici kullanıcı adı veya şifresi hatalı.", code = "MANAGER_APPROVAL_INVALID_CREDENTIALS" }, statusCode: 401);
            var approvedPrincipal = approved.CreatePrincipal();
            // The approver qualifies either by being a manager or by holding the discount.apply
            // permission. Only the approver's user id is carried forward, never the credentials.
            if (!Permissions.IsManager(approvedPrincipal) && !Permissions.Has(approvedPrincipal, "discount.apply"))
                return Results.Json(new { error = "Bu kullanıcının indirim onaylama yetkisi yok.", code = "MANAGER_APPROVAL_INSUFFICIENT_PERMISSION" }, statusCode: 403);
            preApprovedByUserId = approved.UserId;
        }

        // The lambda captures every input, so each invocation builds a fresh connection and
        // transaction from scratch.
        return await RunCheckMutationAsync(http, [id], () => AddAdjustmentOnceAsync(
            id, request, user, factory, dialect, clock, isCharge, preApprovedByUserId, ct), ct);
    }

    private static async Task<IResult> AddAdjustmentOnceAsync(
        string id, AddRestaurantAdjustmentRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, bool isCharge,
        string? preApprovedByUserId, CancellationToken ct)
    {
        // Each call owns its connection and a serializable transaction. Every return path either
        // commits, or goes through Rollback, and the outer catch rolls back and rethrows on any
        // exception.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {

        // Idempotent retry: same ClientRequestId returns the current state.
        var existingId = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT check_id FROM restaurant_check_adjustments WHERE client_request_id=@Crid",
            new { Crid = request.ClientRequestId }, tx, cancellationToken: ct));
        // The lookup matches any check. A hit commits the read-only transaction and returns the
        // current detail of the check named in the route, without inserting a second row.
        if (existingId is not null)
        {
            var current = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(current);
        }

        var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
        // A check not found for this scope becomes a 404, and one whose lifecycle_status is
        // anything other than "Open" is rejected. Both cases roll back before anything is written.
        if (check is null) return Rollback(tx, NotFound());
        if (check.lifecycle_status != "Open")
            return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));
        // Charges leave here before any of the discount base, cap or approval logic below runs.
        // AddChargeAsync finishes the transaction itself.
        if (isCharge)
            return await AddChargeAsync(conn, tx, dialect, scope, id, request, now, ct);

        // Base amount: the selected line, or the whole check.
        var checkLineId = NormalizeOptional(request.CheckLineId);
        long baseAmount;
        // With a line id, the base is that one line's total, and the line must belong to this
        // check and not be voided. Without one, the base is the sum of all non-voided lines.
        if (checkLineId is not null)
        {
            var lineTotal = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT line_total FROM restaurant_check_lines WHERE id=@Id AND check_id=@CheckId AND NOT is_voided",
                new { Id = checkLineId, CheckId = id }, tx, cancellationToken: ct));
            if (lineTotal is null)
                return Rollback(tx, Invalid("İndirim uygulanacak satır bulunamadı veya iptal edilmiş.", "ADJUSTMENT_LINE_NOT_FOUND"));
            baseAmount = lineTotal.Value;
        }
        else
        {
            // Complimentary is only allowed against a single line, so a check-level request is
            // rejected before any amount is computed.
            if (request.AdjustmentType == "Complimentary")
                return Rollback(tx, Invalid("İkram yalnızca bir satıra uygulanır.", "COMPLIMENTARY_REQUIRES_LINE"));
            baseAmount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
                new { CheckId = id }, tx, cancellationToken: ct));
        }

        long resolvedAmount;
        // Complimentary ignores PercentBp and Amount and always takes the full line total. Percent
        // is checked before Amount, so when both are sent the percent wins.
        if (request.AdjustmentType == "Complimentary")
        {
            resolvedAmount = baseAmount;
        }
        else if (request.PercentBp is { } percentBp)
        {
            // Basis points run from 1 to 10,000, where 10,000 equals 100%.
            if (percentBp is < 1 or > 10_000) return Rollback(tx, Invalid("Yüzde 0-100 aralığında olmalıdır.", null));
            // Example: a base of 1999 at 1250 bp gives (2,498,750 + 5,000) / 10,000 = 250, which
            // is 249.875 rounded half up by integer division.
            resolvedAmount = (baseAmount * percentBp + 5_000) / 10_000;  // round half up, integer only
        }
        else if (request.Amount is { } fixedAmount)
        {
            resolvedAmount = fixedAmount;
        }
        else
        {
            return Rollback(tx, Invalid("İndirim için tutar veya yüzde belirtilmelidir.", null));
        }
        // This also catches a percent that rounds down to zero, e.g. a base of 1 at 1 bp gives (1
        // + 5,000) / 10,000 = 0.
        if (resolvedAmount <= 0) return Rollback(tx, Invalid("İndirim tutarı sıfırdan büyük olmalıdır.", null));

        if (checkLineId is not null)
        {
            var existingForLine = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(SUM(amount),0) FROM restaurant_check_adjustments WHERE check_id=@CheckId AND check_line_id=@LineId AND cancelled_at IS NULL AND adjustment_type IN ('Discount','Complimentary')",
                new { CheckId = id, LineId = checkLineId }, tx, cancellationToken: ct));
            // The per-line cap counts only uncancelled Discount and Complimentary rows on that
            // line. Example: a line of 1000 with 600 already discounted rejects a new 500, since
            // 1100 > 1000. The same rule rejects a comp on a line that already has any discount.
            if (existingForLine + resolvedAmount > baseAmount)
                return Rollback(tx, Invalid("İndirim satır toplamını aşamaz.", "ADJUSTMENT_EXCEEDS_LINE"));
        }

        // The check-wide cap is measured against all non-voided lines, even when the discount
        // targets a single line. Charge rows are left out of both the subtotal and the discounted
        // sum.
        var subtotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
            new { CheckId = id }, tx, cancellationToken: ct));
        var alreadyDiscounted = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(SUM(amount),0) FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type IN ('Discount','Complimentary')",
            new { CheckId = id }, tx, cancellationToken: ct));
        if (alreadyDiscounted + resolvedAmount > subtotal)
            return Rollback(tx, Invalid("Toplam indirim adisyon toplamını aşamaz.", "ADJUSTMENT_EXCEEDS_TOTAL"));

        // Manager approval: settings flag + threshold. Amounts above the
        // threshold (or any amount when no threshold) need a manager.
        var settings = await conn.QuerySingleOrDefaultAsync<DiscountSettingsRow?>(new CommandDefinition(
            "SELECT " + dialect.BoolAsInt("require_manager_for_discount") + " AS require_manager, discount_authorization_threshold AS threshold FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = scope.BranchId }, tx, cancellationToken: ct));
        // A missing settings row, or a zero flag, means no manager is ever required.
        var requireManager = (settings?.require_manager ?? 0) != 0;
        // A null threshold means every amount needs a manager. Otherwise the comparison is strict:
        // with a threshold of 5000, an amount of 5000 passes, while 5001 needs an override.
        var needsOverride = requireManager && (settings?.threshold is null || resolvedAmount > settings.threshold);
        var authorizedByUserId = scope.UserId;
        // A manager caller authorizes their own discount. Otherwise the pre-approved manager
        // becomes the authorizer. When no override is needed, the caller stays the authorizer even
        // if approval credentials were sent.
        if (needsOverride && !Permissions.IsManager(user))
        {
            if (preApprovedByUserId is null)
                return Rollback(tx, Results.Json(
                    new { error = "Bu tutarda indirim için yönetici onayı gerekir.", code = "MANAGER_APPROVAL_REQUIRED" }, statusCode: 403));
            authorizedByUserId = preApprovedByUserId;
        }

        var adjustmentId = Ulid.NewUlid(now);
        try
        {
            // PercentBp is stored as the request gave it, or null for a fixed or complimentary
            // amount. The amount column always holds the resolved value.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_adjustments
                 (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
                  requested_by_user_id, authorized_by_user_id, created_at, client_request_id)
                VALUES
                 (@Id, @CheckId, @CheckLineId, @Type, @Amount, @PercentBp, @Reason,
                  @RequestedBy, @AuthorizedBy, @Now, @Crid)
                """,
                new
                {
                    Id = adjustmentId,
                    CheckId = id,
                    CheckLineId = checkLineId,
                    Type = request.AdjustmentType,
                    Amount = resolvedAmount,
                    PercentBp = request.PercentBp,
                    Reason = request.Reason.Trim(),
                    RequestedBy = scope.UserId,
                    AuthorizedBy = authorizedByUserId,
                    Now = now,
                    Crid = request.ClientRequestId,
                }, tx, cancellationToken: ct));
        }
        catch (Exception exception) when (IsUniqueViolation(exception))
        {
            // A concurrent add with the same ClientRequestId won the race:
            // idempotent success instead of a 500 and a polluted change log.
            var won = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            // The unique-violation path treats the row inserted by the concurrent request as this
            // request's result and returns the check as it now stands.
            tx.Commit();
            return Results.Ok(won);
        }

        // Totals must be recomputed before the partial-sale check so that check sees the new
        // discount. If the check reports a problem, the rollback also undoes the insert.
        await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
        if (await PartialSaleTotalProblemAsync(conn, tx, dialect, id, ct) is { } partialConcurrentError)
            return Rollback(tx, partialConcurrentError);
        // The change log entry is written only after the totals pass, so a rolled-back attempt
        // leaves no log row behind.
        await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckAdjustment", adjustmentId, "AdjustmentAdded", now, ct);
        var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
        tx.Commit();
        return Results.Ok(detail);
        }
        catch
        {
            // Any unexpected exception, including a cancelled token, rolls back before rethrowing,
            // so the transaction is never left open.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    // ---- Service charge / cover charge / delivery fee ----

    private static async Task<IResult> AddChargeAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string id,
        AddRestaurantAdjustmentRequest request, DateTimeOffset now, CancellationToken ct)
    {
        // Same idempotency lookup as the discount path. A hit commits the caller's transaction and
        // returns the current detail of the routed check.
        var existingId = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT check_id FROM restaurant_check_adjustments WHERE client_request_id=@Crid",
            new { Crid = request.ClientRequestId }, tx, cancellationToken: ct));
        if (existingId is not null)
        {
            var current = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(current);
        }

        // All charges attach to the whole check. A non-blank line id is rejected, and the insert
        // below always writes NULL for check_line_id.
        if (NormalizeOptional(request.CheckLineId) is not null)
            return Rollback(tx, Invalid("Servis ücreti/kuver adisyona uygulanır, satıra değil.", "CHARGE_CHECK_LEVEL_ONLY"));

        // If the branch has no settings row, settings is null, and each branch below then rejects
        // with its own PRODUCT_NOT_CONFIGURED code.
        var settings = await conn.QuerySingleOrDefaultAsync<ChargeSettingsRow?>(new CommandDefinition(
            """
            SELECT service_charge_product_id AS ServiceProductId, cover_charge_product_id AS CoverProductId,
                   default_delivery_fee_product_id AS DeliveryProductId,
                   default_service_charge_percent_bp AS ServicePercentBp, default_cover_charge_amount AS CoverAmount
              FROM branch_restaurant_settings WHERE branch_id=@BranchId
            """,
            new { BranchId = scope.BranchId }, tx, cancellationToken: ct));

        // Each feature flag gates its own types: service and cover share one flag, and the
        // delivery fee has a separate one.
        var chargeFlags = await RestaurantChargeSettings.LoadFlagsAsync(conn, tx, dialect, scope.BranchId, ct);
        if (request.AdjustmentType is "ServiceCharge" or "CoverCharge" && !chargeFlags.ServiceCoverEnabled)
            return Rollback(tx, Invalid(
                "Servis / Kuver bu şubede kapalı (Restoran Ayarları › Servis / Kuver).", "SERVICE_COVER_DISABLED"));
        if (request.AdjustmentType == "DeliveryFee" && !chargeFlags.DeliveryZoneFeeEnabled)
            return Rollback(tx, Invalid(
                "Teslimat bölgesi ücreti bu şubede kapalı (Restoran Ayarları › Teslimat ücreti).", "DELIVERY_ZONE_FEE_DISABLED"));

        var subtotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
            new { CheckId = id }, tx, cancellationToken: ct));
        var alreadyDiscounted = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(SUM(amount),0) FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type IN ('Discount','Complimentary')",
            new { CheckId = id }, tx, cancellationToken: ct));
        // The service charge base is the subtotal after uncancelled discounts and comps, clamped
        // at zero. Example: a subtotal of 10,000 with 1,500 discounted gives 8,500; at 1000 bp
        // that is (8,500,000 + 5,000) / 10,000 = 850.
        var foodSubtotal = Math.Max(0, subtotal - alreadyDiscounted);

        string? productId;
        long resolvedAmount;
        int? storedPercentBp = null;
        switch (request.AdjustmentType)
        {
            case "ServiceCharge":
            {
                if (settings?.ServiceProductId is null)
                    return Rollback(tx, Invalid(
                        "Servis ücreti için hizmet ürünü seçilmemiş — Restoran Ayarları › Servis / Kuver bölümünden servis ürününü seçin.",
                        "SERVICE_CHARGE_PRODUCT_NOT_CONFIGURED"));
                productId = settings.ServiceProductId;
                // A fixed service amount skips the percent entirely and leaves storedPercentBp
                // null. Only percent-based service charges record their basis points.
                if (request.Amount is { } fixedService) resolvedAmount = fixedService;
                else
                {
                    // A percent in the request overrides the branch default. A default of zero
                    // still fails the 1–10,000 range check.
                    var percentBp = request.PercentBp ?? (int)settings.ServicePercentBp;
                    if (percentBp is < 1 or > 10_000)
                        return Rollback(tx, Invalid("Servis yüzdesi 0-100 aralığında olmalıdır.", "SERVICE_CHARGE_INVALID_PERCENT"));
                    resolvedAmount = (foodSubtotal * percentBp + 5_000) / 10_000;
                    storedPercentBp = percentBp;
                }
                break;
            }
            case "CoverCharge":
            {
                if (settings?.CoverProductId is null)
                    return Rollback(tx, Invalid(
                        "Kuver için hizmet ürünü seçilmemiş — Restoran Ayarları › Servis / Kuver bölümünden kuver ürününü seçin.",
                        "COVER_CHARGE_PRODUCT_NOT_CONFIGURED"));
                // A null guest_count, or no matching row, is treated as zero guests and rejected.
                var guestCount = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT guest_count FROM restaurant_checks WHERE id=@Id", new { Id = id }, tx, cancellationToken: ct)) ?? 0;
                if (guestCount <= 0)
                    return Rollback(tx, Invalid("Kuver için adisyonda kişi sayısı belirtilmeli.", "COVER_REQUIRES_GUEST_COUNT"));
                productId = settings.CoverProductId;
                // A per-guest amount in the request overrides the branch default cover amount.
                // Example: 2,500 per guest for 4 guests gives 10,000.
                var perGuest = request.Amount ?? settings.CoverAmount;
                if (perGuest <= 0)
                    return Rollback(tx, Invalid("Kuver tutarı sıfırdan büyük olmalıdır.", "COVER_CHARGE_INVALID_AMOUNT"));
                resolvedAmount = perGuest * guestCount;
                break;
            }
            // Any charge type other than ServiceCharge or CoverCharge takes this branch. A
            // delivery fee has no default amount, so the request must carry a positive one.
            default:  // DeliveryFee
            {
                if (settings?.DeliveryProductId is null)
                    return Rollback(tx, Invalid(
                        "Teslimat ücreti ürünü seçilmemiş — Restoran Ayarları › Teslimat ücreti bölümünden ürünü seçin.",
                        "DELIVERY_FEE_PRODUCT_NOT_CONFIGURED"));
                productId = settings.DeliveryProductId;
                if (request.Amount is not { } deliveryAmount || deliveryAmount <= 0)
                    return Rollback(tx, Invalid("Teslimat ücreti tutarı sıfırdan büyük olmalıdır.", "DELIVERY_FEE_INVALID_AMOUNT"));
                resolvedAmount = deliveryAmount;
                break;
            }
        }
        // Covers the cases the branches do not reject themselves, such as a non-positive fixed
        // service amount or a percent of a zero food subtotal.
        if (resolvedAmount <= 0) return Rollback(tx, Invalid("Ücret tutarı sıfırdan büyük olmalıdır.", null));

        // The settings product must still be an active, non-deleted tenant product.
        var productExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL AND is_active",
            new { Id = productId, scope.TenantId }, tx, cancellationToken: ct));
        // The product set in the settings must still exist for this tenant, be active and not be
        // soft-deleted. Otherwise the charge is refused.
        if (productExists == 0)
            return Rollback(tx, Invalid("Servis ücreti/kuver ürünü aktif değil veya bulunamıyor.", "CHARGE_PRODUCT_UNAVAILABLE"));

        var adjustmentId = Ulid.NewUlid(now);
        try
        {
            // Charges record the requester as both requested_by and authorized_by. This path has
            // no threshold or manager approval step.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_adjustments
                 (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
                  requested_by_user_id, authorized_by_user_id, created_at, client_request_id)
                VALUES
                 (@Id, @CheckId, NULL, @Type, @Amount, @PercentBp, @Reason,
                  @RequestedBy, @AuthorizedBy, @Now, @Crid)
                """,
                new
                {
                    Id = adjustmentId,
                    CheckId = id,
                    Type = request.AdjustmentType,
                    Amount = resolvedAmount,
                    PercentBp = storedPercentBp,
                    Reason = request.Reason.Trim(),
                    RequestedBy = scope.UserId,
                    AuthorizedBy = scope.UserId,
                    Now = now,
                    Crid = request.ClientRequestId,
                }, tx, cancellationToken: ct));
        }
        catch (Exception exception) when (IsUniqueViolation(exception))
        {
            // As in the discount path, a duplicate that raced this request is answered with the
            // current check detail rather than an error.
            var won = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(won);
        }

        // Totals, the change log and the detail read all share the caller's transaction, so they
        // commit or roll back together with the inserted charge.
        await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
        await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckAdjustment", adjustmentId, "AdjustmentAdded", now, ct);
        var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
        tx.Commit();
        return Results.Ok(detail);
    }

    /// <summary>
    /// Cancelling follows the same pattern as adding: the per-attempt CancelAdjustmentOnceAsync
    /// runs through RunCheckMutationAsync, keyed by the one check id.
    /// </summary>
    private static Task<IResult> CancelAdjustmentAsync(
        string id, string adjId, ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect,
        HttpContext http, TimeProvider clock, CancellationToken ct)
        => RunCheckMutationAsync(http, [id], () => CancelAdjustmentOnceAsync(
            id, adjId, user, factory, dialect, clock, ct), ct);
}
