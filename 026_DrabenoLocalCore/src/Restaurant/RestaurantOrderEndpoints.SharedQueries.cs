/*
 * Shared database helpers for restaurant check endpoints. They queue preparation print jobs, read
 * branch feature flags, recompute a check's money totals and settlement status, cancel line
 * adjustments with change-log entries, number new checks, replay idempotent operation results,
 * resolve modifier prices and load check rows. Each helper runs its SQL through Dapper on the
 * caller's connection and optional transaction, so the caller decides commit and rollback. Writers
 * that change lines, adjustments or payments are expected to call RecomputeTotalsAsync afterwards,
 * so the stored totals match the rows.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    // ---- Hazırlık/iptal baskı job'ları ---------------------------------------------------------------------
    // Fiş dili normalize edilir (yoksa geçerli yazdırma dili); aynı dil job'un ui_locale alanına yazılır.
    private static async Task<string?> InsertPreparationPrintJobAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string printerId, string checkId, string kitchenTicketId, PreparationTicketData ticket, bool isCancellation,
        DateTimeOffset now, CancellationToken ct)
    {
        // The `with` expression yields a copy carrying the resolved locale. That same locale
        // therefore ends up inside the serialized payload, covered by its hash, and in ui_locale.
        ticket = ticket with { Locale = PrintLocale.Normalize(ticket.Locale) ?? PrintLocale.Current() };
        var json = JsonSerializer.Serialize(ticket, TicketJsonOptions);
        // The hash is taken over the exact JSON bytes stored in payload_json, as uppercase hex, so
        // any change to ticket content or locale gives a different payload_hash.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
        var jobId = Ulid.NewUlid(now);
        // A new job starts as Pending with zero attempts and a limit of 3. It is typed as a SALE
        // receipt with PREPARATION purpose and is never flagged as a reprint. The requesting user
        // comes from the authenticated scope.
        await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO print_jobs
 (id, tenant_id, branch_id, terminal_id, printer_id, check_id, kitchen_ticket_id, receipt_type,
  print_purpose, is_cancellation, payload_json, status, attempt_count, max_attempts, payload_hash,
  is_reprint, requested_by_user_id, created_at, ui_locale)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @PrinterId, @CheckId, @KitchenTicketId, 'SALE',
  'PREPARATION', @IsCancellation, @PayloadJson, 'Pending', 0, 3, @PayloadHash,
  0, @RequestedBy, @Now, @UiLocale)",
            new { Id = jobId, scope.TenantId, scope.BranchId, scope.TerminalId, PrinterId = printerId, CheckId = checkId,
                KitchenTicketId = kitchenTicketId, IsCancellation = isCancellation, PayloadJson = json,
                PayloadHash = hash, RequestedBy = scope.UserId, Now = now, UiLocale = ticket.Locale },
            tx, cancellationToken: ct));
        // The id of the inserted job is returned, so the caller can link or report the queued
        // print.
        return jobId;
    }

    // Şube restoran ayarındaki bayrak kolonunu okur; yalnız açıkça 0 ise kapalı sayılır
    // (ayar satırı yoksa veya değer NULL ise açık kabul edilir).
    private static async Task<bool> IsFeatureEnabledAsync(IDbConnection conn, IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string column, CancellationToken ct)
    {
        // With no settings row for the branch, the scalar comes back null, just like a NULL
        // column, and both count as enabled in the check below.
        var val = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt(column)} FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, tx, cancellationToken: ct));
        return val != 0L;
    }

    // ---- yardımcılar --------------------------------------------------------------------------------------
    internal static async Task RecomputeTotalsAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, string checkId, DateTimeOffset now, CancellationToken ct)
    {
        // Cari fiyatlandırması toplamlardan ÖNCE tazelenir.
        await Drabeno.LocalCore.ProCari.ProCariCheckPricing.SyncAsync(conn, tx, dialect, scope, checkId, now, ct);
        // COALESCE turns an empty or fully voided check into zeros rather than nulls. Voided lines
        // count toward none of the three sums.
        var totals = await conn.QuerySingleAsync<TotalsRow>(new CommandDefinition(
            $@"SELECT COALESCE({dialect.AsLong("SUM(line_net)")},0) AS subtotal_net, COALESCE({dialect.AsLong("SUM(vat_amount)")},0) AS tax_total,
       COALESCE({dialect.AsLong("SUM(line_total)")},0) AS grand_total
  FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        // İndirim: iptal edilmemiş adisyon iskontoları (check_line_id NULL) ile iptal edilmemiş satırlara
        // bağlı iskontoların toplamı.
        var discountTotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COALESCE(SUM(a.amount),0)
  FROM restaurant_check_adjustments a
  LEFT JOIN restaurant_check_lines l ON l.id = a.check_line_id
 WHERE a.check_id=@CheckId AND a.cancelled_at IS NULL
   AND a.adjustment_type IN ('Discount','Complimentary')
   AND (a.check_line_id IS NULL OR (l.id IS NOT NULL AND NOT l.is_voided))",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        // Hizmet/kapak/teslimat ücretleri (iptal edilmemiş) grand_total'a eklenir.
        var feeTotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COALESCE(SUM(amount),0) FROM restaurant_check_adjustments WHERE check_id=@CheckId AND cancelled_at IS NULL AND adjustment_type IN ('ServiceCharge','CoverCharge','DeliveryFee')",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        var grandTotal = totals.grand_total - discountTotal + feeTotal;
        if (grandTotal < 0) grandTotal = 0; // indirim toplamı aşarsa adisyon negatife düşmesin
        // paid_total: Posted durumdaki 'Payment' türü ödemelerin applied_amount toplamı.
        var paidTotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(SUM(applied_amount),0) FROM restaurant_check_payments WHERE check_id=@CheckId AND status='Posted' AND payment_kind='Payment'",
            new { CheckId = checkId }, tx, cancellationToken: ct));
        // Remaining can go negative when payments exceed the total. For example, 9000 owed and
        // 9500 paid leaves -500, which still yields "Paid".
        var remaining = grandTotal - paidTotal;
        // Worked cases: 9000 owed with 4000 paid is PartiallyPaid, with 0 paid is Unpaid. A check
        // whose total was clamped to 0 with nothing paid counts as Paid.
        var settlement = remaining <= 0 ? "Paid" : paidTotal > 0 ? "PartiallyPaid" : "Unpaid";
        // subtotal_net and tax_total keep the pre-discount line sums, while discount_total
        // includes Complimentary amounts. row_version is bumped on every recompute, even when no
        // figure changes.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_checks
   SET subtotal_net=@SubtotalNet, tax_total=@TaxTotal, discount_total=@DiscountTotal, grand_total=@GrandTotal,
       paid_total=@PaidTotal, remaining_amount=@Remaining, settlement_status=@Settlement,
       row_version=row_version+1, last_modified_by_user_id=@UserId
 WHERE id=@Id",
            new { Id = checkId, SubtotalNet = totals.subtotal_net, TaxTotal = totals.tax_total, DiscountTotal = discountTotal, GrandTotal = grandTotal,
                PaidTotal = paidTotal, Remaining = remaining, Settlement = settlement, scope.UserId }, tx, cancellationToken: ct));
    }

    // Bir satıra bağlı tüm AKTİF (cancelled_at NULL) iskonto kayıtlarını iptal eder ve her biri için
    // change_log'a AdjustmentCancelled yazar.
    internal static async Task CancelLineAdjustmentsAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string checkId, string lineId, DateTimeOffset now, CancellationToken ct)
    {
        // The ids are read first so each cancelled adjustment can get its own change-log row after
        // the bulk update.
        var ids = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT id FROM restaurant_check_adjustments WHERE check_id=@CheckId AND check_line_id=@LineId AND cancelled_at IS NULL",
            new { CheckId = checkId, LineId = lineId }, tx, cancellationToken: ct))).AsList();
        // A line without active adjustments leaves the table and the log untouched.
        if (ids.Count == 0) return;
        // Dapper expands the list into an IN clause. The extra cancelled_at IS NULL guard keeps an
        // earlier cancellation timestamp from being overwritten.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_check_adjustments SET cancelled_at=@Now WHERE id IN @Ids AND cancelled_at IS NULL",
            new { Ids = ids, Now = now }, tx, cancellationToken: ct));
        // Every id from the select gets an AdjustmentCancelled entry stamped with the same time as
        // the update.
        foreach (var id in ids)
            await InsertChangeLogAsync(conn, tx, scope, checkId, "RestaurantCheckAdjustment", id, "AdjustmentCancelled", now, ct);
    }

    // Adisyon numarası: aynı şubenin AYNI iş günündeki adisyon sayısı + 1.
    private static async Task<string> NextCheckNoAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect,
        AuthenticatedScope scope, string businessDate, CancellationToken ct)
    {
        // All checks of the branch on that business date are counted, whatever their status, so
        // voided or closed checks still advance the number.
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"SELECT COUNT(*) FROM restaurant_checks WHERE branch_id=@BranchId AND business_date={dialect.DateFromText("@BusinessDate")}",
            new { scope.BranchId, BusinessDate = businessDate }, tx, cancellationToken: ct));
        // En az 4 hane (0001).
        return (count + 1).ToString("D4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Appends one audit row for an event on an entity belonging to a check, tagged with the
    /// scope's tenant and branch. No id or user is written, only the event time passed in by the
    /// caller.
    /// </summary>
    internal static async Task InsertChangeLogAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string checkId, string entityType, string entityId, string eventType, DateTimeOffset now, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO restaurant_change_log (tenant_id, branch_id, check_id, entity_type, entity_id, event_type, changed_at)
VALUES (@TenantId, @BranchId, @CheckId, @EntityType, @EntityId, @EventType, @Now)",
            new { scope.TenantId, scope.BranchId, CheckId = checkId, EntityType = entityType, EntityId = entityId,
                EventType = eventType, Now = now }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Looks up an earlier result for a client request id within the tenant and operation type. It
    /// returns null when none exists, so the caller proceeds, or a ready response to send back
    /// instead of repeating the operation.
    /// </summary>
    private static async Task<IResult?> TryGetCachedResultAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string operationType, string clientRequestId, string requestHash, CancellationToken ct)
    {
        var cached = await conn.QuerySingleOrDefaultAsync<CachedOperationRow>(new CommandDefinition(
            "SELECT request_hash, response_json FROM restaurant_operation_requests WHERE tenant_id=@TenantId AND operation_type=@OperationType AND client_request_id=@ClientRequestId",
            new { scope.TenantId, OperationType = operationType, ClientRequestId = clientRequestId },
            tx, cancellationToken: ct));
        if (cached is null) return null;
        // The same client request id sent with a different body hash is refused with 409 and
        // IDEMPOTENCY_KEY_REUSED, not treated as a new request.
        if (cached.request_hash != requestHash)
            return Results.Conflict(new { message = "Aynı istek kimliği farklı içerikle kullanıldı.", code = "IDEMPOTENCY_KEY_REUSED" });
        // A stored response is replayed as raw JSON with status 200. A null response_json becomes
        // an empty 200.
        return cached.response_json is null ? Results.Ok() : Results.Content(cached.response_json, "application/json");
    }

    /// <summary>
    /// Records the response of a finished operation under its client request id and body hash, for
    /// later replay by TryGetCachedResultAsync. The timestamp is the current UTC clock, not the
    /// caller's now, and the response is serialized with default JSON options.
    /// </summary>
    private static async Task StoreOperationResultAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string operationType, string clientRequestId, string? entityId, string requestHash, object response, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO restaurant_operation_requests
 (id, tenant_id, branch_id, operation_type, client_request_id, entity_id, request_hash, response_json, created_at)
VALUES (@Id, @TenantId, @BranchId, @OperationType, @ClientRequestId, @EntityId, @RequestHash, @ResponseJson, @Now)",
            new { Id = Ulid.NewUlid(), scope.TenantId, scope.BranchId, OperationType = operationType, ClientRequestId = clientRequestId, EntityId = entityId, RequestHash = requestHash,
                ResponseJson = System.Text.Json.JsonSerializer.Serialize(response), Now = DateTimeOffset.UtcNow }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Hashes the default JSON serialization of the request as uppercase hex, so requests that
    /// serialize identically are treated as the same request for idempotency checks.
    /// </summary>
    internal static string HashRequest<T>(T request) => Convert.ToHexString(SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request))));

    // ---- Modifier çözümleme -------------------------------------------------------------------------------
    private static async Task<(IResult? Error, long Delta, List<ResolvedModifier> Modifiers)> ResolveModifiersAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string productId,
        IReadOnlyList<string> optionIds, CancellationToken ct)
    {
        // Pricing and validation of the chosen options happen in ModifierPricing; this wrapper
        // only reshapes its result for the endpoints.
        var result = await ModifierPricing.ResolveAsync(conn, tx, scope, productId, optionIds, ct);
        // On failure the error carries the resolver's message and code, with a zero delta and an
        // empty list, so callers only need to test Error.
        if (result.IsError)
            return (Invalid(result.ErrorMessage!, result.ErrorCode!), 0, new List<ResolvedModifier>());
        // Each option keeps its id, name and price delta, while Delta carries the combined price
        // change for the line.
        var resolved = result.Options.Select(o => new ResolvedModifier(o.OptionId, o.Name, o.PriceDelta)).ToList();
        return (null, result.Delta, resolved);
    }

    // Toplu modifier->satır projeksiyonu için: birden çok satırın adlarını tek sorguda, satır ID'sine gruplu getirir.
    private static async Task<Dictionary<string, List<string>>> LoadLineModifierNamesAsync(IDbConnection conn, IDbTransaction? tx,
        IEnumerable<string> lineIds, CancellationToken ct)
    {
        // Duplicate line ids are removed with ordinal comparison before querying.
        var ids = lineIds.Distinct(StringComparer.Ordinal).ToList();
        // An empty input returns an empty map without touching the database.
        if (ids.Count == 0) return new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var rows = await SafeListQuery.QueryListSafeAsync<LineModifierNameRow>(conn, new CommandDefinition(
            @"SELECT check_line_id, modifier_name_snapshot
  FROM restaurant_check_line_modifiers
 WHERE check_line_id IN @Ids
 ORDER BY created_at", new { Ids = ids }, tx, cancellationToken: ct));
        // Names within each line stay in created_at order. Lines with no modifiers are absent from
        // the map, so callers must treat a missing key as no modifiers.
        return rows.GroupBy(r => r.check_line_id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(r => r.modifier_name_snapshot).ToList(), StringComparer.Ordinal);
    }

    // ---- Check yükleme ------------------------------------------------------------------------------------
    // Adisyonu kapsam (tenant/şube) içinde, güncelleme akışlarının ihtiyaç duyduğu alanlarla yükler.
    private static async Task<CheckRow?> LoadCheckForUpdateAsync(IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, string id, CancellationToken ct)
    {
        // The id is matched together with the scope's tenant and branch, so a check from another
        // branch or tenant yields null just like a missing one.
        return await conn.QuerySingleOrDefaultAsync<CheckRow>(new CommandDefinition(
            "SELECT id, lifecycle_status, settlement_status, cari_id, customer_id, customer_name_snapshot,\r\n       customer_phone_snapshot, delivery_address_snapshot, note, grand_total, remaining_amount, sale_id,\r\n       collection_method, declared_tendered_amount\r\n  FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId",
            new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));
    }
}
