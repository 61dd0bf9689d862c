/*
 * Handles three changes to a restaurant check: replacing its kitchen note, assigning a courier and
 * redeeming a linked customer's loyalty points as a discount. The public-facing wrappers reject
 * bad request fields before touching the database, then hand a closure for the check id to
 * RunCheckMutationAsync. Each Once method opens its own connection and a serializable transaction,
 * then loads the check within the caller's scope and checks its state. It writes its rows and a
 * change-log entry, reloads the check detail, commits and returns that detail. Validation failures
 * return through Rollback, and any exception is rolled back and rethrown.
 */
using System.Data;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dapper;
using Drabeno.Drivers.ReceiptPrinter.EscPos;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Authorization;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Optimistic concurrency is optional: a null RowVersion in the request skips the version
    /// check, and any real write bumps row_version.
    /// </summary>
    private static async Task<IResult> SetNoteOnceAsync(string id, SetRestaurantCheckNoteRequest request,
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        CommittedWork committed, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The normalized note is both compared and stored, so the no-change test below compares
        // values in the same form.
        var note = OrderNotes.Normalize(request.Note);
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            // Only checks whose lifecycle_status is exactly "Open" may have their note changed;
            // every other status is rejected.
            if (check.lifecycle_status != "Open")
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // Mutfak notunda değişiklik yoksa hiçbir şey yazmadan mevcut
            // adisyonu döndür.
            if (string.Equals(check.note, note, StringComparison.Ordinal))
            {
                // The no-change path still commits the read-only transaction and returns current
                // detail, but writes no change log, updates no kitchen tickets and queues no print
                // jobs.
                var existing = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Results.Ok(existing);
            }

            // Example: the request carries RowVersion 5 but the row is already at 6, so the WHERE
            // matches nothing and zero rows are updated.
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE restaurant_checks SET note=@Note, row_version=row_version+1, last_modified_by_user_id=@UserId
                 WHERE id=@Id AND (@RowVersion IS NULL OR row_version=@RowVersion)
                """,
                new { Note = note, UserId = scope.UserId, Id = id, RowVersion = request.RowVersion }, tx, cancellationToken: ct));
            // The check was found just above in the same transaction, so zero updated rows means
            // the row version did not match, and the result is 409 VERSION_CONFLICT.
            if (updated == 0)
                return Rollback(tx, Results.Conflict(new { error = "Adisyon başka bir kasada değişti; yenileyip tekrar deneyin.", code = "VERSION_CONFLICT" }));

            // The log entry uses the check id both as the check reference and as the entity id.
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "NoteSet", now, ct);

            // Mutfak fişlerindeki sipariş notunu da güncelle.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE kitchen_tickets SET order_note=@Note WHERE check_id=@Id",
                new { Note = note, Id = id }, tx, cancellationToken: ct));

            // Print jobs are inserted in the same transaction, so a later failure rolls them back
            // together with the note.
            var jobIds = await EnqueueNoteUpdatedTicketsAsync(conn, tx, dialect, scope,
                id, check.customer_name_snapshot, note, now, ct);

            var response = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            // Job ids are published only after Commit succeeds; on early returns and exceptions,
            // committed is left untouched.
            committed.JobIds = jobIds;
            return Results.Ok(response);
        }
        catch
        {
            // Early returns use Rollback; this path covers exceptions only, and the original
            // exception is rethrown.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Adisyon notu değiştiğinde, adisyonun kalemlerinin gönderildiği her
    /// hazırlık yazıcısına kalemsiz bir "not güncellendi" fişi kuyruğa ekler.
    /// </summary>
    private static async Task<List<string>> EnqueueNoteUpdatedTicketsAsync(IDbConnection conn, IDbTransaction tx,
        SqlDialect dialect, AuthenticatedScope scope, string checkId, string customerName, string? newNote,
        DateTimeOffset now, CancellationToken ct)
    {
        // Every skip condition returns this list empty, so callers never get null.
        var jobIds = new List<string>();
        // The gates run in order: branch feature flag, the note-change document setting, then the
        // setting for this check's preparation document code. The printer query runs only if all
        // three pass.
        var ticketEnabled = await IsFeatureEnabledAsync(conn, tx, dialect, scope,
            "preparation_ticket_enabled", ct);
        if (!ticketEnabled) return jobIds;
        // Not değişikliği fişi ve adisyonun hazırlık fişi belge ayarlarında
        // etkin olmalı.
        if (!await DocumentPrintSettings.IsEnabledAsync(conn, tx, scope.TenantId, scope.BranchId,
                "NOT_DEGISIKLIGI_FISI", ct)) return jobIds;
        // The preparation document code depends on the check, so its enablement is checked
        // separately from the note-change document.
        var prepCode = await DocumentPrintCatalog.PreparationCodeForCheckAsync(conn, tx, checkId, ct);
        if (!await DocumentPrintSettings.IsEnabledAsync(conn, tx, scope.TenantId, scope.BranchId, prepCode, ct)) return jobIds;
        // Yalnız iptal edilmemiş kalemlerin gönderildiği yazıcılar.
        var printerIds = (await conn.QueryAsync<string>(new CommandDefinition(
            """
            SELECT DISTINCT d.printer_id
              FROM restaurant_line_dispatches d
              JOIN restaurant_check_lines l ON l.id=d.check_line_id
             WHERE l.check_id=@CheckId AND d.action='ADD' AND NOT l.is_voided
             ORDER BY d.printer_id
            """, new { CheckId = checkId }, tx, cancellationToken: ct))).ToList();
        // A check whose only dispatched lines are voided, or whose lines were never dispatched,
        // has no target printers and produces no tickets.
        if (printerIds.Count == 0) return jobIds;
        // QuerySingleAsync throws unless exactly one row matches. The users and terminals joins
        // are inner joins, while the table join is a LEFT JOIN, so table_name may be null. A throw
        // here reaches the caller's catch and undoes the note update.
        var checkInfo = await conn.QuerySingleAsync<CheckPrintInfoRow>(new CommandDefinition(
            """
            SELECT c.check_no, c.check_type, t.name AS table_name, u.full_name AS cashier_name,
                   tm.name AS terminal_name
              FROM restaurant_checks c
              LEFT JOIN restaurant_tables t ON t.id=c.table_id
              JOIN users u ON u.id=@UserId
              JOIN terminals tm ON tm.id=c.terminal_id
             WHERE c.id=@CheckId
            """, new { CheckId = checkId, UserId = scope.UserId }, tx, cancellationToken: ct));

        // Paket siparişlerde ayrıca paket hazırlık fişi özelliği etkin olmalı.
        var isPackage = checkInfo.check_type == "Delivery";
        // Delivery checks also need the delivery preparation ticket flag; other check types skip
        // this test.
        if (isPackage && !await IsFeatureEnabledAsync(conn, tx, dialect, scope,
                "delivery_preparation_ticket_enabled", ct)) return jobIds;
        // A null note prints the locale's NoteRemoved text, and every ticket carries the
        // NoteUpdatedStamp banner.
        var labels = ReceiptStrings.For(PrintLocale.Current());
        foreach (var printerId in printerIds)
        {
            // If no printer profile row exists, the printer id itself is used as the printed name.
            var printerName = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT name FROM printer_profiles WHERE id=@Id", new { Id = printerId }, tx, cancellationToken: ct))
                ?? printerId;
            // The ticket has no items and uses check_no for both SaleId and ReceiptNumber, so it
            // only announces the note change.
            var data = new PreparationTicketData(SaleId: checkInfo.check_no, ReceiptNumber: checkInfo.check_no,
                PrinterProfileId: printerId, PrinterName: printerName, CreatedAt: now,
                CashierName: checkInfo.cashier_name, TerminalName: checkInfo.terminal_name,
                OrderType: checkInfo.check_type, TableName: checkInfo.table_name,
                CustomerName: customerName, SaleNote: newNote ?? labels.NoteRemoved,
                Items: Array.Empty<PreparationTicketItem>(), IsReprint: false,
                Locale: labels.Locale, Banner: labels.NoteUpdatedStamp);
            // One job is queued per distinct printer; for example, lines sent to two printers
            // yield two job ids in printer_id order.
            jobIds.Add(await InsertPreparationPrintJobAsync(conn, tx, scope, printerId, checkId, null, data, false, now, ct));
        }
        return jobIds;
    }

    /// <summary>Adisyon sipariş anında ödenip kapatılmış ve satışı iade edilmemiş mi?</summary>
    private static async Task<bool> IsSettledAtOrderAsync(IDbConnection conn, IDbTransaction tx, string id, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            """
            SELECT COUNT(*) FROM restaurant_checks c
             WHERE c.id=@Id AND c.lifecycle_status='Closed' AND c.settled_at_order=1
               AND NOT EXISTS (SELECT 1 FROM sales s WHERE s.id=c.sale_id AND s.status='Refunded')
            """, new { Id = id }, tx, cancellationToken: ct)) > 0;

    /// <summary>
    /// At least one of CourierUserId or CourierId must be non-blank; otherwise the request is
    /// rejected without opening a connection.
    /// </summary>
    private static Task<IResult> AssignCourierAsync(string id, AssignCourierRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, CourierDispatchService couriers,
        HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.CourierUserId) && string.IsNullOrWhiteSpace(request.CourierId))
            return Task.FromResult<IResult>(Invalid("Kurye seçilmelidir.", null));

        return RunCheckMutationAsync(http, [id], () =>
            AssignCourierOnceAsync(id, request, user, factory, couriers, clock, ct), ct,
            authorizeCheck: true);
    }

    /// <summary>
    /// No row-version check is made here, so a courier assignment overwrites whatever version the
    /// check is at.
    /// </summary>
    private static async Task<IResult> AssignCourierOnceAsync(string id, AssignCourierRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, CourierDispatchService couriers, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            // Besides open checks, a closed check that was settled at order time may take a
            // courier, as long as its sale is not refunded.
            if (check.lifecycle_status != "Open" && !await IsSettledAtOrderAsync(conn, tx, id, ct))
                return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));

            // The resolver decides whether the courier is a courier actor or a plain user id. Any
            // failure it reports is passed back with its own body and status code.
            var (courierIsActor, actor, bodyFailure) = await couriers.ResolveCourierForCheckAsync(conn, tx, scope,
                request.CourierId, request.CourierUserId, now, ct);
            if (bodyFailure is not null)
                return Rollback(tx, Results.Json(bodyFailure.Body, statusCode: bodyFailure.StatusCode));

            var courierUserId = request.CourierUserId;
            // In the actor path, the courier user id comes from the resolved actor rather than the
            // request, and the dispatch record is created before the check row is updated.
            if (courierIsActor)
            {
                // The resolver can report an actor path without returning an actor; that case is
                // treated as no courier chosen.
                if (actor is null) return Rollback(tx, Invalid("Kurye seçilmelidir.", "COURIER_REQUIRED"));
                courierUserId = actor.UserId;
                var dispatchFailure = await couriers.AssignFromCheckAsync(conn, tx, scope, id, actor,
                    NormalizeOptional(request.PromisedAt), now, ct);
                if (dispatchFailure is not null)
                    return Rollback(tx, Results.Json(dispatchFailure.Body, statusCode: dispatchFailure.StatusCode));
            }
            else
            {
                // Kurye doğrudan aktif bir kullanıcı kaydı olarak doğrulanır.
                var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM users WHERE id=@Id AND tenant_id=@TenantId AND is_active",
                    new { Id = request.CourierUserId, scope.TenantId }, tx, cancellationToken: ct));
                // The user must be active and belong to the caller's tenant; a null CourierUserId
                // matches no row and ends here too.
                if (exists == 0) return Rollback(tx, Invalid("Kurye kullanıcısı bulunamadı.", "COURIER_NOT_FOUND"));
            }

            // COALESCE keeps the current courier when courierUserId is null, but promised_at is
            // always overwritten with the normalized request value.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_checks SET courier_user_id=COALESCE(@CourierId, courier_user_id), promised_at=@PromisedAt, row_version=row_version+1, last_modified_by_user_id=@UserId WHERE id=@Id",
                new { CourierId = courierUserId, PromisedAt = NormalizeOptional(request.PromisedAt), UserId = scope.UserId, Id = id }, tx, cancellationToken: ct));
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "CourierAssigned", now, ct);
            var response = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(response);
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    // ============================================================
    // Sadakat puanı kullanımı: açık adisyonda, bağlı cariden düşülerek
    // kurus_per_point × puan adisyon indirimi olarak uygulanır.
    // ============================================================
    private static Task<IResult> RedeemLoyaltyAsync(string id, LoyaltyRedeemRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        // Zero or negative point counts are rejected before any database work.
        if (request.Points <= 0) return Task.FromResult<IResult>(Invalid("Kullanılacak puan sıfırdan büyük olmalıdır.", "INVALID_POINTS"));
        // ClientRequestId must be a valid ULID because it becomes the idempotency key stored on
        // the adjustment row.
        if (!Ulid.IsValid(request.ClientRequestId)) return Task.FromResult<IResult>(Invalid("Geçersiz istek kimliği.", null));
        return RunCheckMutationAsync(http, [id], () =>
            RedeemLoyaltyOnceAsync(id, request, user, factory, dialect, clock, ct), ct,
            authorizeCheck: true);
    }

    /// <summary>
    /// Redemption posts two rows in one transaction, a Discount adjustment on the check and a
    /// negative loyalty ledger entry, then recomputes the check totals.
    /// </summary>
    private static async Task<IResult> RedeemLoyaltyOnceAsync(string id, LoyaltyRedeemRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Replay detection looks up the request id across all adjustments, not just this
            // check's. A repeated request returns the current detail of the requested check and
            // does not deduct points again.
            var replay = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                "SELECT check_id FROM restaurant_check_adjustments WHERE client_request_id=@Crid", new { Crid = request.ClientRequestId }, tx, cancellationToken: ct));
            if (replay is not null)
            {
                var existing = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
                tx.Commit();
                return Results.Ok(existing);
            }

            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null) return Rollback(tx, NotFound());
            if (check.lifecycle_status != "Open") return Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN"));
            // Points come from the customer linked through cari_id, so a check with no linked
            // customer cannot redeem.
            if (string.IsNullOrWhiteSpace(check.cari_id))
                return Rollback(tx, Invalid("Puan kullanmak için adisyona müşteri bağlı olmalı.", "LOYALTY_NO_CUSTOMER"));

            // BoolAsInt makes is_enabled readable as an integer across dialects; a missing
            // settings row counts as disabled.
            var settings = await conn.QuerySingleOrDefaultAsync<LoyaltyRedeemSettingsRow>(new CommandDefinition(
                $"SELECT {dialect.BoolAsInt("is_enabled")} AS is_enabled, kurus_per_point FROM loyalty_settings WHERE tenant_id=@TenantId",
                new { scope.TenantId }, tx, cancellationToken: ct));
            if (settings is null || settings.is_enabled == 0)
                return Rollback(tx, Invalid("Sadakat programı aktif değil.", "LOYALTY_DISABLED"));

            // The balance is the sum of all ledger entries, with redemptions stored as negatives;
            // for example, 500 earned and 200 redeemed leaves 300.
            var balance = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(SUM(points),0) FROM loyalty_ledger WHERE tenant_id=@TenantId AND customer_id=@CustomerId",
                new { scope.TenantId, CustomerId = check.cari_id }, tx, cancellationToken: ct));
            if (balance < request.Points)
                return Rollback(tx, Invalid("Yetersiz puan.", "LOYALTY_INSUFFICIENT_POINTS"));

            // Example: 150 points at 10 kurus_per_point gives a discount of 1500.
            var discountAmount = request.Points * settings.kurus_per_point;
            var subtotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(SUM(line_total),0) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
                new { CheckId = id }, tx, cancellationToken: ct));
            // Only active Discount and Complimentary adjustments count toward the cap; cancelled
            // ones are excluded.
            var otherDiscounts = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(SUM(amount),0) FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type IN ('Discount','Complimentary')",
                new { CheckId = id }, tx, cancellationToken: ct));
            // Example: a subtotal of 10000 with 8000 already discounted rejects a 2500 redemption,
            // since 10500 exceeds 10000; reaching the subtotal exactly is allowed.
            if (otherDiscounts + discountAmount > subtotal)
                return Rollback(tx, Invalid("Puan indirimi adisyon toplamını aşamaz.", "LOYALTY_EXCEEDS_TOTAL"));

            var adjustmentId = Ulid.NewUlid(now);
            // The same user is stored as both requester and authorizer, and the stored
            // client_request_id is what the replay check above finds.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO restaurant_check_adjustments
                 (id, check_id, check_line_id, adjustment_type, amount, percent_bp, reason,
                  requested_by_user_id, authorized_by_user_id, created_at, client_request_id)
                VALUES
                 (@Id, @CheckId, NULL, 'Discount', @Amount, NULL, 'Puan kullanımı',
                  @UserId, @UserId, @Now, @Crid)
                """,
                new { Id = adjustmentId, CheckId = id, Amount = discountAmount, UserId = scope.UserId, Now = now, Crid = request.ClientRequestId }, tx, cancellationToken: ct));
            // The ledger row stores the points as a negative amount, which lowers the balance
            // computed above for later redemptions.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO loyalty_ledger (id, tenant_id, customer_id, points, kind, check_id, note, created_at)
                VALUES (@Id, @TenantId, @CustomerId, @Points, 'Redeem', @CheckId, 'Puan kullanımı', @Now)
                """,
                new { Id = Ulid.NewUlid(now), scope.TenantId, CustomerId = check.cari_id, Points = -request.Points, CheckId = id, Now = now }, tx, cancellationToken: ct));
            // Totals are recomputed after both inserts, so the response detail reflects the new
            // discount.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            // This log entry points at the new adjustment rather than at the check itself.
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckAdjustment", adjustmentId, "LoyaltyRedeemed", now, ct);

            var response = await LoadCheckDetailAsync(conn, tx, scope, id, ct);
            tx.Commit();
            return Results.Ok(response);
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }
}
