/*
 * Sends a restaurant check's pending lines to the kitchen and holds the helpers used when check
 * lines are split, rescaled or voided. SendToKitchenCoreAsync runs SendToKitchenOnceAsync either
 * through the check mutation gate or through the plain serialization-retry wrapper. Each attempt
 * does all its work in one serializable transaction. The attempt records its print job ids and
 * batch id in a shared CommittedWork object only after it commits. After the retry loop, printers
 * are signalled and the caller display is updated from that object, so rolled-back attempts
 * trigger neither. The conflict helpers at the end build the logged 409 responses used by the
 * mutation gate.
 */
using System.Data;
using System.Diagnostics;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CallerDisplay;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Inserts a copy of an existing line with a new quantity and recomputes net, VAT and total for
    /// that quantity. With no voided argument the copy is a fresh Pending line with sent revision
    /// 0, added by the current user. With one, it is a voided row that keeps the source's kitchen
    /// status, sent revision and original adder, and records the void reason, time, voiding user
    /// and authorizer. Parked-sale, external ref and kitchen name are copied from the source row by
    /// subqueries, and the QR session is copied only when inheritQrSession is true.
    /// </summary>
    private static async Task<string> InsertSiblingLineAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, string checkId,
        LineForUpdateRow line, long quantityScaled, string note, DateTimeOffset now, CancellationToken ct,
        SiblingVoid? voided = null, bool inheritQrSession = true)
    {
        var (net, vat, total) = LineAmounts(line.unit_price, line.vat_rate_bp, line.tax_mode, quantityScaled);
        // The next line number is read inside the same transaction: a check whose highest line_no
        // is 4 gets 5, and a check with no lines gets 1.
        var lineNo = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(MAX(line_no),0)+1 FROM restaurant_check_lines WHERE check_id=@CheckId",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        var newLineId = Ulid.NewUlid(now);
        await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO restaurant_check_lines
 (id, check_id, line_no, product_id, product_name, quantity, unit, unit_price,
  vat_rate_bp, tax_mode, line_net, vat_amount, line_total, note, kitchen_status, sent_revision, course_no,
  is_voided, voided_reason, voided_at, voided_by_user_id, authorized_by_user_id,
  added_by_user_id, row_version, list_unit_price, happy_hour_rule_id, happy_hour_bp, source_parked_sale_id,
  external_item_ref, kitchen_name, qr_session_id)
VALUES
 (@Id, @CheckId, @LineNo, @ProductId, @ProductName, @Quantity, @Unit, @UnitPrice,
  @VatRateBp, @TaxMode, @LineNet, @VatAmount, @LineTotal, @Note, @KitchenStatus, @SentRevision, @CourseNo,
  @IsVoided, @VoidedReason, @VoidedAt, @VoidedBy, @AuthorizedBy,
  @AddedBy, 1, @ListUnitPrice, @HappyHourRuleId, @HappyHourBp,
  (SELECT source_parked_sale_id FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT external_item_ref FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT kitchen_name FROM restaurant_check_lines WHERE id=@FromLineId),
  (SELECT qr_session_id FROM restaurant_check_lines WHERE id=@FromLineId AND @InheritQrSession=1))
""", new
        {
            Id = newLineId,
            CheckId = checkId,
            LineNo = lineNo,
            ProductId = line.product_id,
            ProductName = line.product_name,
            Quantity = quantityScaled,
            Unit = line.unit,
            UnitPrice = line.unit_price,
            VatRateBp = line.vat_rate_bp,
            TaxMode = line.tax_mode,
            LineNet = net,
            VatAmount = vat,
            LineTotal = total,
            Note = note,
            KitchenStatus = voided is null ? "Pending" : line.kitchen_status,
            SentRevision = voided is null ? 0L : line.sent_revision,
            CourseNo = line.course_no,
            IsVoided = voided is not null,
            VoidedReason = voided?.Reason,
            VoidedAt = voided is null ? default(DateTimeOffset?) : now,
            VoidedBy = voided is null ? null : scope.UserId,
            AuthorizedBy = voided?.AuthorizedByUserId,
            AddedBy = voided is null ? scope.UserId : line.added_by_user_id,
            ListUnitPrice = line.list_unit_price,
            HappyHourRuleId = line.happy_hour_rule_id,
            HappyHourBp = line.happy_hour_bp,
            FromLineId = line.id,
            InheritQrSession = inheritQrSession ? 1 : 0,
        }, tx, cancellationToken: ct));
        // The price override trace follows the copy, so the new line keeps the source's override
        // history.
        await CopyPriceOverrideTraceAsync(conn, tx, line.id, newLineId, ct);
        return newLineId;
    }

    /// <summary>
    /// Copies every modifier of one line onto another, in creation order with id as tie-breaker.
    /// Name snapshot, unit delta, note and kitchen visibility are kept. The total delta is
    /// recomputed from the unit delta for the target line's quantity, rounding half away from zero,
    /// so it is not copied from the source row.
    /// </summary>
    private static async Task CopyLineModifiersAsync(
        IDbConnection conn, IDbTransaction tx, string fromLineId, string toLineId, long quantityScaled,
        DateTimeOffset now, CancellationToken ct)
    {
        var modifiers = (await conn.QueryAsync<LineModifierCopyRow>(new CommandDefinition("""
SELECT modifier_id, modifier_name_snapshot, quantity, unit_price_delta, note, kitchen_visible
  FROM restaurant_check_line_modifiers WHERE check_line_id=@Id ORDER BY created_at, id
""", new { Id = fromLineId }, tx, cancellationToken: ct))).ToList();
        foreach (var modifier in modifiers)
        {
            await conn.ExecuteAsync(new CommandDefinition("""
INSERT INTO restaurant_check_line_modifiers
 (id, check_line_id, modifier_id, modifier_name_snapshot, quantity, unit_price_delta,
  total_price_delta, note, kitchen_visible, created_at)
VALUES
 (@Id, @LineId, @ModifierId, @Name, @Quantity, @UnitDelta, @TotalDelta, @Note, @KitchenVisible, @Now)
""", new
            {
                Id = Ulid.NewUlid(now),
                LineId = toLineId,
                ModifierId = modifier.modifier_id,
                Name = modifier.modifier_name_snapshot,
                Quantity = modifier.quantity,
                UnitDelta = modifier.unit_price_delta,
                TotalDelta = MoneyMath.MultiplyByQuantity(
                    new MoneyMinor(modifier.unit_price_delta), new QuantityScaled(quantityScaled),
                    RoundingMode.HalfAwayFromZero).Minor,
                Note = modifier.note,
                KitchenVisible = modifier.kitchen_visible,
                Now = now,
            }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Recomputes total_price_delta for each modifier on a line after the line's quantity changes.
    /// The per-unit delta is left as it is, and the total uses the same half-away-from-zero
    /// rounding as CopyLineModifiersAsync.
    /// </summary>
    private static async Task RescaleLineModifiersAsync(
        IDbConnection conn, IDbTransaction tx, string lineId, long quantityScaled, CancellationToken ct)
    {
        var modifiers = (await conn.QueryAsync<(string Id, long UnitDelta)>(new CommandDefinition(
            "SELECT id AS Id, unit_price_delta AS UnitDelta FROM restaurant_check_line_modifiers WHERE check_line_id=@Id",
            new { Id = lineId }, tx, cancellationToken: ct))).ToList();
        foreach (var (modifierId, unitDelta) in modifiers)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_line_modifiers SET total_price_delta=@Total WHERE id=@Id",
                new
                {
                    Id = modifierId,
                    Total = MoneyMath.MultiplyByQuantity(
                        new MoneyMinor(unitDelta), new QuantityScaled(quantityScaled),
                        RoundingMode.HalfAwayFromZero).Minor,
                }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Shrinks each uncancelled adjustment on a line in proportion to the quantity removed. It only
    /// ever reduces amounts and never increases them.
    /// </summary>
    private static async Task ScaleLineAdjustmentsAsync(
        IDbConnection conn, IDbTransaction tx, string lineId, long oldQuantityScaled, long newQuantityScaled,
        CancellationToken ct)
    {
        // An old quantity of zero or less would divide by zero below, and an unchanged or larger
        // quantity needs no reduction, so both return early.
        if (oldQuantityScaled <= 0L || newQuantityScaled >= oldQuantityScaled)
            return;
        var adjustments = (await conn.QueryAsync<(string Id, long Amount)>(new CommandDefinition(
            "SELECT id AS Id, amount AS Amount FROM restaurant_check_adjustments WHERE check_line_id=@Id AND cancelled_at IS NULL",
            new { Id = lineId }, tx, cancellationToken: ct))).ToList();
        long removed = oldQuantityScaled - newQuantityScaled;
        foreach (var (adjustmentId, amount) in adjustments)
        {
            // Multiplying before dividing keeps precision, and integer division truncates toward
            // zero. Example: amount 1000, old quantity 3000, new 1000 gives removed 2000 and
            // removedAmount 1000*2000/3000 = 666, so the stored amount becomes 334.
            long removedAmount = amount * removed / oldQuantityScaled;
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_check_adjustments SET amount=@Amount WHERE id=@Id",
                new { Id = adjustmentId, Amount = amount - removedAmount }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Request entry point, which always runs the send through the check mutation gate.
    /// </summary>
    private static Task<IResult> SendToKitchenAsync(
        string id, SendToKitchenRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        IPrinterResolver resolver, PrintJobQueueSignal signal, TimeProvider clock, SqlDialect dialect,
        CallerDisplayService callerDisplay, HttpContext http, CancellationToken ct) =>
        SendToKitchenCoreAsync(id, request, user, factory, resolver, signal, clock, dialect, callerDisplay, http, true, ct);

    /// <summary>
    /// The attempt closure and CommittedWork are shared across retries, so only the attempt that
    /// commits leaves job ids and a batch id behind. Print signalling and caller-display enqueueing
    /// run after the gate or retry wrapper returns, outside any transaction. When gated is false,
    /// only the serialization retry is applied.
    /// </summary>
    private static async Task<IResult> SendToKitchenCoreAsync(
        string id, SendToKitchenRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        IPrinterResolver resolver, PrintJobQueueSignal signal, TimeProvider clock, SqlDialect dialect,
        CallerDisplayService callerDisplay, HttpContext http, bool gated, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var committed = new CommittedWork();
        Func<Task<IResult>> attempt = () =>
            SendToKitchenOnceAsync(id, request, user, factory, resolver, clock, dialect, committed, ct);
        var result = gated
            ? await RunCheckMutationAsync(http, [id], attempt, ct)
            : await RetryInnerAsync(http, attempt, ct);
        await committed.SignalPrintJobsAsync(signal, ct);
        // A caller-display entry is created only when the committed send produced a batch.
        if (committed.BatchId is not null)
            await callerDisplay.EnqueueCreateForCheckBatchAsync(scope, id, committed.BatchId, ct);
        return result;
    }

    /// <summary>
    /// One send attempt. In order, it checks the round note length, records any delivery collection
    /// declaration, applies the declaration gate, dispatches pending lines, rejects a note when
    /// nothing is pending, then reloads the check detail and commits. Every early exit rolls back,
    /// so a rejected request leaves no partial writes.
    /// </summary>
    private static async Task<IResult> SendToKitchenOnceAsync(
        string id, SendToKitchenRequest request, ClaimsPrincipal user, IDbConnectionFactory factory,
        IPrinterResolver resolver, TimeProvider clock, SqlDialect dialect, CommittedWork committed,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        string? roundNote = OrderNotes.Normalize(request.Note);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Even when the note is too long, the check is loaded first, so a missing or non-open
            // check is reported instead of the length error.
            if (roundNote is not null && roundNote.Length > RoundNoteMaxLength)
            {
                var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
                if (check is null)
                    return Rollback(tx, NotFound());
                if (check.lifecycle_status != "Open")
                    return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));
                return Rollback(tx, Invalid($"Sipariş notu en fazla {RoundNoteMaxLength} karakter olabilir.", "E_ORDER_NOTE_TOO_LONG"));
            }
            // The declaration is written before the gate runs, so a declaration sent in this
            // request can satisfy the gate below.
            var declared = await DeclareDeliveryCollectionAsync(conn, tx, scope, id,
                request.CollectionMethod, request.DeclaredTenderedAmount, clock.GetUtcNow(), ct);
            if (declared is not null)
                return Rollback(tx, declared);
            var declarationGate = await RequireDeliveryDeclarationAsync(conn, tx, dialect, scope, id, ct);
            if (declarationGate is not null)
                return Rollback(tx, declarationGate);
            var core = await DispatchPendingLinesCoreAsync(conn, tx, scope, id, request.ClientRequestId,
                resolver, dialect, clock, ct, roundNote);
            if (core.NotFound)
                return Rollback(tx, NotFound());
            if (core.NotOpen)
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));
            // Nothing pending with no note is not an error: the attempt still commits and returns
            // the check detail.
            if (core.NothingPending && roundNote is not null)
                return Rollback(tx, Results.Conflict(new
                {
                    error = "Mutfağa gönderilecek yeni ürün yok — sipariş notu yalnız yeni ürünlerle birlikte gönderilebilir.",
                    code = "E_ORDER_NOTE_NOTHING_TO_SEND",
                }));
            var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            // Committed work is recorded only after Commit succeeds, so an attempt that throws or
            // rolls back leaves CommittedWork untouched.
            committed.JobIds = core.JobIds;
            committed.BatchId = core.BatchId;
            return Results.Ok(detail);
        }
        catch
        {
            // Rolls back and rethrows, so the retry wrapper or gate can decide whether to run
            // another attempt.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Returns an error only for an open Delivery check with no collection method that did not come
    /// from a third party, and only when branch policy settles at order time and forbids undecided
    /// payment. In every other case it returns null, meaning the send may proceed, including when
    /// the check is not found.
    /// </summary>
    private static async Task<IResult?> RequireDeliveryDeclarationAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, AuthenticatedScope scope, string id,
        CancellationToken ct)
    {
        var gate = await conn.QuerySingleOrDefaultAsync<DeclarationGateRow>(new CommandDefinition(
            "SELECT check_type, lifecycle_status, collection_method, order_source FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (gate is null || gate.check_type != "Delivery" || gate.lifecycle_status != "Open"
            || gate.collection_method is not null || gate.order_source == "ThirdParty")
            return null;
        var settings = await DeliverySettlementPolicy.LoadAsync(conn, tx, dialect, scope.TenantId, scope.BranchId, ct, "restaurant");
        return settings.SettleAtOrder && !settings.AllowUndecidedPayment
            ? Invalid("Bu şubede paket servis siparişinde ödeme seçilmeden sipariş gönderilemez — sepetteki ödeme düğmesini kullanın.",
                "DELIVERY_PAYMENT_DECLARATION_REQUIRED")
            : null;
    }

    /// <summary>
    /// Tries an explicitly assigned PACKING printer first. If explicitPackingOnly is set, that
    /// result is returned even when nothing was found. Otherwise it falls back to routed PACKING
    /// resolution and then to ORDER resolution.
    /// </summary>
    internal static async Task<PrinterResolutionResult> ResolvePackingSlipPrinterAsync(
        IDbConnection conn, IPrinterResolver resolver, AuthenticatedScope scope, bool explicitPackingOnly,
        CancellationToken ct)
    {
        var packing = await resolver.ResolveExplicitRoleAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, "PACKING", ct);
        if (packing.Found || explicitPackingOnly)
            return packing;
        var routedPacking = await resolver.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, "PACKING", null, null, ct);
        if (routedPacking.Found)
            return routedPacking;
        return await resolver.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, "ORDER", null, null, ct);
    }

    /// <summary>
    /// Reads the newest marketplace order linked to the check. It returns null when there is none
    /// or its provider code is empty.
    /// </summary>
    internal static async Task<OnlinePlatformRef?> OnlinePlatformForCheckAsync(
        IDbConnection conn, IDbTransaction tx, string checkId, CancellationToken ct, SqlDialect? dialect = null)
    {
        // Without a dialect the column is selected as NULL, so the scheduled time is parsed from
        // null.
        string scheduledAt = dialect is null ? "NULL" : dialect.TimestampAsText("scheduled_at");
        var row = (await conn.QueryAsync<OnlinePlatformRow>(new CommandDefinition($"""
SELECT provider_code, provider_order_code, provider_display_order_id, order_type, provider_short_code,
       payment_status, delivery_instructions, {scheduledAt} AS scheduled_at
  FROM online_marketplace_orders
 WHERE check_id=@CheckId ORDER BY created_at DESC
""", new { CheckId = checkId }, tx, cancellationToken: ct))).FirstOrDefault();
        if (row is null || string.IsNullOrEmpty(row.provider_code))
            return null;
        // The order code falls back to the display order id, and a pickup code is built only for
        // PICKUP orders. Delivery instructions are trimmed, and blank instructions become null.
        return new OnlinePlatformRef(
            row.provider_code,
            row.provider_order_code ?? row.provider_display_order_id,
            row.order_type == "PICKUP" ? OnlinePickupCode.Of(row.provider_short_code, row.provider_display_order_id) : null,
            OnlineTimestamps.Parse(row.scheduled_at),
            row.payment_status,
            string.IsNullOrWhiteSpace(row.delivery_instructions) ? null : row.delivery_instructions.Trim());
    }

    /// <summary>
    /// Runs the attempt with serialization-failure retries. Each retry is recorded to query
    /// telemetry taken from request services, skipped when there is no HttpContext or no such
    /// service, and the retry number is also passed to onRetry.
    /// </summary>
    internal static Task<T> RetryInnerAsync<T>(
        HttpContext? http, Func<Task<T>> attempt, CancellationToken ct, Action<int>? onRetry = null)
    {
        var telemetry = http?.RequestServices?.GetService<PgQueryTelemetry>();
        return TransactionRetry.ExecuteWithSerializationRetryAsync(attempt, ct, (ex, n, delayMs) =>
        {
            TransactionRetry.RecordRetryTelemetry(telemetry, ex, n, delayMs);
            onRetry?.Invoke(n);
        }, 20);
    }

    /// <summary>
    /// Builds the 409 returned when serialization contention exhausts retries. It logs a warning
    /// with the path, joined check ids or "-" when there are none, the SQL state, attempt count,
    /// elapsed milliseconds from the Stopwatch timestamp, and trace id. The response is marked
    /// retryable and carries the trace id as request_id.
    /// </summary>
    private static IResult ConcurrentUpdate(
        HttpContext http, IReadOnlyList<string> checkIds, string sqlState, int attempts, long started)
    {
        // Falls back to a no-op logger when request services are missing or have no logger
        // registered.
        ILogger<CheckMutationGate> logger = http.RequestServices?.GetService<ILogger<CheckMutationGate>>()
            ?? NullLogger<CheckMutationGate>.Instance;
        logger.LogWarning(
            "LC_TX_CONTENTION: yol={Path} adisyon={CheckId} sqlstate={SqlState} deneme={Attempts} sure_ms={ElapsedMs} rid={Rid}",
            http.Request.Path.Value ?? "-",
            checkIds.Count == 0 ? "-" : string.Join(",", checkIds),
            sqlState,
            attempts,
            (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            http.TraceIdentifier);
        return Results.Json(new
        {
            code = ConcurrentUpdateCode,
            retryable = true,
            message = ConcurrentUpdateMessage,
            request_id = http.TraceIdentifier,
        }, statusCode: 409);
    }

    /// <summary>
    /// Builds the 409 returned when a check is in settlement. It logs at information level with the
    /// settling check id, or "-" if unknown, and returns a CheckSettlingBody marked not retryable.
    /// </summary>
    private static IResult CheckSettling(
        HttpContext http, IReadOnlyList<string> checkIds, string? settlingCheckId, long started)
    {
        ILogger<CheckMutationGate> logger = http.RequestServices?.GetService<ILogger<CheckMutationGate>>()
            ?? NullLogger<CheckMutationGate>.Instance;
        logger.LogInformation(
            "LC_CHECK_SETTLING: yol={Path} adisyon={CheckId} odenen={SettlingCheckId} sure_ms={ElapsedMs} rid={Rid}",
            http.Request.Path.Value ?? "-",
            string.Join(",", checkIds),
            settlingCheckId ?? "-",
            (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            http.TraceIdentifier);
        return Results.Json(
            new CheckSettlingBody(CheckSettlingCode, false, CheckSettlingMessage, http.TraceIdentifier),
            statusCode: 409);
    }

    /// <summary>
    /// Identifies settling conflicts by the response value's type rather than the status code,
    /// which keeps them apart from the contention 409 above.
    /// </summary>
    internal static bool IsCheckSettlingResult(IResult result) =>
        result is IValueHttpResult { Value: CheckSettlingBody };
}
