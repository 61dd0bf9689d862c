/*
 * Reopens a closed restaurant check, or continues it as a new linked check, keeping every request
 * idempotent through a row in restaurant_check_reopens keyed by the client request id.
 * ReopenCheckCoreAsync runs in three phases, each on its own connection: checks and trace
 * creation, then the money step in ReverseSaleForReopenAsync, then one Serializable transaction
 * that reopens the check and marks the trace Completed. The trace status goes Started, then
 * Completed; a failed money step sets Failed, and a Failed trace is set back to Started on retry.
 * SetTraceStatusAsync and SetTraceMoneyAsync write progress outside any transaction, so it
 * survives a later rollback. ContinueCheckAsync reuses OpenCheckAsync and then links the new check
 * to the old one.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>Adisyonu geri açmak: satışı geri al, kapalı adisyonu yeniden aç.</summary>
    private static async Task<IResult> ReopenCheckCoreAsync(
        string id, ReopenRestaurantCheckRequest request, ClaimsPrincipal user, HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, SalesService sales, FiscalCoordinator fiscal,
        ReturnsService returns, RestaurantCheckReopener reopener, TimeProvider clock,
        Microsoft.Extensions.Logging.ILogger<Program> log,
        CancellationToken ct,
        IrreversibleStep irreversible)
    {
        // A non-null result from RegisterOnly ends the request before any permission or input
        // check runs.
        var denied = RegisterOnly(http); if (denied is not null) return denied;
        if (!Permissions.Has(user, "restaurant.check.reopen"))
            return Results.Json(new { error = "Adisyonu geri açma yetkiniz yok.", code = "REOPEN_FORBIDDEN" }, statusCode: StatusCodes.Status403Forbidden);
        if (!Ulid.IsValid(request.ClientRequestId)) return Invalid("Geçersiz istek kimliği.", "INVALID_CLIENT_REQUEST_ID");
        // Only the three reopen method constants pass; the continue method has its own endpoint
        // further down.
        if (request.Method is not (ReopenMethodLocal or ReopenMethodDeviceCancel or ReopenMethodRefund))
            return Invalid("Geçersiz geri açma yolu.", "REOPEN_METHOD_INVALID");
        // A missing reason code becomes an empty string before the lookup, so a null code is
        // rejected like an unknown one.
        if (!ReopenReasonCodes.Contains(request.ReasonCode ?? ""))
            return Invalid("Geri açma nedeni seçilmelidir.", "REOPEN_REASON_REQUIRED");
        var reason = NormalizeOptional(request.Reason);
        // The free-text reason is only required for the OTHER code; for other codes it may be
        // absent.
        if (request.ReasonCode == "OTHER" && reason is null)
            return Invalid("\"Diğer\" nedeninde açıklama zorunludur.", "REOPEN_REASON_REQUIRED");
        // The limit is RoundNoteMaxLength and is checked after NormalizeOptional, so the length
        // counted is that of the normalized text.
        if (reason is not null && reason.Length > RoundNoteMaxLength)
            return Invalid("Açıklama 200 karakteri geçemez.", "INVALID_REASON");
        // Refund reopening needs the refund right as well as the reopen permission checked above.
        if (request.Method == ReopenMethodRefund && !CanRefund(user))
            return Results.Json(new { error = "Fişli satışı iade ederek geri açmak için iade yetkisi gerekir.", code = "REOPEN_REFUND_FORBIDDEN" }, statusCode: StatusCodes.Status403Forbidden);

        var scope = AuthenticatedScope.From(user);
        // One timestamp serves the trace id, created_at, completed_at, the evaluation and the
        // emitted event, so all records of one attempt carry the same time.
        var now = clock.GetUtcNow();
        var targetTableRequest = NormalizeOptional(request.TargetTableId);

        // İş bağlantısı 1: önceki iz / tazelik / hızlı ön denemeler. Bu bağlantı
        // parasal adımdan önce kapanır; uzun süre açık transaction tutulmaz.
        ReopenCandidateRow? check;
        ReopenTraceRow? trace;
        string? toTableId;
        using (var conn = factory.Create())
        {
            conn.Open();
            // The trace is looked up by client request id within the caller's scope; it decides
            // whether this call is new, a replay or a resumed attempt.
            trace = await LoadReopenTraceAsync(conn, null, scope, request.ClientRequestId, ct);
            // Reusing a request id for a different check or method is rejected even when that
            // earlier attempt had failed.
            if (trace is not null && (trace.check_id != id || trace.method != request.Method))
                return Results.Conflict(new { error = "Aynı istek kimliği farklı içerikle kullanıldı.", code = "IDEMPOTENCY_KEY_REUSED" });
            // A finished request is answered again from the current check detail. The warning is
            // returned as null because the trace does not store it.
            if (trace is not null && trace.status == "Completed")
            {
                var detail = await LoadCheckDetailAsync(conn, null, scope, id, ct);
                return Results.Ok(new { ok = true, replayed = true, method = trace.method, returnId = trace.return_id, fiscalCancelDocumentNo = trace.fiscal_cancel_document_no, warning = (string?)null, check = detail });
            }

            check = await LoadReopenCandidateAsync(conn, null, dialect, scope, id, ct);
            if (check is null) return NotFound();
            // A trace still in Started is resumed without this evaluation; only new or Failed
            // attempts are checked against the methods the check currently allows.
            if (trace is null || trace.status != "Started")
            {
                var preEval = await EvaluateReopenAsync(conn, dialect, fiscal, scope, id, now, ct);
                if (preEval.BlockedCode is not null)
                    return Results.Conflict(new { error = preEval.BlockedReason!, code = preEval.BlockedCode });
                // The requested method must still be offered, e.g. a client that chose Refund is
                // refused with the current method list if the evaluation now lists only Local.
                if (!preEval.Methods.Contains(request.Method, StringComparer.Ordinal))
                    return Results.Conflict(new { error = "Adisyonun mali durumu ekran açıldıktan sonra değişti. Pencereyi kapatıp yeniden açın.", code = "REOPEN_METHOD_UNAVAILABLE", methods = preEval.Methods });
            }
            // The target table is resolved on every attempt, including resumed ones, and its error
            // result is returned as is.
            var preTable = await ResolveReopenTableAsync(conn, null, scope, check, targetTableRequest, ct);
            if (preTable.Error is not null) return preTable.Error;
            toTableId = preTable.TableId;

            if (trace is null)
            {
                // The in-memory trace mirrors the inserted row, so the money step below uses the
                // new trace id and the check's sale id.
                trace = new ReopenTraceRow(Ulid.NewUlid(now).ToString(), id, request.Method, "Started",
                    check.sale_id, null, null, null, toTableId);
                try
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO restaurant_check_reopens
                          (id, tenant_id, branch_id, terminal_id, check_id, client_request_id, method, status, original_sale_id,
                           original_total, original_closed_at, reason_code, reason, from_table_id, to_table_id, user_id, created_at)
                        VALUES
                          (@Id, @TenantId, @BranchId, @TerminalId, @CheckId, @Crid, @Method, 'Started', @SaleId,
                           @Total, @ClosedAt, @ReasonCode, @Reason, @FromTable, @ToTable, @UserId, @Now)
                        """,
                        new { Id = trace.id, scope.TenantId, scope.BranchId, scope.TerminalId, CheckId = id,
                              Crid = request.ClientRequestId, request.Method, SaleId = check.sale_id,
                              Total = check.grand_total, ClosedAt = check.closed_at, ReasonCode = request.ReasonCode, Reason = reason,
                              FromTable = check.table_id, ToTable = toTableId, scope.UserId, Now = now },
                        cancellationToken: ct));
                }
                catch (Exception ex) when (IsUniqueViolation(ex))
                {
                    // A unique violation here means another request inserted a trace with the same
                    // key first, so this call backs off instead of repeating the money step.
                    return Results.Conflict(new { error = "Bu geri açma isteği zaten işleniyor.", code = "REOPEN_IN_PROGRESS" });
                }
            }
            else if (trace.status == "Failed")
            {
                // The status guard in the WHERE clause lets only a Failed row be restarted; the
                // local record is updated to match.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE restaurant_check_reopens SET status='Started', to_table_id=@ToTable WHERE id=@Id AND status='Failed'",
                    new { Id = trace.id, ToTable = toTableId }, cancellationToken: ct));
                trace = trace with { status = "Started", to_table_id = toTableId };
            }
        }

        // Parasal adım: bağlantı kapalıyken, kendi transaction'larıyla.
        var saleId = trace.original_sale_id;
        var returnId = trace.return_id;
        var cancelDocumentNo = trace.fiscal_cancel_document_no;
        string? warning = null;
        // A check with no sale id has no money to reverse and goes straight to the reopen
        // transaction.
        if (saleId is not null)
        {
            // IrreversibleStep is told before the reversal runs.
            irreversible.Begin();
            var money = await ReverseSaleForReopenAsync(factory, dialect,
                sales, fiscal, returns, user, scope, trace, request, reason, saleId, now, log, ct);
            if (money.Error is not null)
            {
                // Marking the trace Failed lets the client retry with the same request id; the
                // retry is evaluated again before any money step.
                await SetTraceStatusAsync(factory, trace.id, "Failed", ct);
                return money.Error;
            }
            // A step that returns null, such as Local cancelling, keeps any id already on the
            // trace instead of erasing it.
            returnId = money.ReturnId ?? returnId;
            cancelDocumentNo = money.CancelDocumentNo ?? cancelDocumentNo;
            warning = money.Warning;
        }

        // Atomik adım: masa senkronu + açma. Parasal adımları geri ALMAZ: olası
        // bir rollback'te iz "Started" kalır, aynı istekle tekrar denenir.
        try
        {
            // The delegate opens its own connection and Serializable transaction each time it is
            // called, so no state from a previous call carries over.
            return await RetryInnerAsync(http, async () =>
            {
                using var conn = factory.Create();
                conn.Open();
                using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    // ApplyAsync syncs the table and reopens the check inside this transaction,
                    // receiving the sale id and the audit data of the money step.
                    var outcome = await reopener.ApplyAsync(conn, tx, scope, id, saleId, toTableId,
                        new ReopenAuditInfo(request.Method, request.ReasonCode, reason, returnId, cancelDocumentNo, "REOPEN"), now, ct);
                    // On an occupied table nothing is committed and the trace stays Started, so
                    // the same request can be sent again with another table.
                    if (outcome == ReopenApplyOutcome.TableOccupied)
                    {
                        TransactionRetry.SafeRollback(tx);
                        return Results.Conflict(new
                        {
                            error = "Masa bu sırada doldu. Satış geri alındı; adisyonu açmak için boş bir masa seçin.",
                            code = "TABLE_OCCUPIED", salesReversed = true
                        });
                    }
                    // COALESCE keeps a return id or cancel number already stored when this attempt
                    // has none, e.g. on a resumed Local reopen.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE restaurant_check_reopens
                           SET status='Completed', completed_at=@Now, to_table_id=@ToTable,
                               return_id=COALESCE(@ReturnId, return_id),
                               fiscal_cancel_document_no=COALESCE(@CancelNo, fiscal_cancel_document_no)
                         WHERE id=@TraceId
                        """,
                        new { Now = now, ToTable = toTableId, ReturnId = returnId, CancelNo = cancelDocumentNo, TraceId = trace.id },
                        transaction: tx, cancellationToken: ct));
                    // The event is written in the same transaction, so it commits only together
                    // with the Completed status and the reopened check.
                    await RestaurantCheckReopenEvents.EmitAsync(conn, tx, dialect, scope.TenantId, trace.id, now, ct);
                    // The detail is read inside the transaction so the response shows the reopened
                    // state that is about to commit.
                    var detail = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                    tx.Commit();
                    return Results.Ok(new { ok = true, replayed = false, method = request.Method, returnId, fiscalCancelDocumentNo = cancelDocumentNo, warning, check = detail });
                }
                catch
                {
                    // Any failure rolls back the reopen and rethrows; the outer catch turns it
                    // into REOPEN_INCOMPLETE.
                    TransactionRetry.SafeRollback(tx);
                    throw;
                }
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // İz "Started" kalır; aynı istekle tekrar denenebilir.
            log.LogCritical(ex, "Adisyon geri açma YARIM kaldı: satış geri alındı ama adisyon açılamadı. Aynı istekle tekrar denenebilir. check={CheckId} saleId={SaleId}", id, saleId);
            // The trace keeps its Started status, so a retry with the same request id skips the
            // evaluation and resumes from the stored trace values.
            return Results.Json(new { error = "Satış geri alındı ama adisyon açılamadı. İşlemi tekrar deneyin; satış ikinci kez geri alınmaz.", code = "REOPEN_INCOMPLETE" }, statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>Geri açmanın parasal adımı. Yeniden deneme güvenli.</summary>
    private static async Task<MoneyStepResult> ReverseSaleForReopenAsync(
        IDbConnectionFactory factory, SqlDialect dialect,
        SalesService sales, FiscalCoordinator fiscal, ReturnsService returns,
        ClaimsPrincipal user, AuthenticatedScope scope, ReopenTraceRow trace, ReopenRestaurantCheckRequest request,
        string? reason, string saleId, DateTimeOffset now,
        Microsoft.Extensions.Logging.ILogger log, CancellationToken ct)
    {
        // The first connection only reads the sale's terminal and any earlier device cancellation;
        // it is closed before the sales, fiscal or returns services run.
        string saleTerminalId;
        string? cancelledNo;
        using (var conn = factory.Create())
        {
            // The sale's own terminal is used when present; a missing sale row or a null terminal
            // falls back to the caller's terminal.
            conn.Open();
            // Satış kaydı için gerçek terminal.
            saleTerminalId = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition("SELECT terminal_id FROM sales WHERE id=@Id AND tenant_id=@TenantId",
                    new { Id = saleId, scope.TenantId }, cancellationToken: ct))
                ?? scope.TerminalId;
            // Daha önce cihazdan iptal edildiyse cihaz yeniden iptal edilmez.
            cancelledNo = await conn.ExecuteScalarAsync<string?>(
                new CommandDefinition(
                    """
                    SELECT device_response_code FROM fiscal_transactions
                     WHERE sale_id=@Id AND status='FiscalCompleted' AND device_response_code LIKE 'CANCELLED:%' LIMIT 1
                    """,
                    new { Id = saleId }, cancellationToken: ct));
        }
        try
        {
            switch (request.Method)
            {
                case ReopenMethodLocal:
                    await sales.CancelSaleAsync(saleId, scope.TenantId, scope.BranchId, saleTerminalId, scope.UserId, ct);
                    return new MoneyStepResult(null, null, null, null);
                case ReopenMethodDeviceCancel:
                    // The cancel number is the text after the prefix, e.g. a response code of
                    // CANCELLED:A12 gives A12; it stays null when no earlier cancellation exists.
                    var cancelNo = cancelledNo?["CANCELLED:".Length..];
                    if (cancelledNo is null)
                    {
                        // The device is asked to cancel only when no completed cancellation is
                        // recorded for this sale.
                        var outcome = await fiscal.CancelCompletedSaleOnDeviceAsync(saleId, ct);
                        // An unconfirmed cancel is returned as an error; the caller then marks the
                        // trace Failed and the check stays closed.
                        if (!outcome.Confirmed)
                        {
                            log.LogWarning("Geri açma: cihaz iptali teyit edilmedi. check={CheckId} saleId={SaleId} kod={Code}", trace.check_id, saleId, outcome.Code);
                            return new MoneyStepResult(Results.Conflict(new
                            {
                                error = (outcome.Message ?? "Mali cihaz satışı iptal edemedi.") + " Adisyon kapalı kaldı; isterseniz \"İade ederek geri aç\" yolunu kullanın.",
                                code = "REOPEN_DEVICE_CANCEL_FAILED", deviceCode = outcome.Code
                            }), null, null, null);
                        }
                        // When the device returns no number, "-" is recorded so the trace holds a
                        // non-null cancel number that later COALESCE updates keep.
                        cancelNo = outcome.CancelDocumentNo ?? "-";
                        // The cancel number is saved on the trace at once, before the sale
                        // cancellation below, which may still throw.
                        await SetTraceMoneyAsync(factory, trace.id, null, cancelNo, ct);
                    }
                    // fiscalCancellationConfirmed is set because the device cancel has already happened.
                    // Without it, the same sale could be voided on the device twice.
                    await sales.CancelSaleAsync(saleId, scope.TenantId, scope.BranchId, saleTerminalId, scope.UserId, ct, fiscalCancellationConfirmed: true);
                    return new MoneyStepResult(null, null, cancelNo, null);
                case ReopenMethodRefund:
                    // Refunds are made idempotent through the returns table: the return is created
                    // with the client request id, so a repeat finds it here.
                    using (var countConn = factory.Create())
                    {
                        countConn.Open();
                        var existing = await countConn.ExecuteScalarAsync<long>(
                            new CommandDefinition("SELECT COUNT(*) FROM returns WHERE tenant_id=@TenantId AND client_request_id=@Crid",
                                new { scope.TenantId, Crid = request.ClientRequestId }, cancellationToken: ct));
                        if (existing > 0)
                        {
                            // Replay: iade daha önce yazılmış — yeniden yazılmaz.
                            await SetTraceMoneyAsync(factory, trace.id, request.ClientRequestId, null, ct);
                            // On a replay the client request id is reported as the return id and
                            // stored on the trace.
                            return new MoneyStepResult(null, request.ClientRequestId, null, null);
                        }
                    }
                    var sale = await returns.GetSaleAsync(saleId, scope, ct);
                    // Every line is refunded for its whole remaining returnable quantity and
                    // restocked, e.g. a line sold 3 with 1 already returned yields a return of 2.
                    var lines = sale.Lines.Where(l => l.ReturnableQuantity > 0)
                        .Select(l => new ReturnLineCommand(l.SaleLineId, l.ReturnableQuantity, "restock")).ToArray();
                    if (lines.Length == 0)
                        return new MoneyStepResult(Invalid("Bu satışta iade edilecek ürün kalmadı.", "NOTHING_TO_REFUND"), null, null, null);
                    // The first role claim names who processed the return; a user with no role
                    // claim is recorded as UNKNOWN.
                    var processedBy = user.FindAll("role").Select(c => c.Value).FirstOrDefault() ?? "UNKNOWN";
                    // The note joins a fixed prefix with the free-text reason, or with the reason
                    // code when no text was given.
                    var result = await returns.CreateAsync(new CreateReturnCommand(
                        request.ClientRequestId, saleId, "SALES_LIST",
                        "Adisyon geri açma — " + (reason ?? request.ReasonCode), scope, processedBy, lines), ct);
                    // The new return id is stored on the trace before this method returns, so it
                    // is kept even if the later reopen transaction fails.
                    await SetTraceMoneyAsync(factory, trace.id, result.ReturnId, null, ct);
                    return new MoneyStepResult(null, result.ReturnId, null, result.Warning);
                default:
                    return new MoneyStepResult(Invalid("Geçersiz geri açma yolu.", "REOPEN_METHOD_INVALID"), null, null, null);
            }
        }
        catch (SaleValidationException ex)
        {
            log.LogWarning("Geri açma: satış geri alınamadı. check={CheckId} saleId={SaleId} kod={Code}", trace.check_id, saleId, ex.Code);
            return new MoneyStepResult(Invalid(ex.Message, ex.Code), null, null, null);
        }
        catch (ReturnValidationException ex)
        {
            log.LogWarning("Geri açma: iade yazılamadı. check={CheckId} saleId={SaleId} kod={Code}", trace.check_id, saleId, ex.Code);
            return new MoneyStepResult(Invalid(ex.Message, ex.Code), null, null, null);
        }
    }

    /// <summary>
    /// The status filter makes only a Started trace change, so a Completed or already Failed trace
    /// is left as it is.
    /// </summary>
    private static async Task SetTraceStatusAsync(IDbConnectionFactory factory, string traceId, string status, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_check_reopens SET status=@Status WHERE id=@Id AND status='Started'",
            new { Id = traceId, Status = status }, cancellationToken: ct));
    }

    /// <summary>
    /// Null arguments leave their column unchanged, so a caller can set the return id or the cancel
    /// number without clearing the other.
    /// </summary>
    private static async Task SetTraceMoneyAsync(IDbConnectionFactory factory, string traceId,
        string? returnId, string? cancelNo, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE restaurant_check_reopens
               SET return_id=COALESCE(@ReturnId, return_id), fiscal_cancel_document_no=COALESCE(@CancelNo, fiscal_cancel_document_no)
             WHERE id=@Id
            """, new { Id = traceId, ReturnId = returnId, CancelNo = cancelNo }, cancellationToken: ct));
    }

    /// <summary>Kapalı adisyona devam: aynı müşteri bilgileriyle yeni adisyon açar ve
    /// eskisine bağlar. Idempotency <c>client_request_id</c> ile.</summary>
    private static async Task<IResult> ContinueCheckAsync(
        string id, ContinueRestaurantCheckRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http,
        TimeProvider clock, CancellationToken ct)
    {
        // Unlike reopening, this path checks only the request id format before loading the trace
        // and the check.
        if (!Ulid.IsValid(request.ClientRequestId)) return Invalid("Geçersiz istek kimliği.", "INVALID_CLIENT_REQUEST_ID");
        var scope = AuthenticatedScope.From(user);
        ReopenCandidateRow? check;
        using (var conn = factory.Create())
        {
            conn.Open();

            var trace = await LoadReopenTraceAsync(conn, null, scope, request.ClientRequestId, ct);
            // A continue trace that already holds the new check id is answered with that check's
            // detail, without opening another one.
            if (trace is not null && trace.method == ReopenMethodContinue && trace.new_check_id is not null)
            {
                var detail = await LoadCheckDetailAsync(conn, null, scope, trace.new_check_id, ct);
                return Results.Ok(detail);
            }
            // Any other trace under this request id, whether another method or an unfinished
            // continue, is treated as a reused key.
            if (trace is not null) return Results.Conflict(new { error = "Aynı istek kimliği farklı içerikle kullanıldı.", code = "IDEMPOTENCY_KEY_REUSED" });

            check = await LoadReopenCandidateAsync(conn, null, dialect, scope, id, ct);
        }
        if (check is null) return NotFound();
        // ContinueBlockedReason decides from the loaded check row alone whether continuing is
        // allowed.
        var block = ContinueBlockedReason(check);
        if (block is not null)
            return Results.Conflict(new { error = block, code = "CONTINUE_NOT_AVAILABLE" });

        // Yeni adisyon: masa adisyonunda istenen (yoksa aynı) masa; diğerlerinde masa yok.
        var note = "Devam — #" + check.check_no;
        // A table check continues on the requested table, or on its own table when none is given;
        // other check types get no table.
        var tableId = check.check_type == "Table"
            ? (NormalizeOptional(request.TargetTableId) ?? check.table_id)
            : null;
        // The new check reuses the client request id, so it can be found again below; a guest
        // count below 1 becomes 1 and delivery fields are copied only for delivery checks.
        var opened = await OpenCheckAsync(new OpenRestaurantCheckRequest(
            request.ClientRequestId, check.check_type, tableId,
            (int)Math.Max(1, check.guest_count), note, check.cari_id,
            check.customer_phone_snapshot, check.customer_name_snapshot,
            check.check_type == "Delivery" ? check.delivery_address_snapshot : null,
            check.check_type == "Delivery" ? check.delivery_region_snapshot : null,
            check.check_type == "Delivery" ? check.delivery_courier_name : null,
            check.check_type == "Delivery" ? check.collection_method : null),
            user, factory, dialect, http, clock, ct);
        // Any non-success result from OpenCheckAsync is returned without linking or a trace.
        if (!IsSuccess(opened)) return opened;

        // Yeni adisyonun kimliği aynı istek kimliğiyle bulunur.
        var now = clock.GetUtcNow();
        using var conn2 = factory.Create();
        conn2.Open();
        // The new check is found by tenant and the shared client request id rather than by reading
        // the result of OpenCheckAsync.
        var newId = await conn2.ExecuteScalarAsync<string?>(
            new CommandDefinition("SELECT id FROM restaurant_checks WHERE tenant_id=@TenantId AND client_request_id=@Crid",
                new { scope.TenantId, Crid = request.ClientRequestId }, cancellationToken: ct));
        // If no check with that request id is found, the open result is returned unchanged and no
        // link or trace is written.
        if (newId is null) return opened;
        using var tx = conn2.BeginTransaction();
        try
        {
            // The IS NULL guard sets the link only once; a check already linked keeps its original
            // link.
            await conn2.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_checks SET supplement_of_check_id=@Original, row_version=row_version+1
                 WHERE id=@Id AND supplement_of_check_id IS NULL
                """, new { Id = newId, Original = id }, transaction: tx, cancellationToken: ct));
            // Both checks get a change-log entry, so the new check and the original each record
            // the link.
            await InsertChangeLogAsync(conn2, tx, scope, newId, "RestaurantCheck", newId, "ContinuationLinked", now, ct);
            await InsertChangeLogAsync(conn2, tx, scope, id, "RestaurantCheck", id, "CheckContinued", now, ct);
            var traceId = Ulid.NewUlid(now).ToString();
            // The trace is written directly as Completed with the new check id, which the replay
            // lookup at the top of this method reads.
            await conn2.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_reopens
                  (id, tenant_id, branch_id, terminal_id, check_id, client_request_id, method, status, original_sale_id,
                   original_total, original_closed_at, new_check_id, from_table_id, to_table_id, user_id, created_at, completed_at)
                VALUES
                  (@Id, @TenantId, @BranchId, @TerminalId, @CheckId, @Crid, 'Continue', 'Completed', @SaleId,
                   @Total, @ClosedAt, @NewId, @FromTable, @ToTable, @UserId, @Now, @Now)
                """,
                new { Id = traceId, scope.TenantId, scope.BranchId, scope.TerminalId, CheckId = id,
                      Crid = request.ClientRequestId, SaleId = check.sale_id, Total = check.grand_total, ClosedAt = check.closed_at,
                      NewId = newId, FromTable = check.table_id, ToTable = tableId, scope.UserId, Now = now },
                transaction: tx, cancellationToken: ct));
            // The event, the link and the trace commit together or not at all.
            await RestaurantCheckReopenEvents.EmitAsync(conn2, tx, dialect, scope.TenantId, traceId, now, ct);
            var detail = await LoadCheckDetailAsync(conn2, tx, scope, newId, ct);
            tx.Commit();
            // The response is 201 with the new check's location and its detail, not the original
            // check.
            return Results.Created("/restaurant/checks/" + newId, detail);
        }
        catch
        {
            // A failure rolls back the link, logs, trace and event and rethrows; the new check
            // opened by OpenCheckAsync is not part of this transaction.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }
}
