/*
 * Redeems loyalty-platform points as a discount on either a standalone sale or an open restaurant
 * check, tracking each redemption as a loyalty_redemptions row whose status moves from Reserved to
 * Applied and Committed, or to CancelPending, Cancelled or Expired. PrepareAsync quotes the
 * member's limit without writing anything. ReserveAsync reserves points on the platform first,
 * then in one local transaction records the row and, for a check, adds a discount adjustment keyed
 * by the redemption id. At close the caller's transaction uses ResolveForCheckCloseAsync and
 * MarkAppliedToSaleAsync, and MarkCommittedAsync later moves Applied rows on. CancelAsync and the
 * ProcessAsync sweep send platform cancels with exponential backoff, and platform failures surface
 * as LoyaltyRedeemException with an HTTP status and code.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Loyalty.Contract;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Kasada Super APP puan kullanımı — rezervasyon kalıbı:
/// reserve → POS indirimi (kasa geçerliliğiyle) → kapanışta COMMIT (outbox) / iptalde CANCEL.
/// Platform çökerse satışa puansız devam edilir; indirim asla kasa dışı hesaplanmaz.
/// </summary>
public sealed partial class LoyaltyRedemptionService(
    IDbConnectionFactory factory,
    SqlDialect dialect,
    ILoyaltyClient client,
    LoyaltyOptions options,
    TimeProvider clock,
    ILogger<LoyaltyRedemptionService> log)
{
    /// <summary>
    /// Amount in kuruş (100 = 1,00 TL) that must stay payable after the points discount; both the
    /// quote limit and the reserve cap subtract it from the order total.
    /// </summary>
    public const long MinPayableKurus = 100;
    /// <summary>
    /// After this age, ProcessAsync expires a sale-mode Reserved row that has no sales row.
    /// </summary>
    public static readonly TimeSpan OrphanAfter = TimeSpan.FromMinutes(30);

    /// <summary>Adisyondaki Super APP puan indirimine yazılan indirim nedeni.</summary>
    public const string CheckAdjustmentReason = "Super APP puan";

    /// <summary>Kasiyer onay ekranı: token önce (hızlı+güvenli)</summary>
    public async Task<LoyaltyRedeemPreparation> PrepareAsync(string tenantId, LoyaltyRedeemPrepareRequest req, CancellationToken ct)
    {
        // Read-only: links the scanned token to a member and asks the platform for a quote, but
        // neither reserves points nor writes any local row.
        var token = RequireToken(req.Token);
        RequireTarget(req.SaleId, req.CheckId);
        var orderTotal = req.OrderTotalKurus;
        string? checkCari = null;
        if (!string.IsNullOrWhiteSpace(req.CheckId))
        {
            using var conn = factory.Create();
            conn.Open();
            var check = await LoadCheckAsync(conn, tenantId, req.CheckId.Trim(), ct);
            // With a check id the sale id passed is null, so FindActiveAsync looks the active row
            // up by check.
            var held = await FindActiveAsync(conn, tenantId, null, req.CheckId.Trim(), ct);
            // Adisyondaki mevcut puan indirimi GrandTotal'den düşülmüş olduğundan tutara geri eklenir.
            orderTotal = check.GrandTotal + (held?.DiscountKurus ?? 0);
            // Trailing spaces are trimmed from the stored cari id; a blank value counts as none,
            // so the member's own linked customer cards are tried instead.
            checkCari = string.IsNullOrWhiteSpace(check.CariId) ? null : check.CariId.TrimEnd();
        }
        if (orderTotal <= 0)
            throw new LoyaltyRedeemException(400, "INVALID_TOTAL", "Sepet tutarı geçersiz.");

        // No ExternalId is sent here, unlike ReserveAsync, so this link only identifies the member
        // behind the token.
        var linkResult = await client.LinkAppMemberAsync(tenantId, new LinkAppMemberDto
        {
            Token = token,
            Source = "maydaypos",
        }, ct);
        ThrowIfFailed(linkResult);
        var member = linkResult.Read<LinkAppMemberResponse>()
            ?? throw new LoyaltyRedeemException(502, "PLATFORM_BAD_RESPONSE", "Platform yanıtı okunamadı.");

        // A customer already on the check wins; otherwise the first active customer card among the
        // member's external ids is used, or null if none matches.
        var customerId = checkCari ?? await ResolveActiveCariAsync(tenantId, member.ExternalIds, ct);
        // The quote gets a one-line basket snapshot of the whole total, using the sale id or, in
        // check mode, the check id as the external sale id.
        var quoteResult = await client.QuoteAsync(tenantId, MinimalSnapshot(req.SaleId?.Trim() ?? req.CheckId!.Trim(), member.MemberId, orderTotal), ct);
        ThrowIfFailed(quoteResult);
        var quote = quoteResult.Read<QuoteResponse>()
            ?? throw new LoyaltyRedeemException(502, "PLATFORM_BAD_RESPONSE", "Platform yanıtı okunamadı.");
        var pointValue = Math.Max(0, quote.PointValueKurus);
        // Points are capped so at least MinPayableKurus stays payable, and integer division rounds
        // down. Example: total 5000, point value 10 and platform max 1000 give min(1000,
        // (5000-100)/10 = 490) = 490 points, a 4900 discount leaving 100. A zero or negative point
        // value yields 0 points.
        var maxPoints = pointValue <= 0 ? 0
            : Math.Max(0, Math.Min(quote.MaxRedeemablePoints, (orderTotal - MinPayableKurus) / pointValue));
        return new LoyaltyRedeemPreparation(member.MemberId, member.FullName, member.MembershipNumber,
            member.Points, customerId, member.Linked, pointValue, maxPoints, maxPoints * pointValue);
    }

    /// <summary>Kasiyer "Puanı Uygula" — kasa bütçesi geçerli; platform indirimi reserve edilir</summary>
    public async Task<LoyaltyRedemptionView> ReserveAsync(AuthenticatedScope scope, LoyaltyRedeemReserveRequest req, CancellationToken ct)
    {
        // Validates target, customer and totals locally, reserves on the platform, then writes
        // local state in one transaction; every local validation failure throws before any
        // platform call.
        var tenantId = scope.TenantId;
        var token = RequireToken(req.Token);
        RequireTarget(req.SaleId, req.CheckId);
        if (req.Points <= 0)
            throw new LoyaltyRedeemException(400, "INVALID_POINTS", "Kullanılacak puan sıfırdan büyük olmalı.");
        var customerId = req.CustomerId?.Trim();
        // A customer is mandatory here even though PrepareAsync may return none.
        if (string.IsNullOrEmpty(customerId))
            throw new LoyaltyRedeemException(400, "CUSTOMER_REQUIRED", "Puan kullanmak için satışa müşteri (cari) bağlanmalı.");

        using var conn = factory.Create();
        conn.Open();
        // The customer must be an active cari of this tenant; its type is not checked here, unlike
        // in ResolveActiveCariAsync.
        if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(1) FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId AND is_active=1",
                new { Id = customerId, TenantId = tenantId }, cancellationToken: ct)) == 0)
            throw new LoyaltyRedeemException(404, "CUSTOMER_NOT_FOUND", "Cari bulunamadı.");

        string? checkId = null;
        string? saleId;
        long orderTotal;
        if (!string.IsNullOrWhiteSpace(req.CheckId))
        {
            // ── ADİSYON hedefi ──
            checkId = req.CheckId.Trim();
            var check = await LoadCheckAsync(conn, tenantId, checkId, ct);
            // Only an Open check can take a points discount.
            if (check.LifecycleStatus != "Open")
                throw new LoyaltyRedeemException(409, "CHECK_NOT_OPEN", "Adisyon açık değil.");
            var held = check.CariId?.TrimEnd();
            // A check with no customer accepts any customer; one with a customer accepts only that
            // same id, compared ordinally after trailing spaces are trimmed.
            if (!string.IsNullOrEmpty(held) && !string.Equals(held, customerId, StringComparison.Ordinal))
                throw new LoyaltyRedeemException(409, "CHECK_CUSTOMER_MISMATCH",
                    "Adisyonda başka bir müşteri seçili; puan o müşterinin carisine bağlı üyeden kullanılabilir.");
            // Points must come before payment: any posted row of kind Payment on the check blocks
            // redemption.
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(1) FROM restaurant_check_payments WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment'",
                    new { CheckId = checkId }, cancellationToken: ct)) > 0)
                throw new LoyaltyRedeemException(409, "CHECK_HAS_PAYMENTS",
                    "Adisyonda ödeme alınmış; puan, ödemeden önce kullanılmalı.");
            var held2 = await FindActiveAsync(conn, tenantId, null, checkId, ct);
            // Reusing the active row's sale id keeps re-application on one check under one
            // external sale id, so the UPDATE in the transaction below marks the older Reserved
            // row Cancelled locally; a first redemption gets a fresh ULID.
            saleId = held2?.SaleId ?? Ulid.NewUlid().ToString();
            // Mevcut puan indirimi GrandTotal'den düşülmüş olduğundan tutara geri eklenir;
            // yeniden uygulamada eski rezervasyon iptal edilir.
            orderTotal = check.GrandTotal + (held2?.DiscountKurus ?? 0);
        }
        else
        {
            // ── SATIŞ hedefi ──
            saleId = req.SaleId!.Trim();
            // In sale mode the client supplies the total, since no sales row exists yet.
            orderTotal = req.OrderTotalKurus;
            if (saleId.Length < 10 || saleId.Length > 64)
                throw new LoyaltyRedeemException(400, "INVALID_SALE_ID", "Satış kimliği geçersiz.");
            // An existing sales row means the sale has already closed, so points can no longer be
            // reserved against it.
            if (await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(1) FROM sales WHERE id=@Id AND tenant_id=@TenantId",
                    new { Id = saleId, TenantId = tenantId }, cancellationToken: ct)) > 0)
                throw new LoyaltyRedeemException(409, "SALE_ALREADY_CLOSED", "Bu satış zaten kapandı.");
        }

        // The total must be strictly above 100 kuruş, so at least one kuruş of discount fits under
        // the cap.
        if (orderTotal <= MinPayableKurus)
            throw new LoyaltyRedeemException(409, "REDEEM_MIN_PAYABLE",
                "Puanla ödemeden sonra en az 1,00 TL ödenecek kalmalı.");

        // Sending the customer id as ExternalId ties the member to this cari on the platform;
        // conflicts come back as rejections such as CUSTOMER_LINKED_TO_OTHER_MEMBER.
        var linkResult = await client.LinkAppMemberAsync(tenantId, new LinkAppMemberDto
        {
            Token = token,
            ExternalId = customerId,
            Source = "maydaypos",
        }, ct);
        ThrowIfFailed(linkResult);
        var memberId = linkResult.Read<LinkAppMemberResponse>()?.MemberId
            ?? throw new LoyaltyRedeemException(502, "PLATFORM_BAD_RESPONSE", "Platform yanıtı okunamadı.");

        // The platform is told the total less MinPayableKurus, so its discount is computed against
        // the part that may be paid with points.
        var reserveResult = await client.ReserveAsync(tenantId, new ReserveDto
        {
            ExternalSaleId = saleId,
            MemberId = memberId,
            RequestedPoints = req.Points.ToString(CultureInfo.InvariantCulture),
            ProofToken = token,
            OrderTotalKurus = orderTotal - MinPayableKurus,
        }, ct);
        ThrowIfFailed(reserveResult);
        var res = reserveResult.Read<ReservationResponse>()
            ?? throw new LoyaltyRedeemException(502, "PLATFORM_BAD_RESPONSE", "Platform yanıtı okunamadı.");
        // The returned discount is checked locally too: it must be positive and at most orderTotal
        // - 100. Example: total 2500 allows 1 to 2400; a 2500 discount is refused and the
        // reservation is cancelled on the platform before throwing.
        if (res.DiscountKurus <= 0 || res.DiscountKurus > orderTotal - MinPayableKurus)
        {
            // The cancel result is not inspected; the exception below is thrown either way.
            await client.CancelAsync(tenantId, new CancelReservationDto { ExternalSaleId = saleId, Reason = "invalid-discount" }, ct);
            throw new LoyaltyRedeemException(502, "PLATFORM_DISCOUNT_INVALID",
                "Platform geçerli bir indirim tutarı dönmedi; puan kullanılamadı.");
        }

        var now = clock.GetUtcNow();
        var redemptionId = Ulid.NewUlid().ToString();
        // Everything from here to Commit is one local transaction, so a failure leaves no partial
        // row or adjustment; the platform reservation made above is outside it.
        using var tx = conn.BeginTransaction();
        // Only one Reserved row per sale is kept: any earlier one for the same sale id is marked
        // Cancelled before the new one is inserted.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_redemptions SET status='Cancelled', updated_at=@Now WHERE tenant_id=@TenantId AND sale_id=@SaleId AND status='Reserved'",
            new { TenantId = tenantId, SaleId = saleId, Now = now }, tx, cancellationToken: ct));
        // The row stores the platform's reserved points and discount rather than req.Points, along
        // with the pre-discount order total and platform reservation id; attempts start at 0 with
        // no retry time.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO loyalty_redemptions (id, tenant_id, sale_id, check_id, member_id, customer_id, points, discount_kurus,
                order_total_kurus, reservation_id, status, user_id, attempts, next_attempt_at, last_error, created_at, updated_at)
            VALUES (@Id, @TenantId, @SaleId, @CheckId, @MemberId, @CustomerId, @Points, @DiscountKurus,
                @OrderTotalKurus, @ReservationId, 'Reserved', @UserId, 0, NULL, NULL, @Now, @Now)
            """,
            new
            {
                Id = redemptionId,
                TenantId = tenantId,
                SaleId = saleId,
                CheckId = checkId,
                MemberId = memberId,
                CustomerId = customerId,
                Points = res.ReservedPoints,
                DiscountKurus = res.DiscountKurus,
                OrderTotalKurus = orderTotal,
                ReservationId = res.Id,
                UserId = scope.UserId,
                Now = now,
            }, tx, cancellationToken: ct));

        if (checkId is not null)
        {
            // Cari adisyona yazılır (boşsa) + indirim adisyon kalemi olarak eklenir.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_checks SET cari_id=@CariId, row_version=row_version+1 WHERE id=@Id AND tenant_id=@TenantId AND cari_id IS NULL",
                new { CariId = customerId, Id = checkId, TenantId = tenantId }, tx, cancellationToken: ct));
            // Önce adisyondaki önceki puan indirimlerini kaldır — ikisi birikmesin.
            await CancelCheckLoyaltyAdjustmentsAsync(conn, tx, scope, checkId, now, ct);
            // client_request_id carries the redemption id; CancelCheckLoyaltyAdjustmentsAsync and
            // ResolveForCheckCloseAsync find points adjustments by matching it against
            // loyalty_redemptions ids.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_adjustments
                 (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
                  requested_by_user_id, authorized_by_user_id, created_at, client_request_id)
                VALUES (@AdjId, @CheckId, NULL, 'Discount', @Amount, NULL, @Reason, @UserId, @UserId, @Now, @RedemptionId)
                """,
                new
                {
                    AdjId = Ulid.NewUlid(now).ToString(),
                    CheckId = checkId,
                    Amount = res.DiscountKurus,
                    Reason = CheckAdjustmentReason,
                    UserId = scope.UserId,
                    Now = now,
                    RedemptionId = redemptionId,
                }, tx, cancellationToken: ct));
            // Totals are recomputed inside the transaction after the old points adjustments are
            // cancelled and the new one is inserted.
            await RestaurantOrderEndpoints.RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);
            await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, scope, checkId,
                "RestaurantCheckAdjustment", redemptionId, "LoyaltyRedeemed", now, ct);
        }
        tx.Commit();
        log.LogInformation("Super APP puanı ayrıldı (satış {SaleId}, {Points} puan, {Discount} kuruş).", saleId, res.ReservedPoints, res.DiscountKurus);
        // The view reports the platform's reserved points and discount, not the requested points.
        return new LoyaltyRedemptionView(redemptionId, saleId, checkId, customerId, res.ReservedPoints, res.DiscountKurus);
    }

    /// <summary>Puan kullanımını iptal et (vazgeç / adisyon iptali)</summary>
    public async Task<bool> CancelAsync(AuthenticatedScope scope, LoyaltyRedeemCancelRequest req, CancellationToken ct)
    {
        // In check mode the local changes commit first and the platform cancel is sent afterwards;
        // in both modes the method returns true once a cancel was attempted, even if
        // SendCancelAsync failed and left the row for ProcessAsync to retry.
        var tenantId = scope.TenantId;
        RequireTarget(req.SaleId, req.CheckId);
        var checkId = req.CheckId?.Trim();
        using var conn = factory.Create();
        conn.Open();
        // Only a Reserved row is found; Applied or Committed redemptions are not cancelled through
        // this method.
        var row = await FindActiveAsync(conn, tenantId, req.SaleId?.Trim(), checkId, ct);
        var now = clock.GetUtcNow();
        if (checkId is not null)
        {
            // Adisyon modunda tüm Super APP puan indirimi adisyondan kaldırılır; bekleyen
            // rezervasyon varsa iptal kuyruğuna alınır.
            var check = await LoadCheckAsync(conn, tenantId, checkId, ct);
            if (check.LifecycleStatus != "Open")
                throw new LoyaltyRedeemException(409, "CHECK_NOT_OPEN", "Adisyon açık değil.");
            int removed;
            using (var tx = conn.BeginTransaction())
            {
                // Removes every live points adjustment on the check, including ones whose
                // redemption is no longer Reserved.
                removed = await CancelCheckLoyaltyAdjustmentsAsync(conn, tx, scope, checkId, now, ct);
                // Totals are recomputed only when something was actually removed.
                if (removed > 0)
                    await RestaurantOrderEndpoints.RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);
                if (row is not null)
                    await SetStatusAsync(conn, tenantId, row.Id, "CancelPending", 0, now, null, ct, tx);
                tx.Commit();
            }
            // With no Reserved row there is nothing to send; the result only says whether any
            // adjustment was removed.
            if (row is null)
                return removed > 0;
        }
        else
        {
            if (row is null) return false;
            // Without a transaction this write stands on its own before the platform call.
            await SetStatusAsync(conn, tenantId, row.Id, "CancelPending", 0, now, null, ct);
        }
        // row is non-null here: the check branch returned when it was null and the sale branch
        // returned false.
        await SendCancelAsync(conn, tenantId, row, ct);
        return true;
    }

    /// <summary>
    /// Returns the newest Reserved redemption for the sale or check as a view, or null; exactly one
    /// of the two ids must be given.
    /// </summary>
    public async Task<LoyaltyRedemptionView?> GetActiveAsync(string tenantId, string? saleId, string? checkId, CancellationToken ct)
    {
        RequireTarget(saleId, checkId);
        using var conn = factory.Create();
        conn.Open();
        var row = await FindActiveAsync(conn, tenantId, saleId?.Trim(), checkId?.Trim(), ct);
        return row is null ? null : new LoyaltyRedemptionView(row.Id, row.SaleId, row.CheckId, row.CustomerId, row.Points, row.DiscountKurus);
    }

    /// <summary>Adisyona yazılmış puan indirimini kapanışta çözer: tam olarak bir Reserved
    /// rezervasyon eşleşmeli — eşleşmezse (bayat/çoklu/müşteri farkı) 409. İndirim yoksa null.</summary>
    public static async Task<LoyaltyRedemptionRow?> ResolveForCheckCloseAsync(IDbConnection conn, IDbTransaction tx,
        string tenantId, string checkId, string? checkCariId, long checkGrandTotal, CancellationToken ct)
    {
        // Static and run on the caller's connection and transaction during check close, so it sees
        // adjustments and rows as that transaction does. Collects the redemption ids of the live
        // points adjustments on the check.
        var adjusted = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT a.client_request_id FROM restaurant_check_adjustments a
             WHERE a.check_id=@CheckId AND a.cancelled_at IS NULL
               AND a.client_request_id IN (SELECT r.id FROM loyalty_redemptions r WHERE r.tenant_id=@TenantId AND r.check_id=@CheckId)
            """, new { CheckId = checkId, TenantId = tenantId }, tx, cancellationToken: ct))).AsList();
        if (adjusted.Count == 0) return null; // puan indirimi yok — normal kapanış
        var row = await conn.QuerySingleOrDefaultAsync<LoyaltyRedemptionRow>(new CommandDefinition(
            SelectColumns + " WHERE tenant_id=@TenantId AND check_id=@CheckId AND status='Reserved' ORDER BY created_at DESC LIMIT 1",
            new { TenantId = tenantId, CheckId = checkId }, tx, cancellationToken: ct));
        // Passes only when there is exactly one live points adjustment and it belongs to the
        // newest Reserved row; a stale adjustment, two adjustments, or a row no longer Reserved
        // all give 409.
        if (row is null || adjusted.Count != 1 || !string.Equals(adjusted[0], row.Id, StringComparison.Ordinal))
            throw new LoyaltyRedeemException(409, "LOYALTY_REDEMPTION_INVALID",
                "Adisyondaki puan indirimi artık geçerli değil; puanı kaldırıp yeniden uygulayın.");
        // Ordinal comparison after trimming trailing spaces from the check's cari; a check with no
        // cari never matches the stored customer.
        if (!string.Equals(row.CustomerId, checkCariId?.TrimEnd(), StringComparison.Ordinal))
            throw new LoyaltyRedeemException(409, "LOYALTY_REDEMPTION_CUSTOMER",
                "Adisyonun müşterisi puanı kullanan müşteriyle aynı olmalı.");
        // Here checkGrandTotal already has the discount subtracted and may equal 100, whereas
        // ReserveAsync required the pre-discount total to exceed 100.
        if (checkGrandTotal < MinPayableKurus)
            throw new LoyaltyRedeemException(409, "LOYALTY_REDEMPTION_EXCEEDS_TOTAL",
                "Puan indirimi sonrası en az 1,00 TL ödenecek kalmalı; puanı kaldırıp yeniden uygulayın.");
        return row;
    }

    /// <summary>
    /// Runs in the caller's transaction: marks the redemption applied and stores its discount on
    /// the sales row, so both land or neither does.
    /// </summary>
    public static async Task MarkAppliedToSaleAsync(IDbConnection conn, IDbTransaction tx,
        LoyaltyRedemptionRow row, string saleId, DateTimeOffset now, CancellationToken ct)
    {
        await MarkAppliedAsync(conn, tx, row.TenantId, row.Id, now, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sales SET loyalty_discount=@Discount WHERE id=@SaleId AND tenant_id=@TenantId",
            new { Discount = row.DiscountKurus, SaleId = saleId, TenantId = row.TenantId }, tx, cancellationToken: ct));
    }

    /// <summary>Satışın uygulanmış (commit-bekleyen) puan kullanımı — iade akışı için</summary>
    public async Task<LoyaltyRedemptionRow?> FindAppliedForSaleAsync(string tenantId, string saleId, CancellationToken ct)
    {
        // Returns the newest Applied or Committed redemption for the sale, or null; Reserved and
        // cancelled rows are ignored.
        using var conn = factory.Create();
        conn.Open();
        return await conn.QuerySingleOrDefaultAsync<LoyaltyRedemptionRow>(new CommandDefinition(
            SelectColumns + " WHERE tenant_id=@TenantId AND sale_id=@SaleId AND status IN ('Applied','Committed') ORDER BY created_at DESC LIMIT 1",
            new { TenantId = tenantId, SaleId = saleId }, cancellationToken: ct));
    }

    /// <summary>
    /// Moves a row to Committed only from Applied; any other status or an unknown id leaves the
    /// table unchanged without error.
    /// </summary>
    public async Task MarkCommittedAsync(string tenantId, string redemptionId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_redemptions SET status='Committed', updated_at=@Now WHERE tenant_id=@TenantId AND id=@Id AND status='Applied'",
            new { TenantId = tenantId, Id = redemptionId, Now = clock.GetUtcNow() }, cancellationToken: ct));
    }

    /// <summary>Vazgeçilen/terk edilen rezervasyon süpürgesi: sahipsizleri Expired yapar, iptal bekleyenlere CANCEL gönderir</summary>
    public async Task<int> ProcessAsync(string tenantId, CancellationToken ct)
    {
        // Runs three steps in order: expires orphaned sale-mode reservations, queues Applied
        // redemptions of cancelled sales, then sends cancels for due CancelPending rows. Both
        // updates run before the due query, so rows queued in step 0b are sent in the same pass.
        // Returns how many cancels succeeded or were rejected.
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // (0) Sahipsiz: 30+ dk'dır Reserved bekleyen ve satışı hiç oluşmamış kullanımlar.
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
            UPDATE loyalty_redemptions SET status='Expired', updated_at=@Now
             WHERE tenant_id=@TenantId AND status='Reserved' AND created_at < {dialect.TimestampFromText("@Cutoff")}
               AND check_id IS NULL
               AND NOT EXISTS (SELECT 1 FROM sales s WHERE s.id = loyalty_redemptions.sale_id AND s.tenant_id = loyalty_redemptions.tenant_id)
            """, new { TenantId = tenantId, Now = now, Cutoff = now - OrphanAfter }, cancellationToken: ct));
        // (0b) Satışı iptal edilmiş ve henüz COMMIT outbox kaydı olmayan Applied kullanımlar iptal kuyruğuna alınır.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE loyalty_redemptions SET status='CancelPending', next_attempt_at=NULL, updated_at=@Now
             WHERE tenant_id=@TenantId AND status='Applied'
               AND EXISTS (SELECT 1 FROM sales s WHERE s.id = loyalty_redemptions.sale_id AND s.tenant_id = loyalty_redemptions.tenant_id AND s.status='Cancelled')
               AND NOT EXISTS (SELECT 1 FROM loyalty_outbox o WHERE o.tenant_id = loyalty_redemptions.tenant_id
                                 AND o.reference_id = loyalty_redemptions.sale_id AND o.command='COMMIT')
            """, new { TenantId = tenantId, Now = now }, cancellationToken: ct));
        // Due rows are those never retried or whose retry time has passed, taken oldest first, at
        // most options.BatchSize per call.
        var due = (await conn.QueryAsync<LoyaltyRedemptionRow>(new CommandDefinition(
            $"""
            {SelectColumns} WHERE tenant_id=@TenantId AND status='CancelPending'
              AND (next_attempt_at IS NULL OR next_attempt_at <= {dialect.TimestampFromText("@Now")})
            ORDER BY created_at LIMIT @Batch
            """, new { TenantId = tenantId, Now = now, Batch = options.BatchSize }, cancellationToken: ct))).AsList();

        var sent = 0;
        foreach (var row in due)
        {
            ct.ThrowIfCancellationRequested();
            // The loop stops at the first cancel that does not reach the platform, leaving the
            // rest for a later pass; a platform rejection counts as sent.
            if (!await SendCancelAsync(conn, tenantId, row, ct)) break;
            sent++;
        }
        return sent;
    }

    /// <summary>
    /// Uses the check id when given, otherwise the sale id; returns only the newest Reserved row,
    /// so earlier Reserved rows for the same target are ignored.
    /// </summary>
    private static Task<LoyaltyRedemptionRow?> FindActiveAsync(IDbConnection conn, string tenantId, string? saleId, string? checkId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<LoyaltyRedemptionRow>(new CommandDefinition(checkId is not null
                ? SelectColumns + " WHERE tenant_id=@TenantId AND check_id=@CheckId AND status='Reserved' ORDER BY created_at DESC LIMIT 1"
                : SelectColumns + " WHERE tenant_id=@TenantId AND sale_id=@SaleId AND status='Reserved' ORDER BY created_at DESC LIMIT 1",
            new { TenantId = tenantId, SaleId = saleId, CheckId = checkId }, cancellationToken: ct));

    /// <summary>
    /// Receives the check columns read by LoadCheckAsync through SQL aliases.
    /// </summary>
    private sealed class CheckRow
    {
        public string LifecycleStatus { get; set; } = "";
        public string? CariId { get; set; }
        public long GrandTotal { get; set; }
    }

    /// <summary>
    /// Throws a 404 LoyaltyRedeemException when the check does not exist for this tenant.
    /// </summary>
    private static async Task<CheckRow> LoadCheckAsync(IDbConnection conn, string tenantId, string checkId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<CheckRow>(new CommandDefinition(
               "SELECT lifecycle_status AS LifecycleStatus, cari_id AS CariId, grand_total AS GrandTotal FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId",
               new { Id = checkId, TenantId = tenantId }, cancellationToken: ct))
           ?? throw new LoyaltyRedeemException(404, "CHECK_NOT_FOUND", "Adisyon bulunamadı.");

    /// <summary>Adisyondaki henüz iptal edilmemiş Super APP puan indirimlerini iptal eder (client_request_id ile).</summary>
    private static async Task<int> CancelCheckLoyaltyAdjustmentsAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string checkId, DateTimeOffset now, CancellationToken ct)
    {
        // Matches adjustments via client_request_id against any redemption on this check
        // regardless of its status, so live adjustments of already-cancelled redemptions are
        // removed too.
        var ids = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT a.id FROM restaurant_check_adjustments a
             WHERE a.check_id=@CheckId AND a.cancelled_at IS NULL
               AND a.client_request_id IN (SELECT r.id FROM loyalty_redemptions r WHERE r.tenant_id=@TenantId AND r.check_id=@CheckId)
            """, new { CheckId = checkId, TenantId = scope.TenantId }, tx, cancellationToken: ct))).AsList();
        if (ids.Count == 0) return 0;
        // The cancelled_at IS NULL guard keeps an already-cancelled adjustment's timestamp; Dapper
        // expands @Ids into the list of ids.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_check_adjustments SET cancelled_at=@Now WHERE id IN @Ids AND cancelled_at IS NULL",
            new { Ids = ids, Now = now }, tx, cancellationToken: ct));
        // One change-log entry is written per cancelled adjustment, inside the same transaction.
        foreach (var id in ids)
            await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckAdjustment", id,
                "AdjustmentCancelled", now, ct);
        // Returns the number of adjustments found, which callers use to decide whether totals need
        // recomputing.
        return ids.Count;
    }

    /// <summary>
    /// Sends one platform cancel and records the outcome; returns true when the row became
    /// Cancelled, false when a retry was scheduled or the row expired.
    /// </summary>
    private async Task<bool> SendCancelAsync(IDbConnection conn, string tenantId, LoyaltyRedemptionRow row, CancellationToken ct)
    {
        var result = await client.CancelAsync(tenantId, new CancelReservationDto { ExternalSaleId = row.SaleId, Reason = "pos-cancel" }, ct);
        var now = clock.GetUtcNow();
        // A rejection is final as well: the row closes as Cancelled, keeping the platform's code
        // and message as last_error.
        if (result.Status is LoyaltyStatus.Ok or LoyaltyStatus.Rejected)
        {
            await SetStatusAsync(conn, tenantId, row.Id, "Cancelled", row.Attempts + 1, null,
                result.Status == LoyaltyStatus.Rejected ? $"{result.ErrorCode}: {result.ErrorMessage}" : null, ct);
            return true;
        }
        var attempts = row.Attempts + 1;
        // The delay doubles per attempt, capped by MaxBackoffSeconds, with the exponent stopping
        // at 16. Example: base 5 s and attempt 3 give 5 × 2^3 = 40 s; with a 300 s cap, attempt 7
        // gives 640 and waits 300 s.
        var backoff = TimeSpan.FromSeconds(Math.Min(options.MaxBackoffSeconds, options.BaseBackoffSeconds * Math.Pow(2, Math.Min(attempts, 16))));
        // Once attempts reach MaxAttempts the row becomes Expired and ProcessAsync no longer picks
        // it up.
        var status = attempts >= options.MaxAttempts ? "Expired" : "CancelPending";
        await SetStatusAsync(conn, tenantId, row.Id, status, attempts, now + backoff, result.ErrorMessage, ct);
        return false;
    }

    /// <summary>
    /// Overwrites status, attempt count, retry time and error together, with updated_at from the
    /// clock; errors over 900 characters keep their first 900. The optional transaction lets
    /// CancelAsync include this write in its own.
    /// </summary>
    private Task SetStatusAsync(IDbConnection conn, string tenantId, string id, string status, long attempts,
        DateTimeOffset? next, string? error, CancellationToken ct, IDbTransaction? tx = null)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE loyalty_redemptions SET status=@Status, attempts=@Attempts, next_attempt_at=@Next, last_error=@Error, updated_at=@Now WHERE tenant_id=@TenantId AND id=@Id",
            new { Status = status, Attempts = attempts, Next = next, Error = error is null ? null : error.Length > 900 ? error[..900] : error, Now = clock.GetUtcNow(), TenantId = tenantId, Id = id }, tx, cancellationToken: ct));

    /// <summary>Üyenin bağlı olduğu cari kartlardan ilk aktif müşteri kartını çözer.</summary>
    public async Task<string?> ResolveActiveCariAsync(string tenantId, IEnumerable<string>? candidates, CancellationToken ct)
    {
        // Null or blank candidates are dropped; an empty list returns null without querying.
        var ids = (candidates ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).ToArray() ?? [];
        if (ids.Length == 0) return null;
        using var conn = factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM cari_hesap WHERE tenant_id=@TenantId AND is_active=1 AND tip IN ('musteri','her_ikisi') AND id IN @Ids",
            new { TenantId = tenantId, Ids = ids }, cancellationToken: ct));
        // Stored ids are trimmed of trailing spaces before matching, and the candidates' own order
        // picks the winner. Example: candidates [A, B] with only B an active musteri or her_ikisi
        // card returns B.
        var active = rows.Select(id => id.TrimEnd()).ToHashSet(StringComparer.Ordinal);
        return ids.FirstOrDefault(active.Contains);
    }

    /// <summary>
    /// Builds a quote request that prices the whole order as one basket line with no discount or
    /// tax.
    /// </summary>
    private static QuoteRequestDto MinimalSnapshot(string saleId, string memberId, long totalKurus) => new()
    {
        ExternalSaleId = saleId,
        MemberId = memberId,
        Timestamp = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
        Currency = "TRY",
        GrossTotalKurus = totalKurus,
        DiscountTotalKurus = 0,
        NetTotalKurus = totalKurus,
        TaxTotalKurus = 0,
        Lines =
        [
            new SaleLineSnapshotDoc
            {
                ExternalLineId = "basket",
                Sku = "basket",
                ProductName = "Sepet",
                Quantity = 1000,
                Unit = "ADET",
                UnitPriceKurus = totalKurus,
                GrossKurus = totalKurus,
                DiscountKurus = 0,
                NetKurus = totalKurus,
                TaxRateBp = 0,
            },
        ],
    };

    /// <summary>
    /// Trims and checks the scanned token: empty gives TOKEN_REQUIRED, the earn-only prefix gives
    /// WALLET_CARD_EARN_ONLY, and more than 2000 characters gives INVALID_SCAN_TOKEN.
    /// </summary>
    private static string RequireToken(string? token)
    {
        var t = token?.Trim();
        if (string.IsNullOrEmpty(t)) throw new LoyaltyRedeemException(400, "TOKEN_REQUIRED", "Karekod okunamadı.");
        if (t.StartsWith("mdy_", StringComparison.Ordinal))
            throw new LoyaltyRedeemException(400, "WALLET_CARD_EARN_ONLY", KasiyerMesaji("WALLET_CARD_EARN_ONLY", null));
        // Aşırı uzun token platforma iletilmez.
        if (t.Length > 2_000)
            throw new LoyaltyRedeemException(400, "INVALID_SCAN_TOKEN", "Karekod geçersiz.");
        return t;
    }

    /// <summary>
    /// Exactly one of the sale and check ids must be non-blank; both given or both blank throws
    /// TARGET_REQUIRED.
    /// </summary>
    private static void RequireTarget(string? saleId, string? checkId)
    {
        if (string.IsNullOrWhiteSpace(saleId) == string.IsNullOrWhiteSpace(checkId))
            throw new LoyaltyRedeemException(400, "TARGET_REQUIRED", "Satış ya da adisyon kimliği (yalnız biri) gerekli.");
    }

    /// <summary>
    /// Turns a failed platform result into a LoyaltyRedeemException: NotConfigured becomes 409, a
    /// rejection keeps a 404 or 409 status and otherwise uses 400, and any other failure becomes
    /// 503.
    /// </summary>
    private static void ThrowIfFailed(LoyaltyResult r)
    {
        if (r.IsOk) return;
        // Rejections carry the platform code (or REJECTED) with a translated message: known codes
        // map to fixed texts, any code containing INSUFFICIENT maps to the low-balance text, and
        // anything else falls back to the platform's own message.
        throw r.Status switch
        {
            LoyaltyStatus.NotConfigured => new LoyaltyRedeemException(409, "NOT_CONFIGURED", "Super APP bağlantısı kapalı."),
            LoyaltyStatus.Rejected => new LoyaltyRedeemException(r.HttpStatus is 404 or 409 ? r.HttpStatus : 400,
                r.ErrorCode ?? "REJECTED", KasiyerMesaji(r.ErrorCode, r.ErrorMessage)),
            _ => new LoyaltyRedeemException(503, "UNAVAILABLE", "Puan şu an kullanılamıyor (Super APP'e ulaşılamadı); satışa puansız devam edin."),
        };
    }

    /// <summary>Platform hata kodlarının kasiyere gösterilen net TR karşılıkları — eşleşmeyen kod ham hatayla geçer.</summary>
    internal static string KasiyerMesaji(string? code, string? platformMessage) => code switch
    {
        "REDEEM_PROOF_REQUIRED" => "Müşteri uygulamada Öde / Karekod ekranını açmalı ve karekod okutulmalı.",
        "REDEEM_VERIFICATION_REQUIRED" => "Müşteri karekodu uygulamada PIN'ini girerek açmalı.",
        "SCAN_TOKEN_EXPIRED" => "Karekodun süresi doldu; müşteriden yenilemesini isteyip yeniden okutun.",
        "INVALID_SCAN_TOKEN" => "Karekod geçersiz; yeniden okutun.",
        "PROOF_MEMBER_MISMATCH" => "Karekod bu müşteriye ait değil.",
        "WALLET_CARD_EARN_ONLY" => "Wallet kartı puan kazandırır, harcatmaz. Müşteri uygulamada Öde / Karekod ekranını PIN ile açmalı.",
        "TENANT_MISMATCH" => "Bu karekod başka bir işletmeye ait.",
        "REDEEM_EXCEEDS_TOTAL" => "Puan indirimi sepet tutarını aşıyor (en az 1,00 TL ödenecek kalmalı).",
        "REDEEM_NOT_CONFIGURED" => "Bu işletmede puanın TL değeri tanımlı değil (Super APP paneli → program).",
        "CUSTOMER_LINKED_TO_OTHER_MEMBER" or "IDENTITY_CONFLICT" => "Bu cari başka bir Super APP üyesine bağlı.",
        _ when code is not null && code.Contains("INSUFFICIENT", StringComparison.Ordinal) => "Müşterinin puanı yetersiz.",
        _ => platformMessage ?? "Puan kullanılamadı.",
    };
}
