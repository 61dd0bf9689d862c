/*
 * Records and cancels payments on an open restaurant check, each request running in its own
 * serializable transaction. Both operation methods follow the same path: look up a cached result
 * for the client request id and request hash, load and validate the check, write the payment
 * change, recompute totals, write a change log entry, load the check detail, store that detail as
 * the operation result, and commit. Adding a payment first validates unsent kitchen lines, card
 * routing, per-line allocations, the credit customer and credit limit, and the ikram person limit.
 * Cancelling verifies manager credentials before the transaction starts, then hands the
 * transactional work to RunCheckMutationAsync.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Sales;
using Npgsql;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Every validation failure exits through Rollback with an error result before anything is
    /// written. The payment row, its allocations, the totals and the log are written only after all
    /// checks pass. A null creditLimitApproverId means an over-limit credit payment is refused. A
    /// non-null one is recorded on the payment only when the limit is actually exceeded.
    /// </summary>
    static async Task<IResult> AddPaymentOnceAsync(
        string id,
        AddRestaurantCheckPaymentRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        bool cardCollectedExternally,
        string? creditLimitApproverId,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // One timestamp is taken per request, so the payment row, its allocation rows, their ULIDs
        // and the change log all share the same instant.
        var now = clock.GetUtcNow();
        // The same hash goes to the cache lookup and to StoreOperationResultAsync, which ties the
        // stored result to this exact request body as well as to its client request id.
        var requestHash = HashRequest(request);
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation matters here because the allocation and credit checks read sums
        // and then insert based on them. Two concurrent payments cannot both pass against the same
        // totals.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

        try
        {
            // A replayed request returns the earlier result. Committing is harmless on this path
            // because nothing has been written yet.
            var cached = await TryGetCachedResultAsync(conn, tx, scope, "ADD_PAYMENT", request.ClientRequestId, requestHash, ct);
            if (cached is not null)
            {
                tx.Commit();
                return cached;
            }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null)
                return Rollback(tx, NotFound());
            // Only checks whose lifecycle status is exactly "Open" accept payments.
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // Counts non-voided lines that have not yet been sent to the kitchen (kitchen_status
            // still 'Pending').
            var pendingLines = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided AND kitchen_status='Pending'",
                new { CheckId = id },
                transaction: tx,
                cancellationToken: ct));

            if (pendingLines > 0)
            {
                // If the branch has no settings row, the scalar is null and GetValueOrDefault
                // turns it into 0. Payment is then refused whenever unsent lines exist.
                var allowUnsent = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT " + dialect.BoolAsInt("allow_close_with_unsent_lines") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                    new { BranchId = scope.BranchId },
                    transaction: tx,
                    cancellationToken: ct));
                if (allowUnsent.GetValueOrDefault() == 0)
                    return Rollback(tx, Invalid("Kaydedilmemiş ürün var. Önce \"Sipariş Kaydet\" ile mutfağa gönderin, sonra ödeme alın.", "UNSENT_LINES"));
            }

            // Routing applies only to CARD payments that arrived from the waiter LAN (the item key
            // is present) and not from a handheld with its own fiscal device. Even then, it
            // applies only when the branch has a cloud device. In that case the request is refused
            // and the check stays open.
            var handheldOwnDevice = await IsHandheldWithOwnFiscalDeviceAsync(user, http, conn, tx, scope, ct);
            var routeToCloud = http.Items.ContainsKey(WaiterLanOriginItemKey) && request.Method == "CARD" && !handheldOwnDevice;
            if (routeToCloud)
                routeToCloud = await HasRestaurantCloudDeviceAsync(conn, tx, scope, ct);
            if (routeToCloud)
                return Rollback(tx, Invalid("Kartlı tahsilat garson Hugin cihazından yapılmalıdır. Adisyon açık bırakıldı; lütfen garson kart cihazından bu adisyonu seçip tahsil edin.", "ROUTED_TO_CLOUD"));

            var allocations = request.Allocations;
            // Allocations are optional. A null or empty list skips all per-line validation and all
            // allocation inserts.
            if (allocations is { Count: > 0 })
            {
                // The allocated amounts must add up exactly to AppliedAmount. For example, 1500 +
                // 2500 matches an applied amount of 4000, while 1500 + 2499 is rejected.
                if (allocations.Sum(a => a.Amount) != request.AppliedAmount)
                    return Rollback(tx, Invalid("Ürün bazlı ödeme dağılımı ödenen tutarla eşleşmiyor.", "ALLOCATION_AMOUNT_MISMATCH"));

                // A null Quantity passes this test, because a lifted comparison with null is
                // false. Such allocations count as zero quantity further down.
                if (allocations.Any(a => a.Quantity <= 0))
                    return Rollback(tx, Invalid("Ödeme dağılımındaki miktar sıfırdan büyük olmalı.", "ALLOCATION_QUANTITY_INVALID"));

                // Allocations are grouped by line so that several entries for the same line are
                // checked together against that line's amount and quantity limits.
                foreach (var group in allocations.GroupBy(a => a.CheckLineId))
                {
                    // The line must belong to this check and must not be voided. A null scalar
                    // covers both a missing line and a voided one.
                    var lineTotal = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                        "SELECT line_total FROM restaurant_check_lines WHERE id=@Id AND check_id=@CheckId AND NOT is_voided",
                        new { Id = group.Key, CheckId = id },
                        transaction: tx,
                        cancellationToken: ct));
                    if (lineTotal is null)
                        return Rollback(tx, Invalid("Ödeme dağılımındaki bir satır bulunamadı veya iptal edilmiş.", "ALLOCATION_LINE_NOT_FOUND"));

                    // Only Posted payments count. The share held by a cancelled payment becomes
                    // available again for new allocations.
                    var alreadyAllocated = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        """
                        SELECT COALESCE(SUM(a.allocated_amount),0)
                          FROM restaurant_payment_allocations a
                          JOIN restaurant_check_payments p ON p.id = a.check_payment_id
                         WHERE a.check_line_id=@LineId AND p.status='Posted'
                        """,
                        new { LineId = group.Key },
                        transaction: tx,
                        cancellationToken: ct));

                    var groupAmount = group.Sum(a => a.Amount);
                    // Example: line_total 5000, already allocated 3000, and this request allocates
                    // 2500. Since 5500 > 5000, the request is rejected. Exactly 5000 would pass.
                    if (alreadyAllocated + groupAmount > lineTotal)
                        return Rollback(tx, Invalid("Ödeme dağılımı satır toplamını aşıyor.", "ALLOCATION_EXCEEDS_LINE_TOTAL"));

                    // The quantity check runs only when at least one allocation for the line
                    // carries a quantity. Null quantities add zero to the sum.
                    var newQuantityForLine = group.Sum(a => a.Quantity.GetValueOrDefault());
                    if (newQuantityForLine > 0)
                    {
                        var lineQuantity = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                            "SELECT quantity FROM restaurant_check_lines WHERE id=@Id AND check_id=@CheckId",
                            new { Id = group.Key, CheckId = id },
                            transaction: tx,
                            cancellationToken: ct));

                        var allocatedQuantity = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                            """
                            SELECT CAST(COALESCE(SUM(a.quantity),0) AS BIGINT)
                              FROM restaurant_payment_allocations a
                              JOIN restaurant_check_payments p ON p.id = a.check_payment_id
                             WHERE a.check_line_id=@LineId AND p.status='Posted'
                            """,
                            new { LineId = group.Key },
                            transaction: tx,
                            cancellationToken: ct));

                        // Example: line quantity 4, 3 units already paid by Posted payments, and 2
                        // requested. Since 5 > 4, the request is rejected.
                        if (allocatedQuantity + newQuantityForLine > lineQuantity)
                            return Rollback(tx, Invalid("Ödeme dağılımı satır miktarını aşıyor.", "ALLOCATION_EXCEEDS_LINE_QUANTITY"));
                    }
                }
            }

            string? creditCustomerId = null;
            if (request.Method == "CREDIT")
            {
                // The customer comes from the request when it has a value after NormalizeOptional.
                // Otherwise the check's own cari_id is used.
                creditCustomerId = NormalizeOptional(request.CustomerId) ?? check.cari_id;
                if (creditCustomerId is null)
                {
                    // With no cari available, the code falls back to the phone number snapshot
                    // stored on the check. Without that snapshot, a credit payment cannot proceed.
                    if (check.customer_phone_snapshot is null)
                        return Rollback(tx, Invalid("Veresiye için cari seçilmelidir.", "CREDIT_REQUIRES_CUSTOMER"));

                    // The check's existing customer_id is preferred. Only when it is null is a
                    // customer resolved or created from the phone snapshot, using the "PACKAGE"
                    // source value.
                    var customerId = check.customer_id
                        ?? await CustomerResolver.ResolveOrCreateByPhoneAsync(
                            conn, tx, scope.TenantId, check.customer_phone_snapshot, check.customer_name_snapshot, "PACKAGE", now, ct);

                    // When a customer id was obtained, a cari linked to that customer is ensured.
                    // Otherwise an unlinked cari is created from the name, phone and address
                    // snapshots.
                    creditCustomerId = customerId is not null
                        ? await CustomerCariBridge.EnsureCariForCustomerAsync(
                            conn, tx, dialect, scope, customerId, check.delivery_address_snapshot, now, ct)
                        : await CustomerCariBridge.CreateUnlinkedCariAsync(
                            conn, tx, dialect, scope, check.customer_name_snapshot, check.customer_phone_snapshot,
                            check.delivery_address_snapshot, now, ct);

                    // The resolved cari is written back to the check, so later credit payments on
                    // this check find it through cari_id. COALESCE keeps the existing customer_id
                    // when none was resolved, and row_version is bumped.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE restaurant_checks SET cari_id=@CariId, customer_id=COALESCE(@CustomerId, customer_id), row_version=row_version+1 WHERE id=@Id",
                        new { CariId = creditCustomerId, CustomerId = customerId, Id = id },
                        transaction: tx,
                        cancellationToken: ct));
                }
            }

            string? creditLimitApprovedBy = null;
            if (request.Method == "CREDIT" && creditCustomerId is not null)
            {
                // is_active is read through the dialect as an integer, so 0 means inactive on
                // every database the dialect supports.
                var cari = await conn.QuerySingleOrDefaultAsync<CreditCariRow>(new CommandDefinition(
                    "SELECT " + dialect.BoolAsInt("is_active") + " AS is_active, credit_limit_kurus FROM cari_hesap WHERE tenant_id=@TenantId AND id=@Id",
                    new { TenantId = scope.TenantId, Id = creditCustomerId },
                    transaction: tx,
                    cancellationToken: ct));
                if (cari is null)
                    return Rollback(tx, Invalid("Seçilen cari bulunamadı.", "CARI_NOT_FOUND"));
                if (cari.is_active == 0)
                    return Rollback(tx, Invalid("Seçilen cari pasif.", "CUSTOMER_INACTIVE"));

                // A null credit limit means the cari has no limit, and the balance query is
                // skipped entirely.
                if (cari.credit_limit_kurus is long creditLimit)
                {
                    var balance = await CariLedger.GetBakiyeKurusAsync(conn, tx, creditCustomerId, ct);
                    // Adds up the applied amounts of Posted CREDIT payments on checks that are
                    // still Open, for this tenant and this customer. These are added to the ledger
                    // balance in the comparison below.
                    var openCredit = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                        "SELECT " + dialect.AsLong("COALESCE(SUM(p.applied_amount),0)") + """

                          FROM restaurant_check_payments p
                          JOIN restaurant_checks c ON c.id = p.check_id
                         WHERE c.tenant_id=@TenantId AND c.lifecycle_status='Open'
                           AND p.status='Posted' AND p.payment_kind='Payment' AND p.method='CREDIT' AND p.customer_id=@Id
                        """,
                        new { TenantId = scope.TenantId, Id = creditCustomerId },
                        transaction: tx,
                        cancellationToken: ct));

                    // Example: limit 100000, balance 60000, open credit 30000, and this payment
                    // 15000. Since 105000 > 100000, an approver is required. A total of exactly
                    // 100000 passes.
                    if (balance + openCredit + request.AppliedAmount > creditLimit)
                    {
                        if (creditLimitApproverId is null)
                            return Rollback(tx, Invalid("Bu cari için kredi limiti aşılıyor. Yönetici onayı gerekir.", "CREDIT_LIMIT_EXCEEDED"));
                        creditLimitApprovedBy = creditLimitApproverId;
                    }
                }
            }

            // The flag is 1 for CARD payments when the caller reports external collection, or when
            // the request came from the waiter LAN without an own fiscal device. After the routing
            // check above, that second case is reached only when the branch has no cloud device.
            var externallyCollected = request.Method == "CARD"
                && (cardCollectedExternally || (http.Items.ContainsKey(WaiterLanOriginItemKey) && !handheldOwnDevice))
                ? 1
                : 0;

            (string, string)? odenmezKisi = null;
            // An ikram payment must name a person that ResolveActiveAsync can resolve. Item1 is
            // stored as the person's id and Item2 as the person's name.
            if (request.Method == "IKRAM")
            {
                odenmezKisi = await OdenmezKisiEndpointRouteBuilderExtensions.ResolveActiveAsync(
                    conn, tx, scope.TenantId, request.OdenmezKisiId, ct);
                if (odenmezKisi is null)
                    return Rollback(tx, Invalid("Ödenmez için tanımlı bir kişi seçilmelidir.", "ODENMEZ_KISI_REQUIRED"));
            }

            // The payment id is created before the ikram limit check so that the exceeded-limit
            // audit can reference the payment that is about to be inserted.
            var paymentId = Ulid.NewUlid(now);

            if (odenmezKisi is { } kisi)
            {
                var limit = await OdenmezLimit.CheckAsync(
                    conn, tx, dialect, scope.TenantId, scope.BranchId, kisi.Item1, request.AppliedAmount, now, ct);
                // A blocking limit refuses the payment. A limit that is exceeded but not blocking
                // only writes an audit record and lets the payment continue.
                if (limit.Blocks)
                    return Rollback(tx, Invalid(OdenmezLimit.ExceededMessage(kisi.Item2, limit), "ODENMEZ_LIMIT_EXCEEDED"));
                if (limit.Exceeded)
                    await OdenmezLimit.WriteExceededAuditAsync(
                        conn, tx, dialect, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId,
                        "RestaurantCheckPayment", paymentId, kisi.Item1, kisi.Item2, limit, now, ct);
            }

            // The row is inserted with payment_kind 'Payment' and row_version 1. customer_id is
            // filled only for credit payments, and the approver column is filled only when the
            // credit limit was exceeded and approved.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_payments
                 (id, tenant_id, branch_id, check_id, payment_kind, method, tendered_amount, applied_amount,
                  change_amount, customer_id, received_by_user_id, reference, note, received_at,
                  client_request_id, row_version, externally_collected, odenmez_kisi_id, odenmez_kisi_adi,
                  credit_limit_approved_by_user_id, payment_method_kod)
                VALUES
                 (@Id, @TenantId, @BranchId, @CheckId, 'Payment', @Method, @TenderedAmount, @AppliedAmount,
                  @ChangeAmount, @CustomerId, @UserId, @Reference, @Note, @Now, @ClientRequestId, 1, @ExternallyCollected,
                  @OdenmezKisiId, @OdenmezKisiAdi, @CreditLimitApprovedBy, @PaymentMethodKod)
                """,
                new
                {
                    Id = paymentId,
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                    CheckId = id,
                    Method = request.Method,
                    TenderedAmount = request.TenderedAmount,
                    AppliedAmount = request.AppliedAmount,
                    ChangeAmount = request.ChangeAmount,
                    CustomerId = creditCustomerId,
                    UserId = scope.UserId,
                    Reference = NormalizeOptional(request.Reference),
                    Note = NormalizeOptional(request.Note),
                    Now = now,
                    ClientRequestId = request.ClientRequestId,
                    ExternallyCollected = externallyCollected,
                    OdenmezKisiId = odenmezKisi?.Item1,
                    OdenmezKisiAdi = odenmezKisi?.Item2,
                    CreditLimitApprovedBy = creditLimitApprovedBy,
                    PaymentMethodKod = NormalizeOptional(request.PaymentMethodKod)
                },
                transaction: tx,
                cancellationToken: ct));

            if (request.Allocations is { Count: > 0 } toInsert)
            {
                // Each allocation gets its own ULID built from the shared timestamp and points at
                // the new payment id.
                foreach (var allocation in toInsert)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO restaurant_payment_allocations
                         (id, check_payment_id, check_line_id, quantity, allocated_amount, created_at)
                        VALUES (@Id, @PaymentId, @CheckLineId, @Quantity, @Amount, @Now)
                        """,
                        new
                        {
                            Id = Ulid.NewUlid(now),
                            PaymentId = paymentId,
                            CheckLineId = allocation.CheckLineId,
                            Quantity = allocation.Quantity,
                            Amount = allocation.Amount,
                            Now = now
                        },
                        transaction: tx,
                        cancellationToken: ct));
                }
            }

            // Totals are recomputed after the inserts, so they include this payment.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckPayment", paymentId, "PaymentAdded", now, ct);

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            IResult result = Results.Ok(detail);
            // The returned detail is stored under "ADD_PAYMENT" with the client request id and
            // hash. A retried request then gets this same detail from TryGetCachedResultAsync.
            await StoreOperationResultAsync(conn, tx, scope, "ADD_PAYMENT", request.ClientRequestId, paymentId, requestHash, detail, ct);

            tx.Commit();
            return result;
        }
        catch
        {
            // Any exception rolls the transaction back and is rethrown. Validation failures have
            // already rolled back through Rollback.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Managers can approve, and so can any principal holding the explicit credit-limit-exceed
    /// permission.
    /// </summary>
    static bool CanApproveCreditLimit(ClaimsPrincipal principal) =>
        Permissions.IsManager(principal) || Permissions.Has(principal, "cari.credit_limit.exceed_approve");

    /// <summary>
    /// The reason is required before any database or authentication work happens. Manager
    /// credentials are verified here, outside the check transaction.
    /// </summary>
    static async Task<IResult> CancelPaymentAsync(
        string id,
        string paymentId,
        CancelRestaurantCheckPaymentRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthService auth,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Reason))
            return Invalid("İptal nedeni zorunludur.");

        // Yönetici olmayan çağıran için yönetici kullanıcı adı/şifresi ile
        // verilen onay kabul edilir.
        string? authorizedByUserId = null;
        var callerIsManager = Permissions.IsManager(user);
        // Credentials are checked only when the caller is not a manager and has supplied an
        // approval. Bad credentials return 401. Valid credentials for a non-manager return 403.
        if (!callerIsManager && request.ManagerApproval is not null)
        {
            var approverUser = await auth.AuthenticateAsync(
                new LoginRequest(request.ManagerApproval.Username, request.ManagerApproval.Password),
                new LoginAuditContext(http.Connection.RemoteIpAddress?.ToString(), http.TraceIdentifier,
                    request.ManagerApproval.Username), ct);
            if (approverUser is null)
                return Results.Json(
                    new { error = "Yönetici kullanıcı adı veya şifresi hatalı.", code = "MANAGER_APPROVAL_INVALID_CREDENTIALS" },
                    statusCode: StatusCodes.Status401Unauthorized);
            if (!Permissions.IsManager(approverUser.CreatePrincipal()))
                return Results.Json(
                    new { error = "Bu kullanıcının onaylama yetkisi yok.", code = "MANAGER_APPROVAL_INSUFFICIENT_PERMISSION" },
                    statusCode: StatusCodes.Status403Forbidden);
            authorizedByUserId = approverUser.UserId;
        }

        // The check id is passed to RunCheckMutationAsync together with a delegate for the
        // transactional work. The manager flag and the approver id computed above travel into that
        // work unchanged.
        return await RunCheckMutationAsync(http, [id], () => CancelPaymentOnceAsync(
            id, paymentId, request, user, factory, dialect, clock, callerIsManager, authorizedByUserId, ct), ct);
    }

    /// <summary>
    /// Runs in a serializable transaction and follows the same cache, validate, write, recompute,
    /// log, and store sequence as adding a payment.
    /// </summary>
    static async Task<IResult> CancelPaymentOnceAsync(
        string id,
        string paymentId,
        CancelRestaurantCheckPaymentRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        bool callerIsManager,
        string? authorizedByUserId,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var requestHash = HashRequest(request);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);

        try
        {
            var cached = await TryGetCachedResultAsync(conn, tx, scope, "CANCEL_PAYMENT", request.ClientRequestId, requestHash, ct);
            if (cached is not null)
            {
                tx.Commit();
                return cached;
            }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null)
                return Rollback(tx, NotFound());
            // Closed checks are refused with CHECK_NOT_OPEN. The message points to the sale refund
            // flow instead.
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Kapanmış adisyonun ödemesi buradan iptal edilemez; satış iade akışını kullanın.", "CHECK_NOT_OPEN"));

            // The payment is looked up by both its id and the check id, so a payment belonging to
            // another check is reported as not found.
            var payment = await conn.QuerySingleOrDefaultAsync<PaymentForCancelRow>(new CommandDefinition(
                "SELECT id, method, status, payment_kind, applied_amount, partial_sale_id FROM restaurant_check_payments WHERE id=@Id AND check_id=@CheckId",
                new { Id = paymentId, CheckId = id },
                transaction: tx,
                cancellationToken: ct));

            if (payment is null)
                return Rollback(tx, NotFound());

            // A payment that is no longer Posted is treated as already handled. The current check
            // detail is returned with 200, and no change is written and no operation result is
            // stored.
            if (payment.status != "Posted")
            {
                var alreadyCancelled = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Results.Ok(alreadyCancelled);
            }

            // A payment tied to a partial sale has already been fiscalized, so it is refused with
            // 409 instead of being cancelled.
            if (payment.partial_sale_id is not null)
                return Rollback(tx, Results.Json(
                    new
                    {
                        error = "Bu ödemenin mali fişi kesildi; buradan iptal edilemez. Adisyon kapandıktan sonra Satışlar ekranından iade edebilirsiniz.",
                        code = "PAYMENT_FISCALIZED"
                    },
                    statusCode: StatusCodes.Status409Conflict));

        // Yönetici olmayan çağıran, yönetici onayı olmadan ödeme iptal edemez.
            if (!callerIsManager && authorizedByUserId is null)
                return Rollback(tx, Results.Json(
                    new { error = "Ödeme iptali için yönetici onayı gerekir.", code = "MANAGER_APPROVAL_REQUIRED" },
                    statusCode: StatusCodes.Status403Forbidden));

            // The status='Posted' guard prevents a second cancellation from overwriting the first.
            // COALESCE keeps any existing authorizer when no approver was supplied, and the reason
            // is stored trimmed.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_check_payments
                   SET status='Cancelled', cancelled_at=@Now, cancelled_by_user_id=@UserId,
                       cancellation_reason=@Reason, authorized_by_user_id=COALESCE(@AuthorizedByUserId, authorized_by_user_id),
                       row_version=row_version+1
                 WHERE id=@Id AND status='Posted'
                """,
                new { Id = paymentId, Now = now, UserId = scope.UserId, Reason = request.Reason.Trim(), AuthorizedByUserId = authorizedByUserId },
                transaction: tx,
                cancellationToken: ct));

            // Totals are recomputed after cancellation so the cancelled amount no longer counts as
            // paid.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckPayment", paymentId, "PaymentCancelled", now, ct);

            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            IResult result = Results.Ok(detail);
            // The detail is stored under "CANCEL_PAYMENT", so a retried cancel request with the
            // same id and body returns this result.
            await StoreOperationResultAsync(conn, tx, scope, "CANCEL_PAYMENT", request.ClientRequestId, paymentId, requestHash, detail, ct);

            tx.Commit();
            return result;
        }
        catch
        {
            // Rolls back on any exception and rethrows, so the caller sees the original error.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }
}
