/*
 * Handles line changes on an open restaurant check: setting a line's course number, adding a
 * product line, and the approval checks and entry point for voiding a line. Each mutation passes
 * its check id and a per-attempt delegate to RunCheckMutationAsync. The delegate (the *Once
 * methods here) opens its own connection and Serializable transaction, and commits or rolls back
 * everything. A successful change writes a change-log row and returns the reloaded check detail
 * from inside the same transaction. Adding a line resolves price, sold-out state, modifiers and
 * happy hour, then either merges into a matching pending line or inserts a new one, and recomputes
 * check totals.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Tenancy;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>Satırın kur numarasını değiştirir; numara 1-20 aralığında olmalıdır.</summary>
    private static Task<IResult> SetLineCourseAsync(
        string id,
        string lineId,
        SetLineCourseRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        HttpContext http,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The range is checked before any connection is opened. A course of 0 or 21 returns
        // INVALID_COURSE at once, and only 1 through 20 reach the database.
        if (request.CourseNo is < 1 or > 20)
        {
            return Task.FromResult(Invalid(
                "Kur numarası 1-20 aralığında olmalıdır.",
                "INVALID_COURSE"));
        }
        // The lambda builds a fresh connection and transaction each time it is invoked, so if the
        // runner calls it again, that attempt starts from a clean state.
        return RunCheckMutationAsync(http, [id], () => SetLineCourseOnceAsync(id, lineId, request, user, factory, clock, ct), ct);
    }

    private static async Task<IResult> SetLineCourseOnceAsync(
        string id,
        string lineId,
        SetLineCourseRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();

        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation makes the check load, the line update and the detail read behave
        // as one consistent snapshot against other writers of the same check.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A null result means the check is not visible to this tenant/branch scope, and it is
            // answered as 404 after rolling back.
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            // Only checks whose lifecycle_status is exactly "Open" may have their lines changed;
            // any other status is rejected with CHECK_NOT_OPEN.
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // The WHERE clause ties the line to this check and skips voided lines. row_version is
            // bumped so other readers can detect the change.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_lines SET course_no=@CourseNo, row_version=row_version+1 WHERE id=@LineId AND check_id=@CheckId AND NOT is_voided",
                new { CourseNo = request.CourseNo, LineId = lineId, CheckId = id }, tx, cancellationToken: ct));
            // Zero affected rows covers three cases with one answer: the line does not exist, it
            // belongs to another check, or it is voided.
            if (updated == 0) return Rollback(tx, Invalid("Satır bulunamadı veya iptal edilmiş.", "LINE_NOT_FOUND"));

            // The change log and the detail reload run before Commit, so the log row, the update
            // and the returned snapshot all commit together or not at all.
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", lineId, "CourseChanged", now, ct);
            var result = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(result);
        }
        catch
        {
            // The rollback happens before rethrowing, so the caller sees the original exception
            // with the transaction already released.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    private static async Task<IResult> AddLineAsync(
        string id,
        AddRestaurantCheckLineRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        HttpContext http,
        TimeProvider clock,
        Microsoft.Extensions.Logging.ILogger<Program> log,
        CancellationToken ct)
    {
        // The start timestamp is taken before the runner, so the logged duration includes every
        // retry attempt.
        var started = clock.GetTimestamp();
        var retries = 0;
        int? status = null;
        try
        {
            var result = await RunCheckMutationAsync(
                http,
                [id],
                () => AddLineOnceAsync(id, request, user, factory, dialect, clock, ct),
                ct,
                onRetry: n => retries = n);
            // Status stays null when the result carries no status code or when an exception
            // escapes. The log then prints "HATA" instead of a number.
            status = (result as IStatusCodeHttpResult)?.StatusCode;
            return result;
        }
        finally
        {
            // Running in finally means one log line is written for every request, successful,
            // rejected or thrown. The Quantity logged is the raw value from the request.
            log.LogInformation(
                "[ADISYON] Satır ekleme check={CheckId} urun={ProductId} miktar={QuantityScaled} istek={ClientRequestId} durum={Status} yeniden_deneme={Retries} sure_ms={ElapsedMs}",
                id, request.ProductId, request.Quantity, request.ClientRequestId ?? "-",
                status?.ToString() ?? "HATA", retries, (long)clock.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    private static async Task<IResult> AddLineOnceAsync(
        string id,
        AddRestaurantCheckLineRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A zero or negative quantity is rejected before any connection is opened.
        if (request.Quantity <= 0) return Invalid("Miktar sıfırdan büyük olmalıdır.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The hash is compared with the one stored for the same ClientRequestId, so a replayed
        // request can be recognised.
        var requestHash = HashRequest(request);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // If this client request id already completed ADD_LINE, the stored result is returned
            // and no second line is added.
            var cached = await TryGetCachedResultAsync(conn, tx, scope, "ADD_LINE", request.ClientRequestId, requestHash, ct);
            if (cached is not null)
            {
                tx.Commit();
                return cached;
            }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            if (check.lifecycle_status != "Open") return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));
            // The effective price is the branch's price when a non-deleted branch_prices row
            // exists, otherwise the product's own sale_price. The product must belong to the
            // caller's tenant and not be deleted.
            var product = await conn.QuerySingleOrDefaultAsync<ProductRow>(new CommandDefinition(
                """
                SELECT p.id, p.name, p.unit, p.sale_price, p.vat_rate_bp, p.tax_mode, p.is_active,
                       COALESCE(bp.sale_price, p.sale_price) AS effective_price, c.name AS category_name,
                       p.category_id
                  FROM products p
                  LEFT JOIN branch_prices bp ON bp.product_id=p.id AND bp.branch_id=@BranchId AND bp.deleted_at IS NULL
                  LEFT JOIN categories c ON c.id=p.category_id
                 WHERE p.id=@ProductId AND p.tenant_id=@TenantId AND p.deleted_at IS NULL
                """,
                new { ProductId = request.ProductId, TenantId = scope.TenantId, BranchId = scope.BranchId }, tx, cancellationToken: ct));
            if (product is null) return Rollback(tx, Invalid("Ürün bulunamadı."));
            // An inactive product is refused by name even though it was found.
            if (!product.IsActive) return Rollback(tx, Invalid($"'{product.name}' satışa kapalı."));

            // Sıfır stok blok değil uyarıdır — adisyona yine de girer,
            // ekran uyarıyı zaten gösterdi. Yalnız elle tükendi işaretlenenler durur:
            // o işaret izlenmediği ürünlerde de kalıcı bir söz olarak geçerlidir.
            var soldOut = await ProductAvailability.SoldOutAsync(conn, tx, dialect, scope.TenantId, [product.id], now, ct);
            // Any entry returned for this product blocks the add with PRODUCT_SOLD_OUT.
            if (soldOut.Count > 0)
            {
                return Rollback(tx, Results.BadRequest(new
                {
                    message = ProductAvailability.SoldOutMessage(product.name),
                    code = "PRODUCT_SOLD_OUT",
                }));
            }

            // ResolveModifiersAsync returns either an error or the summed per-unit price delta
            // together with the chosen options, and the error is checked first.
            var (modifierError, modifierDelta, selectedModifiers) = await ResolveModifiersAsync(conn, tx, scope, product.id, request.ModifierOptionIds, ct);
            if (modifierError is not null) return Rollback(tx, modifierError);

            var quantity = new QuantityScaled(request.Quantity);
            // The list price is checked before happy hour applies. For example, an effective price
            // of 5000 with a modifier delta of -6000 gives -1000, which is rejected with
            // MODIFIER_NEGATIVE_PRICE.
            var listUnitPriceMinor = product.effective_price + modifierDelta;
            if (listUnitPriceMinor < 0)
                return Rollback(tx, Invalid("Modifiye toplamı ürünü negatif fiyata düşüremez.", "MODIFIER_NEGATIVE_PRICE"));
            // The rule is looked up by tenant, branch, product, category and the current time in
            // the local time zone; a null result means no happy hour applies.
            var happyHour = await HappyHourPricing.ResolveAsync(
                conn, tx, scope.TenantId, scope.BranchId, product.id, product.category_id, now, clock.LocalTimeZone, ct);
            // The charged unit price is computed from the base price, the modifier delta and the
            // rule, and it is also the price used for merge matching.
            var unitPrice = new MoneyMinor(HappyHourPricing.UnitPrice(product.effective_price, modifierDelta, happyHour));
            var vatRate = new VatRateBp((int)product.vat_rate_bp);

            // Şube ayarı açıksa aynı ürün, mutfağa gitmemiş, modifiyesiz, tam adetli ve aynı
            // fiyat, KDV ve notla eklenmiş satırla birleşir. Mutfağa gitmiş satıra ise asla —
            // birleştirme, gitmiş bir kayda ekleme demektir; izi yok olur.
            var note = NormalizeOptional(request.Note);
            MergeLineRow? mergeInto = null;
            // Merging is only attempted without SeparateLine, without modifiers, and for whole
            // quantities in scaled units: 2000 passes the % 1000 test, while 1500 does not.
            if (!request.SeparateLine && selectedModifiers.Count == 0 && quantity.Scaled % 1000 == 0)
            {
                // A missing settings row yields null, which is not 1, so no merge happens.
                var merge = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    $"SELECT {dialect.BoolAsInt("merge_sale_lines")} FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                    new { BranchId = scope.BranchId }, tx, cancellationToken: ct));
                if (merge == 1)
                {
                    // A candidate must match on price, VAT, tax mode, note and happy hour rule. It
                    // must also still be Pending in the kitchen, undiscounted, not
                    // price-overridden, not from QR, free of modifiers, whole-quantity and not a
                    // weighted product. The lowest line_no wins.
                    mergeInto = await conn.QuerySingleOrDefaultAsync<MergeLineRow>(new CommandDefinition(
                        """
                        SELECT rcl.id AS Id, rcl.quantity AS Quantity
                          FROM restaurant_check_lines rcl
                         WHERE rcl.check_id=@CheckId AND rcl.product_id=@ProductId AND rcl.is_voided=0
                           AND rcl.kitchen_status='Pending' AND rcl.unit_price=@UnitPrice
                           AND rcl.vat_rate_bp=@VatRateBp AND rcl.tax_mode=@TaxMode
                           AND rcl.discount_amount=0
                           AND rcl.price_overridden=0
                           AND rcl.qr_session_id IS NULL AND (rcl.line_source IS NULL OR rcl.line_source <> 'QR')
                           AND COALESCE(rcl.note,'')=COALESCE(@Note,'')
                           AND COALESCE(rcl.happy_hour_rule_id,'')=COALESCE(@HappyHourRuleId,'')
                           AND NOT EXISTS (SELECT 1 FROM restaurant_check_line_modifiers m WHERE m.check_line_id=rcl.id)
                           AND rcl.quantity % 1000 = 0
                           AND NOT EXISTS (SELECT 1 FROM products wp WHERE wp.id=rcl.product_id AND wp.is_weighted=1)
                         ORDER BY rcl.line_no
                         LIMIT 1
                        """,
                        new
                        {
                            CheckId = id, ProductId = product.id, UnitPrice = unitPrice.Minor,
                            VatRateBp = vatRate.BasisPoints, TaxMode = product.tax_mode,
                            Note = note, HappyHourRuleId = happyHour?.RuleId,
                        }, tx, cancellationToken: ct));
                }
            }

            // When merging, the new quantity is added to the existing one: an existing 2000 plus a
            // new 1000 gives 3000, and amounts are computed on 3000.
            var effectiveQuantity = mergeInto is null
                ? quantity
                : new QuantityScaled(mergeInto.Quantity + quantity.Scaled);

            // Satır tutarı, modifiye farkları dahil birim fiyat ile (birleşmede toplam) miktar
            // üzerinden bir kez yuvarlanır; modifiye kayıtları bu toplamın parçalarıdır.
            var grossAmount = MoneyMath.MultiplyByQuantity(unitPrice, effectiveQuantity);
            MoneyMinor vat;
            MoneyMinor net;
            MoneyMinor lineTotal;
            // For "inclusive", VAT is taken out of the gross and the total equals the gross. Any
            // other tax_mode adds VAT on top: a gross of 10000 at 2000 bp gives 2000 VAT and a
            // line total of 12000.
            if (product.tax_mode == "inclusive")
            {
                vat = MoneyMath.ExtractVatFromGross(grossAmount, vatRate);
                net = grossAmount - vat;
                lineTotal = grossAmount;
            }
            else
            {
                vat = MoneyMath.MultiplyByRate(grossAmount, vatRate);
                net = grossAmount;
                lineTotal = grossAmount + vat;
            }

            // The merged row's net, VAT and total are overwritten with values computed on the
            // combined quantity, not added to the old amounts.
            if (mergeInto is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    UPDATE restaurant_check_lines
                       SET quantity=@Quantity, line_net=@LineNet, vat_amount=@VatAmount, line_total=@LineTotal,
                           row_version=row_version+1
                     WHERE id=@Id
                    """,
                    new { Id = mergeInto.Id, Quantity = effectiveQuantity.Scaled, LineNet = net.Minor, VatAmount = vat.Minor, LineTotal = lineTotal.Minor }, tx, cancellationToken: ct));
                await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
                // The change log records "LineAdded" against the existing line id, and the stored
                // idempotency result also points at that id.
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", mergeInto.Id, "LineAdded", now, ct);
                var mergedDetail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                IResult mergedResult = Results.Ok(mergedDetail);
                await StoreOperationResultAsync(conn, tx, scope, "ADD_LINE", request.ClientRequestId, mergeInto.Id, requestHash, mergedDetail, ct);
                tx.Commit();
                return mergedResult;
            }

            // The next line number is one past the highest on the check, including voided lines,
            // and the first line gets 1. The Serializable transaction keeps two adds from taking
            // the same number.
            var lineNo = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(MAX(line_no),0)+1 FROM restaurant_check_lines WHERE check_id=@CheckId",
                new { CheckId = id }, tx, cancellationToken: ct));
            var lineId = Ulid.NewUlid(now);
            // A new row starts at row_version 1. list_unit_price is filled only when a happy hour
            // rule applied, and it keeps the pre-discount price.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_lines
                 (id, check_id, line_no, product_id, product_name, quantity, unit, unit_price,
                  vat_rate_bp, tax_mode, line_net, vat_amount, line_total, note, added_by_user_id, row_version,
                  list_unit_price, happy_hour_rule_id, happy_hour_bp)
                VALUES
                 (@Id, @CheckId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,
                  @VatRateBp, @TaxMode, @LineNet, @VatAmount, @LineTotal, @Note, @UserId, 1,
                  @ListUnitPrice, @HappyHourRuleId, @HappyHourBp)
                """,
                new
                {
                    Id = lineId, CheckId = id, LineNo = lineNo, ProductId = product.id, ProductName = product.name,
                    Quantity = quantity.Scaled, Unit = product.unit, UnitPrice = unitPrice.Minor,
                    VatRateBp = vatRate.BasisPoints, TaxMode = product.tax_mode, LineNet = net.Minor,
                    VatAmount = vat.Minor, LineTotal = lineTotal.Minor,
                    Note = NormalizeOptional(request.Note),
                    UserId = scope.UserId,
                    ListUnitPrice = happyHour is null ? (long?)null : listUnitPriceMinor,
                    HappyHourRuleId = happyHour?.RuleId,
                    HappyHourBp = happyHour?.Bp,
                }, tx, cancellationToken: ct));
            // Each modifier row stores its per-unit delta and that delta multiplied by the line
            // quantity, with its own quantity fixed at 1000.
            foreach (var option in selectedModifiers)
            {
                var lineDelta = MoneyMath.MultiplyByQuantity(new MoneyMinor(option.PriceDelta), quantity);
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO restaurant_check_line_modifiers
                     (id, check_line_id, modifier_id, modifier_name_snapshot, quantity, unit_price_delta,
                      total_price_delta, kitchen_visible, created_at)
                    VALUES
                     (@Id, @CheckLineId, @ModifierId, @Name, 1000, @UnitDelta, @TotalDelta, 1, @Now)
                    """,
                    new { Id = Ulid.NewUlid(now), CheckLineId = lineId, ModifierId = option.OptionId, Name = option.Name, UnitDelta = option.PriceDelta, TotalDelta = lineDelta.Minor, Now = now }, tx, cancellationToken: ct));
            }
            // Check totals are recomputed after the line and its modifiers are written, so they
            // include this line.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckLine", lineId, "LineAdded", now, ct);
            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            IResult result = Results.Ok(detail);
            await StoreOperationResultAsync(conn, tx, scope, "ADD_LINE", request.ClientRequestId, lineId, requestHash, detail, ct);
            tx.Commit();
            return result;
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Returns (null, null) when no approval was supplied or the user already holds the void
    /// permission, so in that case no approver id is recorded. Otherwise the approver's credentials
    /// are authenticated with an audit context. Bad credentials give 401, and an approver who is
    /// neither a manager nor holds the permission gives 403.
    /// </summary>
    private static async Task<(string? ApprovedByUserId, IResult? Error)> PreAuthenticateSentLineApprovalAsync(
        ManagerApprovalRequest? approval,
        System.Security.Claims.ClaimsPrincipal user,
        AuthService auth,
        HttpContext http,
        CancellationToken ct)
    {
        if (approval is null || Permissions.Has(user, "restaurant.check.void_sent_line"))
            return (null, null);

        var approver = await auth.AuthenticateAsync(
            new LoginRequest(approval.Username, approval.Password),
            new LoginAuditContext(http.Connection.RemoteIpAddress?.ToString(), http.TraceIdentifier, approval.Username),
            ct);
        if (approver is null)
        {
            return (null, Results.Json(
                new { message = "Yönetici kullanıcı adı veya şifresi hatalı.", code = "MANAGER_APPROVAL_INVALID_CREDENTIALS" },
                statusCode: StatusCodes.Status401Unauthorized));
        }

        var approverPrincipal = approver.CreatePrincipal();
        if (!Permissions.IsManager(approverPrincipal) && !Permissions.Has(approverPrincipal, "restaurant.check.void_sent_line"))
        {
            return (null, Results.Json(
                new { message = "Bu kullanıcının onaylama yetkisi yok.", code = "MANAGER_APPROVAL_INSUFFICIENT_PERMISSION" },
                statusCode: StatusCodes.Status403Forbidden));
        }
        return (approver.UserId, null);
    }

    private static async Task<IResult?> WaiterSentLineFlagErrorAsync(
        IDbConnection conn,
        IDbTransaction tx,
        SqlDialect dialect,
        HttpContext http,
        System.Security.Claims.ClaimsPrincipal user,
        bool hasManagerApproval,
        string branchId,
        CancellationToken ct)
    {
        // Only requests carrying the waiter-LAN item key are checked here; for all other requests
        // null means no objection.
        if (!http.Items.ContainsKey(WaiterLanOriginItemKey)) return null;

        var enabled = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("waiter_can_void_sent_line")} FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, tx, cancellationToken: ct));
        // A missing settings row or a false flag both count as disabled, so the capability must be
        // switched on explicitly per branch.
        if ((enabled ?? 0) == 0)
        {
            return Results.Json(
                new
                {
                    code = "WAITER_CAPABILITY_DISABLED",
                    message = "Mutfağa gönderilmiş ürünü telefondan iptal etmek kapalı. İşletme sahibi Ayarlar > Restoran Ayarları'ndan \"Telefondan mutfağa gitmiş satırı iptal edebilsin\" garson yetkisini açmalıdır.",
                },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // With the capability on, the waiter still needs the permission itself or a successful
        // manager approval.
        if (!Permissions.Has(user, "restaurant.check.void_sent_line") && !hasManagerApproval)
        {
            return Results.Json(
                new { message = "Mutfağa gönderilmiş ürün iptali için yönetici onayı gerekir.", code = "MANAGER_APPROVAL_REQUIRED" },
                statusCode: StatusCodes.Status403Forbidden);
        }
        return null;
    }

    private static async Task<IResult> VoidLineAsync(
        string id,
        string lineId,
        VoidRestaurantCheckLineRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        AuthService auth,
        HttpContext http,
        PrintJobQueueSignal signal,
        RecipeService recipes,
        TimeProvider clock,
        CancellationToken ct)
    {
        // A blank or whitespace-only reason is rejected before any authentication or database
        // work.
        if (string.IsNullOrWhiteSpace(request.Reason)) return Invalid("İptal nedeni zorunludur.");

        // Approval credentials are checked once, outside the retried mutation, and an
        // authentication failure stops the request before any check is touched.
        var (preApprovedByUserId, approvalError) = await PreAuthenticateSentLineApprovalAsync(request.ManagerApproval, user, auth, http, ct);
        if (approvalError is not null) return approvalError;

        // CommittedWork collects print jobs from the attempt that commits, and
        // SignalPrintJobsAsync runs only after the runner returns.
        var committed = new CommittedWork();
        var result = await RunCheckMutationAsync(
            http,
            [id],
            () => VoidLineOnceAsync(id, lineId, request, user, factory, dialect, http, recipes, clock, preApprovedByUserId, committed, ct),
            ct);
        await committed.SignalPrintJobsAsync(signal, ct);
        return result;
    }
}
