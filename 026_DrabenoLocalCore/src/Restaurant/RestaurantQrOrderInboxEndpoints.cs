/*
 * Serves the QR table-order approval queue over three authorized HTTP routes: list pending QR
 * lines grouped per check, accept a check (optionally rejecting some lines first), and reject
 * lines. Accept and reject each run an attempt through
 * RestaurantOrderEndpoints.RunCheckMutationAsync, keyed by the check id. Each attempt opens its
 * own connection and serializable transaction, and first calls CountPendingQrLinesAsync as an
 * ownership and emptiness gate. RejectCoreAsync is the shared rejection step: it voids the lines,
 * recomputes totals, writes the change log and may cancel the check. Accept then dispatches
 * whatever is still pending, commits, and signals print jobs only after the commit.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR masa siparişi onay kuyruğu + parça parça kabul/red.
/// Timeout worker AYNI <see cref="RejectCoreAsync"/> yolunu kullanır.
/// Tüm komutlar <c>serializable</c> + <c>SafeRollback</c>.
/// </summary>
public static class RestaurantQrOrderInboxEndpoints
{
    /// <summary>
    /// Timeout-red sebep metni — self-order ekranı bunu "zaman aşımı" olarak ayırt eder; kasanın kendi
    /// reddi farklı sebeple yapılır. Bu sabit DEĞİŞMEZ, aksi ayırıcı sessizce kırılır.
    /// </summary>
    public const string TimeoutReason = "Zaman aşımı: sipariş süresinde onaylanmadı";

    /// <summary>
    /// Registers the list, accept and reject routes, all behind the same "restaurant.check.manage"
    /// policy, and returns the builder so registration can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantQrOrderInboxEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/restaurant/qr-orders/pending", ListPendingAsync)
            .RequireAuthorization("restaurant.check.manage");

        app.MapPost("/restaurant/qr-orders/{checkId}/accept", AcceptAsync)
            .RequireAuthorization("restaurant.check.manage");

        app.MapPost("/restaurant/qr-orders/{checkId}/reject", RejectAsync)
            .RequireAuthorization("restaurant.check.manage");

        return app;
    }

    /// <summary>
    /// One flat row per pending QR line, with its check, table and hall columns repeated. Property
    /// names match the SQL aliases because Dapper binds columns by name, and timestamps arrive as
    /// text.
    /// </summary>
    private sealed record PendingRow(
        string check_id, string check_no, string check_type, string? table_id, string? table_name,
        string? hall_name, string? customer_name, string opened_at,
        string line_id, long line_no, string product_name, long quantity, string unit, long line_total,
        string? note, string? added_at);

    /// <summary>
    /// Builds the queue without a transaction in two round trips: first the pending lines, then all
    /// their modifiers in one IN query. It then groups the lines per check in memory.
    /// </summary>
    private static async Task<IResult> ListPendingAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The branch settings supply the SLA minutes used for the overdue flag below; they are
        // also echoed back with the timeout minutes and the auto-accept mode.
        var ops = await RestaurantQrSecurity.LoadSettingsAsync(conn, null, scope.BranchId, ct);
        // Captured once so every check's age is measured against the same instant.
        var now = clock.GetUtcNow();
        // Returns only open checks in the caller's tenant and branch, and only non-voided QR lines
        // still in kitchen status Pending. The ORDER BY also fixes the order of checks, because
        // GroupBy below keeps first-seen order.
        var rows = (await conn.QueryAsync<PendingRow>(new CommandDefinition(
            $"""
            SELECT c.id AS check_id, c.check_no, c.check_type, c.table_id, t.name AS table_name, h.name AS hall_name,
                   c.customer_name_snapshot AS customer_name, {dialect.TimestampAsText("c.opened_at")} AS opened_at,
                   l.id AS line_id, l.line_no, l.product_name, l.quantity, l.unit, l.line_total, l.note,
                   {dialect.TimestampAsText("l.added_at")} AS added_at
              FROM restaurant_check_lines l
              JOIN restaurant_checks c ON c.id = l.check_id
              LEFT JOIN restaurant_tables t ON t.id = c.table_id
              LEFT JOIN restaurant_halls h ON h.id = t.hall_id
             WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND c.lifecycle_status='Open'
               AND l.line_source='QR' AND l.kitchen_status='Pending' AND NOT l.is_voided
             ORDER BY c.opened_at, c.check_no, l.line_no
            """, new { scope.TenantId, scope.BranchId }, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();

        // With no pending lines the modifier query is skipped entirely and an empty list is used.
        var lineIds = rows.Select(r => r.line_id).Distinct().ToArray();
        var mods = lineIds.Length == 0 ? new List<(string check_line_id, string modifier_name_snapshot)>()
            : (await conn.QueryAsync<(string check_line_id, string modifier_name_snapshot)>(new CommandDefinition(
                "SELECT check_line_id, modifier_name_snapshot FROM restaurant_check_line_modifiers WHERE check_line_id IN @Ids ORDER BY created_at, id",
                new { Ids = lineIds }, flags: CommandFlags.Buffered, cancellationToken: ct))).ToList();
        // A lookup yields an empty sequence for a line without modifiers, so the indexer below
        // never returns null; modifiers keep their created_at, id order.
        var modsByLine = mods.ToLookup(m => m.check_line_id, m => m.modifier_name_snapshot, StringComparer.Ordinal);

        var checks = rows.GroupBy(r => r.check_id, StringComparer.Ordinal).Select(g =>
        {
            var first = g.First();
            // Takes the smallest non-null added_at text (string Min over an all-null sequence
            // gives null) and falls back to the check's opened_at.
            var minAdded = g.Select(x => x.added_at).Where(x => x is not null).Min() ?? first.opened_at;
            // Age in whole seconds, clamped at 0 for future stamps; unparseable text gives 0.
            // Example: added 10:00:00, now 10:07:30 gives 450; with a 5-minute SLA, 450 > 300
            // marks it overdue.
            var ageSeconds = minAdded is { } a && DateTimeOffset.TryParse(a, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed) ? (int)Math.Max(0, (now - parsed).TotalSeconds) : 0;
            return new
            {
                check_id = first.check_id,
                check_no = first.check_no,
                check_type = first.check_type,
                table_id = first.table_id,
                table_name = first.table_name,
                hall_name = first.hall_name,
                customer_name = first.customer_name,
                oldest_added_at = minAdded,
                age_seconds = ageSeconds,
                overdue_sla = ageSeconds > ops.PendingSlaMinutes * 60,
                total = g.Sum(x => x.line_total),
                lines = g.Select(x => new { id = x.line_id, product_name = x.product_name, quantity = x.quantity, unit = x.unit, line_total = x.line_total, note = x.note, modifiers = modsByLine[x.line_id].ToArray() }).ToArray(),
            };
        }).ToArray();
        // The response carries the settings alongside the checks so the client can show SLA and
        // timeout thresholds without a second call.
        return Results.Ok(new { checks, pending_sla_minutes = ops.PendingSlaMinutes, pending_timeout_minutes = ops.PendingTimeoutMinutes, auto_accept_mode = ops.AutoAcceptMode });
    }

    /// <summary>
    /// The accept route keeps a CommittedWork object outside the attempt. JobIds is assigned only
    /// after tx.Commit in AcceptOnceAsync, so the signal after the mutation reflects only committed
    /// print jobs.
    /// </summary>
    private static async Task<IResult> AcceptAsync(
        string checkId, AcceptQrOrderRequest? request, ClaimsPrincipal user, IDbConnectionFactory factory,
        IPrinterResolver resolver, PrintJobQueueSignal signal, SqlDialect dialect, TimeProvider clock, HttpContext http, CancellationToken ct)
    {
        var committed = new RestaurantOrderEndpoints.CommittedWork();
        var result = await RestaurantOrderEndpoints.RunCheckMutationAsync(
            http,
            [checkId],
            () => AcceptOnceAsync(checkId, request, user, factory, resolver, dialect, clock, committed, ct),
            ct);

        // Notify-after-commit: commit edilmiş yazıcı job'ları için sinyal ver.
        await committed.SignalPrintJobsAsync(signal, ct);
        return result;
    }

    /// <summary>
    /// One accept attempt runs in a fixed order: gate on pending count, optional partial rejection,
    /// dispatch of the rest, change log, commit. Every early exit rolls back the transaction.
    /// </summary>
    private static async Task<IResult> AcceptOnceAsync(
        string checkId, AcceptQrOrderRequest? request, ClaimsPrincipal user, IDbConnectionFactory factory,
        IPrinterResolver resolver, SqlDialect dialect, TimeProvider clock,
        RestaurantOrderEndpoints.CommittedWork committed, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the counts and the updates below consistent with concurrent
        // accepts or rejects on the same check.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // A result of -1 means no open check in the caller's tenant and branch, so it maps to
            // 404. A result of 0 maps to 400 with NO_PENDING_QR_LINES.
            var pending = await CountPendingQrLinesAsync(conn, tx, scope, checkId, ct);
            if (pending < 0) return Rollback(tx, Results.NotFound(new { error = "Adisyon bulunamadı." }));
            if (pending == 0) return Rollback(tx, Results.BadRequest(new { error = "Bekleyen QR siparişi yok.", code = "NO_PENDING_QR_LINES" }));

            // Önce reddedilecek kalemler (varsa); redden sonra hiç bekleyen QR satır kalmadıysa
            // aşağıdaki dispatch çağrısı atlanır (boşuna job üretmez).
            var rejected = 0;
            // A null request, or one with an empty RejectLineIds, skips rejection and accepts
            // every pending line.
            if (request?.RejectLineIds is { Count: > 0 })
            {
                // A blank reason falls back to the default text; otherwise the trimmed text is
                // stored.
                var reason = string.IsNullOrWhiteSpace(request.RejectReason) ? "Kalem kasa tarafından reddedildi" : request.RejectReason.Trim();
                // Ids that are not pending QR lines of this check fail RejectCoreAsync's WHERE
                // clause. So rejected may be smaller than requested, or zero, and acceptance still
                // continues.
                var outcome = await RejectCoreAsync(conn, tx, dialect, scope, checkId, request.RejectLineIds, reason, now, ct);
                rejected = outcome.Rejected;
                if (outcome.Cancelled)
                {
                    // Red→otomatik iptal tetiklendi: adisyon artık Cancelled — aşağıdaki dispatch çağrısı
                    // "CHECK_NOT_OPEN" döndürüp transaction'ı geri alırdı; erken ve başarılı tamamla.
                    tx.Commit();
                    return Results.Ok(new { accepted = false, rejected_lines = rejected, check_cancelled = true, check_id = checkId, lines_converted = 0 });
                }

                // Kalanları tekrar say — bekleyen kalmadıysa dispatch'e geçilmez.
                var remaining = await CountPendingQrLinesAsync(conn, tx, scope, checkId, ct);
                // The check is still open here, so this is not -1. Zero means everything pending
                // was rejected but the check survived (non-QR source, posted payment or other
                // active lines), so the rejection alone is committed.
                if (remaining == 0)
                {
                    tx.Commit();
                    return Results.Ok(new { accepted = false, rejected_lines = rejected, check_cancelled = false, check_id = checkId, lines_converted = 0 });
                }
            }

            // The string built from a fresh ULID taken at now is passed as the dispatch
            // identifier.
            var core = await RestaurantOrderEndpoints.DispatchPendingLinesCoreAsync(
                conn, tx, scope, checkId, "QR-ACC-" + Ulid.NewUlid(now), resolver, dialect, clock, ct);

            // Rolling back here also undoes any partial rejection done earlier in the same
            // transaction.
            if (core.NotFound) return Rollback(tx, Results.NotFound(new { error = "Adisyon bulunamadı." }));
            if (core.NotOpen) return Rollback(tx, Results.BadRequest(new { error = "Adisyon açık değil.", code = "CHECK_NOT_OPEN" }));

            // The log entry is written inside the transaction, so it commits or rolls back
            // together with the dispatch.
            await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId, "SelfOrderAccepted", now, ct);
            tx.Commit();
            // Set only after a successful commit; the accept route reads it to signal the print
            // queue.
            committed.JobIds = core.JobIds;
            // lines_converted is the number of job ids returned by dispatch, not a count of lines.
            return Results.Ok(new { accepted = true, rejected_lines = rejected, check_cancelled = false, check_id = checkId, lines_converted = core.JobIds.Count });
        }
        catch
        {
            // Any exception rolls back and is rethrown, so RunCheckMutationAsync sees the failure.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    // ------------------------------------------------------------------ REJECT

    private static Task<IResult> RejectAsync(
        string checkId, RejectQrOrderRequest? request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, HttpContext http, CancellationToken ct) =>
        RestaurantOrderEndpoints.RunCheckMutationAsync(
            http,
            [checkId],
            () => RejectOnceAsync(checkId, request, user, factory, dialect, clock, ct),
            ct);

    /// <summary>
    /// One reject attempt. A null request or null LineIds rejects every pending QR line on the
    /// check.
    /// </summary>
    private static async Task<IResult> RejectOnceAsync(
        string checkId, RejectQrOrderRequest? request, ClaimsPrincipal user, IDbConnectionFactory factory,
        SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // The default text is used when the reason is null or blank; otherwise the trimmed text is
        // stored.
        var reason = string.IsNullOrWhiteSpace(request?.Reason) ? "QR siparişi kasa tarafından reddedildi" : request.Reason.Trim();

        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var pending = await CountPendingQrLinesAsync(conn, tx, scope, checkId, ct);
            if (pending < 0) return Rollback(tx, Results.NotFound(new { error = "Adisyon bulunamadı." }));
            if (pending == 0) return Rollback(tx, Results.BadRequest(new { error = "Bekleyen QR siparişi yok.", code = "NO_PENDING_QR_LINES" }));

            var outcome = await RejectCoreAsync(conn, tx, dialect, scope, checkId, request?.LineIds, reason, now, ct);
            // Lines were pending, but none of the given ids matched one of them, so nothing
            // changed; roll back and report the same code as an empty queue.
            if (outcome.Rejected == 0) return Rollback(tx, Results.BadRequest(new { error = "Seçilen satırlar bekleyen QR satırı değil.", code = "NO_PENDING_QR_LINES" }));

            tx.Commit();
            // remaining_pending is 0 when the check was cancelled, because RejectCoreAsync skips
            // the recount in that case.
            return Results.Ok(new { rejected_lines = outcome.Rejected, check_id = checkId, check_cancelled = outcome.Cancelled, remaining_pending = outcome.Remaining });
        }
        catch
        {
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Seçili (veya <paramref name="lineIds"/> null ise TÜM) bekleyen QR kalemleri reddet — accept&apos;in
    /// parçalı kabul yolu ve timeout worker&apos;ı AYNI kodu kullansın (tek doğruluk kaynağı):
    /// voided + para yeniden hesapla + change-log + (QR adisyon + payment-yok + aktif-satır-yok ise check cancel
    /// + masa oturumu kapat + iptal-olayı). Kısmi red adisyonu iptal ETMEZ.
    /// </summary>
    internal static async Task<RejectOutcome> RejectCoreAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string checkId, IReadOnlyList<string>? lineIds, string reason,
        DateTimeOffset now, CancellationToken ct)
    {
        // Blank ids are dropped and duplicates removed ordinally. A list of only blank ids gives
        // an empty array, not null, so the IN filter stays and never widens to all lines.
        string[]? ids = lineIds is { Count: > 0 } ? lineIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray() : null;
        // The update repeats the pending-QR, not-voided conditions, so lines already sent to the
        // kitchen are untouched. It filters by check id only and relies on the caller having
        // validated ownership.
        var voided = await conn.ExecuteAsync(new CommandDefinition(
            $"""
            UPDATE restaurant_check_lines
               SET is_voided=1, voided_reason=@Reason, voided_at=@Now, voided_by_user_id=@UserId, row_version=row_version+1
             WHERE check_id=@CheckId AND line_source='QR' AND kitchen_status='Pending' AND NOT is_voided
               {(ids is null ? "" : "AND id IN @Ids")}
            """, new { CheckId = checkId, Reason = reason, Now = now, scope.UserId, Ids = ids }, tx, cancellationToken: ct));
        // Guard: sadece pending QR satır (mutfağa GİTMEMİŞ) reddedilebilir; guard başarısızsa değişiklik yok.
        if (voided == 0)
        {
            // Nothing was voided, so totals, log and cancel are skipped. The count returned is -1
            // if the check is no longer open.
            var remainingNone = await CountPendingQrLinesAsync(conn, tx, scope, checkId, ct);
            return new RejectOutcome(0, remainingNone, false);
        }

        // Totals are recomputed after voiding so the check's amounts exclude the rejected lines
        // before the state query below.
        await RestaurantOrderEndpoints.RecomputeTotalsAsync(conn, tx, dialect, scope, checkId, now, ct);
        await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId, "SelfOrderRejected", now, ct);
        // Read inside the same transaction, so active_lines already excludes the lines voided
        // above.
        var check = await conn.QuerySingleAsync<CheckStateRow>(new CommandDefinition(
            """
            SELECT c.order_source,
                   (SELECT COUNT(*) FROM restaurant_check_payments p WHERE p.check_id=c.id AND p.status='Posted') AS posted_payments,
                   (SELECT COUNT(*) FROM restaurant_check_lines x WHERE x.check_id=c.id AND NOT x.is_voided) AS active_lines
              FROM restaurant_checks c WHERE c.id=@Id
            """, new { Id = checkId }, tx, cancellationToken: ct));
        var cancelled = false;
        // Cancellation requires all three conditions. Example: a QR check whose two lines are both
        // rejected and that has no posted payment gets 0 active lines and is cancelled; one
        // surviving line or one posted payment keeps it open.
        if (check.order_source == "QR" && check.posted_payments == 0 && check.active_lines == 0)
        {
            // Cancelling also sets closed_at and records the user, so the check leaves the Open
            // filter used everywhere in this class.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE restaurant_checks SET lifecycle_status='Cancelled', closed_at=@Now, row_version=row_version+1, last_modified_by_user_id=@UserId WHERE id=@Id",
                new { Id = checkId, Now = now, scope.UserId }, tx, cancellationToken: ct));
            // Bağlı masanın oturumu da kapanır.
            await RestaurantTableSessions.CloseSessionForCheckAsync(conn, tx, scope, checkId, scope.UserId, now, ct);
            await RestaurantOrderEndpoints.InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheck", checkId, "CheckCancelled", now, ct);
            // The cancel event carries the same reason stored on the voided lines.
            await RestaurantCheckEvents.EmitCancelledAsync(conn, tx, dialect, scope, checkId, null, reason, now, ct);
            cancelled = true;
        }

        // The recount is skipped after cancellation, because the check is no longer Open and the
        // count would return -1.
        var remaining = cancelled ? 0L : await CountPendingQrLinesAsync(conn, tx, scope, checkId, ct);
        return new RejectOutcome(voided, remaining, cancelled);
    }

    /// <summary>
    /// Bekleyen QR satır sayısı; -1 = Open adisyon bulunamadı (tenant/branch-scoped).
    /// </summary>
    internal static async Task<long> CountPendingQrLinesAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, AuthenticatedScope scope, string checkId, CancellationToken ct)
    {
        // Ownership gate: the check must exist in the caller's tenant and branch and be Open.
        var owns = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND lifecycle_status='Open'",
            new { Id = checkId, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
        if (owns == 0) return -1;
        // This count is not scoped by tenant or branch; it is reached only after the ownership
        // gate passes.
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@Id AND line_source='QR' AND kitchen_status='Pending' AND NOT is_voided",
            new { Id = checkId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Rolls back and hands back the given result, so each early exit fits in one return
    /// expression.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult result)
    {
        TransactionRetry.SafeRollback(tx);
        return result;
    }

    // Guard read models (Dapper).
    private sealed record CheckStateRow(string order_source, long posted_payments, long active_lines);

    /// <summary>Red sonucu — accept&apos;in parçalı kabul yolu ve timeout worker&apos;ı aynı sonucu kullanır.</summary>
    internal sealed record RejectOutcome(int Rejected, long Remaining, bool Cancelled);
}
