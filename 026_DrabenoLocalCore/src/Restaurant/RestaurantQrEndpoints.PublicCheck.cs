/*
 * Serves the public, token-addressed QR endpoints of a restaurant: placing self-orders, reading
 * one check, and sending waiter or bill calls. The self-order and service-call entry points
 * validate the token and input, call QrSystemUser.EnsureForTokenAsync once, and then run their
 * attempt method inside TransactionRetry's serialization-retry wrapper. PublicCheckAsync resolves
 * the QR config from the token and validates the session read from the request. It then settles
 * which check the caller may see: a venue session's bound check, a table's open check, or an
 * explicit id. It loads that check's lines and modifier names and reports whether QR approval is
 * overdue. Helpers create checks numbered per business day, build the service-user scope, bind a
 * chosen venue table to a session, and roll back failed transactions.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Printing;
using Drabeno.Primitives;
using Drabeno.Sync.Contracts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// QR self-sipariş API'si. Kimlik ve kapsam URL'deki masa/menü token'ından çözülür.
/// </summary>
public static partial class RestaurantQrEndpoints
{
    /// <summary>
    /// Cheap checks run before any database work, in a fixed order: a blank token gives QR_INVALID,
    /// no lines gives EMPTY_ORDER, and an over-long text field gives FIELD_TOO_LONG.
    /// </summary>
    internal static async Task<IResult> SelfOrderByTokenAsync(
        string token, SelfOrderRequest request,
        IDbConnectionFactory factory, SqlDialect dialect, IPrinterResolver resolver,
        PrintJobQueueSignal signal, TimeProvider clock, CancellationToken ct,
        SessionRequirement? session = null)
    {
        if (string.IsNullOrWhiteSpace(token))
            return Results.BadRequest(new { error = "Geçersiz istek.", code = "QR_INVALID" });

        if (request.Lines is null || request.Lines.Count == 0)
            return Results.BadRequest(new { error = "Sipariş boş.", code = "EMPTY_ORDER" });

        // Checks the customer name, phone, order note and every line note, and returns the name of
        // the first field over its limit, or null when all fit.
        var tooLong = QrSelfOrderLimits.FirstTooLongField(
            request.CustomerName, request.CustomerPhone, request.Note, request.Lines.Select(l => l.Note));
        if (tooLong is not null)
            return FieldTooLong(tooLong);

        // Runs once, outside the retried delegate, so a serialization retry repeats only
        // SelfOrderAttemptAsync.
        await QrSystemUser.EnsureForTokenAsync(factory, token, clock.GetUtcNow(), ct);

        // A caller that passes no session gets SessionRequirement.None, so the attempt never
        // receives a null requirement.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(() =>
            SelfOrderAttemptAsync(token, request, factory, dialect, resolver, signal, clock,
                session ?? SessionRequirement.None, ct), ct);
    }

    /// <summary>Alan koduyla (<c>FIELD_TOO_LONG</c>) sınır hatası.</summary>
    internal static IResult FieldTooLong(string field)
        => Results.BadRequest(new
        {
            error = $"Metin çok uzun (en fazla {QrSelfOrderLimits.MaxLengthOf(field)} karakter).",
            code = "FIELD_TOO_LONG",
            field,
            maxLength = QrSelfOrderLimits.MaxLengthOf(field),
        });

    /// <summary>
    /// Turns a stored response into a JsonElement and never throws on bad input: a blank string and
    /// malformed JSON both yield an empty object.
    /// </summary>
    internal static JsonElement ParseCachedResponse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // Clone is required because the JsonDocument is disposed when the using scope ends,
            // and its RootElement would become unusable after that.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            using var empty = JsonDocument.Parse("{}");
            return empty.RootElement.Clone();
        }
    }

    /// <summary>
    /// Passes the arguments unchanged to RestaurantLineMoney.Compute and returns its three amounts.
    /// </summary>
    private static (MoneyMinor, MoneyMinor, MoneyMinor) LineMoney(
        MoneyMinor unitPrice, QuantityScaled quantity, VatRateBp vatRate, string taxMode)
        => RestaurantLineMoney.Compute(unitPrice, quantity, vatRate, taxMode);

    /// <summary>
    /// token and checkId both come from the query string. checkId is optional and may be replaced
    /// below by the check bound to the session or the table.
    /// </summary>
    private static async Task<IResult> PublicCheckAsync(
        IDbConnectionFactory factory, SqlDialect dialect, HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        var token = http.Request.Query["token"].ToString();
        var checkId = http.Request.Query["checkId"].ToString();
        if (string.IsNullOrWhiteSpace(token))
            return Results.BadRequest(new { error = "Geçersiz istek." });

        using var conn = factory.Create();
        conn.Open();
        // No transaction is used here. An unknown token and a disabled menu both answer 404 with
        // QR_INVALID.
        var config = await LoadConfigAsync(conn, null, token, ct);
        if (config is null || config.is_enabled == 0)
            return Results.NotFound(new { error = "Menü bulunamadı veya kapalı.", code = "QR_INVALID" });
        // A read (forWrite false) still needs a session, so a request without a valid session cookie stops here.
        var (qrSession, sessionErr) = await RestaurantQrSecurity.ValidateAsync(
            conn, null, RestaurantQrSecurity.ReadSessionId(http), config.id, clock.GetUtcNow(), forWrite: false, ct);
        // The validation error result is returned unchanged, so the session layer decides the
        // status code.
        if (sessionErr is not null)
            return sessionErr;

        // A venue session can only read the check bound to it. With no bound check the response
        // reports checkStatus None, and any other explicit checkId is answered as CHECK_NOT_FOUND.
        if (config.IsVenue)
        {
            // qrSession is non-null here because ValidateAsync returned no error.
            if (qrSession!.check_id is null)
                return Results.Ok(new { checkId = (string?)null, checkStatus = "None" });
            if (!string.IsNullOrWhiteSpace(checkId) && checkId != qrSession.check_id)
                return Results.NotFound(new { error = "Adisyon bulunamadı.", code = "CHECK_NOT_FOUND" });
            checkId = qrSession.check_id;
        }

        // A table QR whose session is already bound to a check follows the same rule. Without a
        // binding, the caller's checkId or the open-check lookup below is used.
        if (config.table_id is not null && qrSession!.check_id is not null)
        {
            if (!string.IsNullOrWhiteSpace(checkId) && checkId != qrSession.check_id)
                return Results.NotFound(new { error = "Adisyon bulunamadı.", code = "CHECK_NOT_FOUND" });
            checkId = qrSession.check_id;
        }

        // Only table QRs can find a check without an id. The open check found for the table is
        // then bound to the session, outside any transaction, so later reads take the path above.
        if (string.IsNullOrWhiteSpace(checkId))
        {
            if (config.table_id is null)
                return Results.BadRequest(new { error = "Adisyon belirtilmedi.", code = "CHECK_ID_REQUIRED" });
            checkId = await FindOpenTableCheckIdAsync(conn, null, config.table_id, ct);
            if (checkId is null)
                return Results.Ok(new { checkId = (string?)null, checkStatus = "None" });
            await RestaurantQrSecurity.BindCheckAsync(conn, null, qrSession!.id, checkId, ct);
        }

        // The tenant and branch filter means an id belonging to another branch returns no row and
        // ends as CHECK_NOT_FOUND.
        var check = await conn.QuerySingleOrDefaultAsync<PublicCheckRow>(
            new CommandDefinition(
                $"SELECT c.id, c.check_no, c.lifecycle_status, c.settlement_status, c.check_type, c.order_source, c.table_id,\r\n" +
                $"       c.grand_total, c.paid_total, c.remaining_amount, c.check_requested_at,\r\n" +
                $"       {dialect.TimestampAsText("c.opened_at")} AS opened_at, {dialect.TimestampAsText("c.closed_at")} AS closed_at\r\n" +
                $"  FROM restaurant_checks c\r\n WHERE c.id=@Id AND c.tenant_id=@TenantId AND c.branch_id=@BranchId",
                new { Id = checkId, TenantId = config.tenant_id, BranchId = config.branch_id }, cancellationToken: ct));
        if (check is null)
            return Results.NotFound(new { error = "Adisyon bulunamadı.", code = "CHECK_NOT_FOUND" });

        // The check must belong to this QR. For a venue it must be the session's check, and for a
        // table QR it must sit on the config's table. For any other QR it must be a QR-sourced
        // check with no table. Example: a table QR for T1 given the id of a check on T2 gets 404.
        var bound = config.IsVenue
            ? check.id == qrSession!.check_id
            : (config.table_id is not null ? check.table_id == config.table_id : check.order_source == "QR" && check.table_id is null);
        if (!bound)
            return Results.NotFound(new { error = "Adisyon bulunamadı.", code = "CHECK_NOT_FOUND" });

        // Masa/kendi-sipariş QR oturumu yalnız kendi satırlarını görür.
        var ownOnly = config.IsVenue;
        // When ownOnly is set (venue configs), the filter on qr_session_id returns only the lines
        // this session added. Otherwise every line of the check comes back, voided ones included.
        var lineRows = (await conn.QueryAsync<PublicLineRow>(new CommandDefinition(
            $"SELECT l.id, l.line_no, l.product_id, l.product_name, l.quantity, l.unit, l.line_total, l.note, l.line_source, l.kitchen_status,\r\n" +
            $"       {dialect.BoolAsInt("l.is_voided")} AS is_voided, {dialect.TimestampAsText("l.added_at")} AS added_at, l.voided_reason\r\n" +
            $"  FROM restaurant_check_lines l\r\n WHERE l.check_id=@Id{(ownOnly ? " AND l.qr_session_id=@SessionRef" : string.Empty)}\r\n" +
            " ORDER BY l.line_no",
            new { Id = check.id, SessionRef = qrSession!.id }, cancellationToken: ct))).ToList();
        // A venue session with no non-voided lines of its own, for example two lines that were
        // both voided, is released from the check. The response below is still built from the rows
        // already read.
        if (ownOnly && !lineRows.Any(l => l.is_voided == 0))
            await RestaurantQrSecurity.ReleaseCheckAsync(conn, null, qrSession.id, check.id, ct);

        // Modifier names are read for every line of the check and grouped by line id. A line with
        // no modifiers looks up an empty sequence, so its modifiers array is empty rather than
        // null.
        var modifierNames = (await conn.QueryAsync<(string check_line_id, string modifier_name_snapshot)>(
                new CommandDefinition(
                    "SELECT m.check_line_id, m.modifier_name_snapshot\r\n" +
                    "  FROM restaurant_check_line_modifiers m JOIN restaurant_check_lines l ON l.id=m.check_line_id\r\n" +
                    " WHERE l.check_id=@Id ORDER BY m.created_at, m.id", new { Id = check.id }, cancellationToken: ct)))
            .ToLookup(m => m.check_line_id, m => m.modifier_name_snapshot, StringComparer.Ordinal);

        // A void always wins and shows as Cancelled. A Pending QR line shows AwaitingApproval,
        // while Queued and Sent both show InKitchen. Any unknown kitchen status falls back to
        // Pending.
        var lines = lineRows.Select(l =>
            new
            {
                id = l.id, lineNo = l.line_no, productId = l.product_id, productName = l.product_name,
                quantity = l.quantity, unit = l.unit, lineTotal = l.line_total, note = l.note,
                lineSource = l.line_source, addedAt = l.added_at,
                modifiers = modifierNames[l.id].ToArray(),
                cancelReason = l.is_voided != 0 ? l.voided_reason : (string?)null,
                displayStatus = l.is_voided != 0 ? "Cancelled" : l.kitchen_status switch
                {
                    "Pending" when l.line_source == "QR" => "AwaitingApproval",
                    "Pending" => "Pending",
                    "Queued" or "Sent" => "InKitchen",
                    "Ready" => "Ready",
                    "Served" => "Served",
                    "Cancelled" => "Cancelled",
                    _ => "Pending",
                },
            }).ToArray();

        // Branch settings supply PendingSlaMinutes, which is used both for the overdue test and
        // echoed in the response.
        var security = await RestaurantQrSecurity.LoadSettingsAsync(conn, null, config.branch_id, ct);
        var now = clock.GetUtcNow();
        // Takes the oldest non-voided QR line still Pending. added_at text that does not parse is
        // dropped, and Min over no values gives null, so pendingApprovalSince is null when nothing
        // waits.
        var oldestPending = lineRows.Where(l => l.is_voided == 0 && l.line_source == "QR" && l.kitchen_status == "Pending" && l.added_at is not null)
            .Select(l => DateTimeOffset.TryParse(l.added_at, null, DateTimeStyles.RoundtripKind, out var parsed) ? (DateTimeOffset?)parsed : null)
            .Where(x => x.HasValue).Min();
        // The comparison is strict. With a 10-minute SLA, a line pending for 12 minutes is overdue
        // and one pending for exactly 10 is not.
        var overdue = oldestPending is { } p && now - p > TimeSpan.FromMinutes(security.PendingSlaMinutes);
        // Holds the non-voided lines. For a venue these are only the session's own lines, because
        // of the filter above.
        var own = lineRows.Where(l => l.is_voided == 0).ToArray();

        // A venue guest sees totals of their own lines only. For example, own lines of 1500 and
        // 2500 give subtotal 4000, remainingAmount 4000 and paidTotal 0. Other QRs report the
        // check's stored totals.
        return Results.Ok(new
        {
            checkId = check.id, checkNo = check.check_no, checkStatus = check.lifecycle_status,
            settlementStatus = check.settlement_status, checkType = check.check_type,
            billRequested = check.check_requested_at is not null,
            subtotal = config.IsVenue ? own.Sum(l => l.line_total) : check.grand_total,
            paidTotal = config.IsVenue ? 0 : check.paid_total,
            remainingAmount = config.IsVenue ? own.Sum(l => l.line_total) : check.remaining_amount,
            createdAt = check.opened_at, closedAt = check.closed_at,
            lines,
            pendingApprovalSince = oldestPending,
            approvalOverdue = overdue,
            pendingSlaMinutes = security.PendingSlaMinutes,
        });
    }

    /// <summary>
    /// Reads the token from the query string and builds the session requirement from the session id
    /// in the request. Direct callers of ServiceCallByTokenAsync may pass no requirement at all.
    /// </summary>
    private static async Task<IResult> PublicServiceCallAsync(
        ServiceCallRequest request, IDbConnectionFactory factory, HttpContext http, TimeProvider clock, CancellationToken ct)
        => await ServiceCallByTokenAsync(
            http.Request.Query["token"].ToString(), request, factory, clock, ct,
            new SessionRequirement(true, RestaurantQrSecurity.ReadSessionId(http), null));

    /// <summary>
    /// QR masa/sipariş sayfasından müşterinin "garson çağır" / "hesap" bildirimini alır.
    /// </summary>
    internal static async Task<IResult> ServiceCallByTokenAsync(
        string token, ServiceCallRequest request,
        IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct,
        SessionRequirement? session = null)
    {
        if (string.IsNullOrWhiteSpace(token))
            return Results.BadRequest(new { error = "Geçersiz istek.", code = "QR_INVALID" });

        // The kind is normalised before matching, so " waiter " becomes WAITER. A null request
        // gives an empty kind, which is rejected with INVALID_KIND.
        var kind = (request?.Kind ?? string.Empty).Trim().ToUpperInvariant();
        if (kind is not ("WAITER" or "BILL"))
            return Results.BadRequest(new { error = "Geçersiz çağrı türü.", code = "INVALID_KIND" });

        // A blank note becomes null. A longer note is cut to its first 120 characters instead of
        // being rejected, unlike self-order text.
        var note = string.IsNullOrWhiteSpace(request?.Note) ? null : request!.Note!.Trim();
        if (note is not null && note.Length > 120)
            note = note[..120];

        // The time is captured once, so every retry of the attempt uses the same timestamp.
        var now = clock.GetUtcNow();

        await QrSystemUser.EnsureForTokenAsync(factory, token, now, ct);

        // session is passed on as given, possibly null, whereas the self-order path substitutes
        // SessionRequirement.None.
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(
            () => ServiceCallAttemptAsync(token, kind, note, request, factory, now, session, ct), ct);
    }

    /// <summary>
    /// Inserts a new QR-sourced check and returns its ULID id, using the caller's connection and
    /// transaction.
    /// </summary>
    private static async Task<string> CreateCheckAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, QrConfigRow config,
        string terminalId, string checkType, string? customerName, string? customerPhone, int? guestCount,
        DateTimeOffset now, CancellationToken ct)
    {
        var businessDate = await BusinessDay.ForBranchAsync(conn, tx, config.branch_id, now, ct);
        var checkId = Ulid.NewUlid(now).ToString();
        // The check number is the count of this branch's checks on the same business date plus
        // one, formatted D4. For example, 41 existing checks give "0042", and 10000 give "10001"
        // because D4 only sets a minimum width.
        var checkNo = ((await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_checks WHERE branch_id=@BranchId AND business_date=" + dialect.DateFromText("@BusinessDate"),
            new { BranchId = config.branch_id, BusinessDate = businessDate },
            tx,
            cancellationToken: ct))) + 1).ToString("D4", CultureInfo.InvariantCulture);

        // order_source is fixed to QR and row_version starts at 1. Customer name and phone are
        // trimmed, with blanks stored as null. A guest count outside 1 to 99, or null, is stored
        // as 1, so 0 and 150 both become 1. client_request_id gets a second, separate ULID.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO restaurant_checks\r\n" +
            " (id, tenant_id, branch_id, terminal_id, check_no, business_date, check_type, order_source, table_id,\r\n" +
            "  opened_by_user_id, customer_name_snapshot, customer_phone_snapshot, guest_count, opened_at, client_request_id, row_version)\r\n" +
            "VALUES\r\n" +
            " (@Id, @TenantId, @BranchId, @TerminalId, @CheckNo, @BusinessDate, @CheckType, 'QR', @TableId,\r\n" +
            "  @UserId, @CustomerName, @CustomerPhone, @GuestCount, @Now, @Crid, 1)",
            new
            {
                Id = checkId, TenantId = config.tenant_id, BranchId = config.branch_id, TerminalId = terminalId, CheckNo = checkNo,
                BusinessDate = businessDate, CheckType = checkType, TableId = config.table_id, UserId = config.service_user_id,
                CustomerName = string.IsNullOrWhiteSpace(customerName) ? null : customerName.Trim(),
                CustomerPhone = string.IsNullOrWhiteSpace(customerPhone) ? null : customerPhone.Trim(),
                GuestCount = guestCount is >= 1 and <= 99 ? guestCount.Value : 1, Now = now,
                Crid = Ulid.NewUlid(now).ToString(),
            },
            tx,
            cancellationToken: ct));

        return checkId;
    }

    /// <summary>
    /// The warehouse comes from the terminal first. It falls back to the branch's warehouse, taking
    /// the default first and then the lowest id, and is an empty string if neither exists. A config
    /// without service_user_id throws InvalidOperationException.
    /// </summary>
    private static async Task<AuthenticatedScope> BuildServiceScopeAsync(
        IDbConnection conn, IDbTransaction? tx, QrConfigRow config, string terminalId, CancellationToken ct)
    {
        var warehouseId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT warehouse_id FROM terminals WHERE id=@Id", new { Id = terminalId }, tx, cancellationToken: ct));
        warehouseId ??= await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT id FROM warehouses WHERE tenant_id=@TenantId AND branch_id=@BranchId ORDER BY is_default DESC, id LIMIT 1",
            new { TenantId = config.tenant_id, BranchId = config.branch_id }, tx, cancellationToken: ct));

        return new AuthenticatedScope(
            config.tenant_id, config.branch_id, terminalId, warehouseId ?? string.Empty,
            config.service_user_id ?? throw new InvalidOperationException("QR servis kimliği çözülmedi."));
    }

    /// <summary>
    /// QR sipariş hattı hata yollarının transaction'ı temizlemesi.
    /// </summary>
    private static IResult Rollback(IDbTransaction tx, IResult result)
    {
        // Rolls back through SafeRollback and returns the given result unchanged, so an error path
        // can both clean up and answer in one return statement.
        TransactionRetry.SafeRollback(tx);
        return result;
    }

    /// <summary>
    /// Müşterinin seçtiği (veya oturumdaki) masayı doğrular ve oturuma bağlar.
    /// </summary>
    private static async Task<(QrConfigRow? Config, IResult? Error)> SelectVenueTableAsync(
        IDbConnection conn, IDbTransaction? tx, QrConfigRow config, string? requestedTableId,
        RestaurantQrSecurity.SessionRow? session, CancellationToken ct, bool allowSessionTable = false)
    {
        // An explicit table id wins, after trimming. A blank request falls back to the session's
        // table only when allowSessionTable is true, and otherwise the result is TABLE_REQUIRED.
        // Ids longer than 64 characters and tables IsSelectableAsync refuses for this hall give
        // TABLE_INVALID.
        var tableId = string.IsNullOrWhiteSpace(requestedTableId)
            ? (allowSessionTable ? session?.table_id : null)
            : requestedTableId.Trim();
        if (tableId is null)
            return (null, Results.BadRequest(new { error = "Lütfen masanızı seçin.", code = "TABLE_REQUIRED" }));
        // Sahte/yanlış-branch masa reddedilir.
        if (tableId.Length > 64 || !await QrVenueTables.IsSelectableAsync(
            conn, tx, config.tenant_id, config.branch_id, config.hall_id, tableId, ct))
            return (null, Results.BadRequest(new
            {
                error = "Seçilen masa bu menüde yok; lütfen masanızı yeniden seçin.", code = "TABLE_INVALID",
            }));
        // The table is bound only when a session exists. The returned config is a copy with
        // table_id replaced, and the caller's config is left unchanged.
        if (session is not null)
            await RestaurantQrSecurity.BindTableAsync(conn, tx, session.id, tableId, ct);
        return (config with { table_id = tableId }, null);
    }

    /// <summary>Garson/hesap çağrısı tekrar aralığı.</summary>
    private static readonly TimeSpan ServiceCallCooldown = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Keys are compared case-insensitively, so ".JPG" and ".jpg" both map to image/jpeg.
    /// Extensions not listed here have no entry.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".webp"] = "image/webp",
    };

    /// <summary>
    /// Carries a response body, its digest, an open check id and the branch's QR security settings
    /// together as one value.
    /// </summary>
    private sealed record PublicMenuView(Dictionary<string, object?> Body, string Digest, string OpenCheckId, RestaurantQrSecurity.Settings Security);
}
