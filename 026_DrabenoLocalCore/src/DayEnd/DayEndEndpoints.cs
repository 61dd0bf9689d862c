/*
 * Exposes the point-of-sale day-end HTTP endpoints: a preview of the terminal's open shift and the
 * conditions that block closing, a close action, the fiscal Z report workflow, and printing of a
 * day-end ticket for a closed shift. Closing runs in one transaction that locks the branch row. It
 * closes every open shift on the terminal, prepares or reuses a row in day_end_z_reports, and
 * writes a business-day closing plus outbox event when no shift in the branch stays open. Taking a
 * Z moves that row to RUNNING through a row_version compare-and-set, guarded in-process by
 * s_running, and then to its final status from the device result. EffectiveStatus turns a RUNNING
 * row that is neither live in this process nor recently updated into UNCERTAIN, and every returned
 * DTO passes through it. A taken or manually confirmed Z also completes older unfinished rows on
 * the same terminal.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Claims;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Features.Reports;
using Drabeno.LocalCore.Features.Reports.Models;
using Drabeno.LocalCore.Features.Reports.Queries;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Printing;
using Drabeno.Sync.Contracts.Payloads;

namespace Drabeno.LocalCore.DayEnd;

/// <summary>
/// All handlers read tenant, branch, terminal and user from the authenticated claims through
/// AuthenticatedScope. Z rows are shared with other nodes through the database, but s_running only
/// covers requests inside this process.
/// </summary>
public static class DayEndEndpoints
{
    /// <summary>Bu süreden uzun süredir güncellenmemiş bir RUNNING satırı artık canlı sayılmaz.</summary>
    internal static readonly TimeSpan RunningStaleAfter = TimeSpan.FromMinutes(2);

    /// <summary>Bu süre içinde tekrar kapatma mevcut iş gününe eklenir, yeni iş günü açılmaz.</summary>
    internal static readonly TimeSpan RepeatCloseWindow = TimeSpan.FromMinutes(10);

    // Aynı süreçte aynı Z raporunun iki kez çalışmasını önler (iki sekme, art arda tıklama).
    private static readonly ConcurrentDictionary<string, byte> s_running =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Registers the seven day-end routes. Every route requires the same "day_end.close"
    /// authorization policy. The builder is returned so callers can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapDayEndEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/pos/day-end/preview", PreviewAsync).RequireAuthorization("day_end.close");
        app.MapPost("/pos/day-end/close", CloseAsync).RequireAuthorization("day_end.close");
        app.MapGet("/pos/day-end/z/pending", PendingZAsync).RequireAuthorization("day_end.close");
        app.MapGet("/pos/day-end/z/{id}", GetZAsync).RequireAuthorization("day_end.close");
        app.MapPost("/pos/day-end/z/{id}/take", TakeZAsync).RequireAuthorization("day_end.close");
        app.MapPost("/pos/day-end/z/{id}/manual", ManualZAsync).RequireAuthorization("day_end.close");
        app.MapPost("/pos/day-end/shifts/{shiftId}/print", PrintShiftAsync).RequireAuthorization("day_end.close");
        return app;
    }

    /// <summary>
    /// Mali cihazdan gelen bir hatayı Z raporu için işleme biçimine indirger. Yalnızca cihaz kesin
    /// olumsuz bir şey döndürdüyse <c>FAILED</c> (deneme sayacı artar); aksi hâlde Z kağıdı basılmış
    /// olabileceği için <c>UNCERTAIN</c> — sessiz yeniden denemede asla kullanılmaz.
    /// </summary>
    internal static string ClassifyZFailure(FiscalError error)
    {
        // These flags are checked before Kind. An error that needs recovery or is unmapped is
        // therefore UNCERTAIN even when its Kind is in the FAILED list below.
        if (error.RequiresRecovery || error.Unmapped)
        {
            return "UNCERTAIN";
        }

        // FAILED rows can be retried by TakeZAsync without the operator's "not printed"
        // confirmation, while UNCERTAIN rows require it. Any kind not listed falls to UNCERTAIN.
        // The NO_DEVICE_FOR_TERMINAL code is FAILED whatever its kind.
        return error.Kind switch
        {
            FiscalErrorKind.PortBusy or FiscalErrorKind.LrcError or FiscalErrorKind.BufferOverflow
                or FiscalErrorKind.Validation or FiscalErrorKind.UnsupportedCommand
                or FiscalErrorKind.UnsupportedCommandOrData or FiscalErrorKind.WrongPrinterUnit
                or FiscalErrorKind.NotSent => "FAILED",
            _ when error.Code == "NO_DEVICE_FOR_TERMINAL" => "FAILED",
            _ => "UNCERTAIN",
        };
    }

    /// <summary>
    /// Read-only preview; it opens no transaction. The cached fiscal mode is used here, and a null
    /// mode counts as "device".
    /// </summary>
    private static async Task<IResult> PreviewAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var fiscalMode = await fiscal.GetTerminalFiscalModeCachedAsync(scope.TenantId, scope.TerminalId, ct) ?? "device";

        using var conn = factory.Create();
        conn.Open();

        DayEndShiftPreview? shiftPreview = null;
        // Several shifts may be open on the terminal. Only the most recently opened one (the query
        // orders by opened_at descending) is shown in the preview.
        var openShifts = await OpenShiftsAsync(conn, null, dialect, scope.TenantId, scope.TerminalId, ct);
        var shift = openShifts.FirstOrDefault();
        if (shift is not null)
        {
            // The same cash figures are computed again inside the close transaction by
            // CloseShiftAsync, so the preview may differ if sales arrive in between.
            var cash = await ShiftCashMath.ComputeAsync(conn, null, dialect, shift.Id, shift.OpeningCash, ct);
            var payments = await PaymentsAsync(conn, null, dialect, shift.Id, ct);
            var saleCount = await SaleCountAsync(conn, null, shift.Id, ct);
            shiftPreview = new DayEndShiftPreview(shift.Id, NormalizeUtc(shift.OpenedAt), shift.CashierName,
                saleCount, cash.Opening, cash.CashSales, cash.CashRefunds, cash.CashIn, cash.CashOut,
                cash.Expected, payments);
        }

        // Open bills and active courier routes are counted for the whole branch, not only this
        // terminal.
        var openBills = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM restaurant_checks WHERE tenant_id=@TenantId AND branch_id=@BranchId AND lifecycle_status='Open'",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        var openRoutes = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM courier_dispatches WHERE tenant_id=@TenantId AND branch_id=@BranchId AND delivery_status IN ('Assigned','Out')",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));

        // Lists open shifts on the branch's other terminals. Their presence keeps the business day
        // from closing in CloseAsync.
        var others = await OtherOpenShiftsAsync(conn, dialect, scope, ct);
        var checks = new DayEndChecks(openBills, openRoutes, others);

        // Up to 20 of this terminal's unfinished Z rows, newest first, each already mapped through
        // EffectiveStatus.
        var pending = await PendingZRowsAsync(conn, dialect, scope, clock.GetUtcNow(), ct);

        // Kör sayımda vardiyanın tutarları yalnız kasa.manage yetkisiyle görünür.
        var blindCount = shiftPreview is not null
            && (await DayEndSettingsStore.LoadAsync(conn, null, dialect, scope.BranchId, ct)).BlindCount;
        // Branch settings are loaded only when a shift exists, because the && short-circuits.
        // Redaction applies only when blind count is on and the user lacks kasa.manage.
        var redactPreview = blindCount && !Permissions.Has(user, "kasa.manage");
        if (redactPreview)
        {
            // shiftPreview is non-null here because blindCount is false whenever it is null. Shift
            // id, cashier and sale count stay visible; every money field is zeroed and the payment
            // list is emptied.
            shiftPreview = shiftPreview! with
            {
                OpeningCashMinor = 0,
                CashSalesMinor = 0,
                CashRefundsMinor = 0,
                CashInMinor = 0,
                CashOutMinor = 0,
                ExpectedCashMinor = 0,
                Payments = Array.Empty<DayEndPaymentTotal>(),
            };
        }

        // The fourth argument says whether a device Z is expected; it is true only for the
        // "device" mode. The final flag tells the client the amounts were hidden.
        var response = new DayEndPreviewResponse(shiftPreview, checks, fiscalMode, fiscalMode == "device", pending, redactPreview);

        return Results.Ok(response);
    }

    /// <summary>
    /// Closes all open shifts on the terminal and prepares the Z row inside one transaction. When
    /// the branch then has no open shift, it records or reuses a business-day closing. Marketplace
    /// closing runs after commit and cannot undo it.
    /// </summary>
    private static async Task<IResult> CloseAsync(
        DayEndCloseRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        TimeProvider clock,
        HttpContext http,
        CancellationToken ct)
    {
        // The pattern is false for a null count, so an omitted count is allowed. Only a negative
        // value is rejected.
        if (request.CountedCashMinor is < 0L)
        {
            return Results.BadRequest(new { error = "Sayılan tutar negatif olamaz.", code = "NEGATIVE_AMOUNT" });
        }

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // Unlike the preview, this uses the non-cached fiscal mode lookup, so the Z row status
        // reflects the current terminal setting.
        var fiscalMode = await fiscal.GetTerminalFiscalModeAsync(scope.TenantId, scope.TerminalId, ct) ?? "device";

        using var conn = factory.Create();
        conn.Open();
        // Every write up to Commit shares this transaction. A failure before Commit leaves shifts,
        // the Z row, the closing and the outbox entry unchanged together.
        using var tx = conn.BeginTransaction();

        // Şube satırını kilitleyerek aynı iş gününün iki kez kapatılmasını engelle.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT id FROM branches WHERE id=@BranchId" + dialect.RowLockSuffix,
            new { scope.BranchId },
            transaction: tx, cancellationToken: ct));

        // Birkaç vardiya açık kalmış olabilir; hepsi kapatılır.
        // Sayılan nakit ilk (en yenisi) vardiyaya gider.
        DayEndClosedShift? closedShift = null;
        // Shifts come newest first, so index 0 receives the counted cash. Any older shifts are
        // closed with a null count and a null difference.
        var openShifts = await OpenShiftsAsync(conn, tx, dialect, scope.TenantId, scope.TerminalId, ct);
        for (var i = 0; i < openShifts.Count; i++)
        {
            var closed = await CloseShiftAsync(conn, tx, dialect, scope.TenantId, openShifts[i],
                i == 0 ? request.CountedCashMinor : null, now, ct);
            // Only the first shift's result is reported back. CloseShiftAsync returns null when a
            // concurrent close already changed that shift, and then closedShift stays null.
            if (i == 0)
            {
                closedShift = closed;
            }
        }

        // In device mode a still-open Z row on the terminal may be reused; otherwise a NO_DEVICE
        // row is inserted already completed. This runs even when no shift was open, in which case
        // the shift id is null.
        var zRowId = await PrepareZRowAsync(conn, tx, scope, closedShift?.ShiftId,
            fiscalMode == "device" ? "PENDING" : "NO_DEVICE", now, ct);

        // Şubede açık vardiya kalmadıysa iş günü kapanışı yazılır.
        string? closingId = null;
        var newClosing = false;
        // Counted across the whole branch inside the locked transaction. The business day closes
        // only when the last terminal's shift is closed.
        var openShiftsLeft = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM shifts WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status='Open'",
            new { scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
        if (openShiftsLeft == 0)
        {
            // The latest previous closing supplies the start of the new one and is the candidate
            // for reuse.
            var lastClosing = await conn.QueryFirstOrDefaultAsync<LastClosingRow>(new CommandDefinition(
                "SELECT id AS Id, " + dialect.TimestampAsText("ended_at") + " AS EndedAt FROM business_day_closings\r\n" +
                " WHERE tenant_id=@TenantId AND branch_id=@BranchId\r\n" +
                " ORDER BY ended_at DESC LIMIT 1",
                new { scope.TenantId, scope.BranchId }, transaction: tx, cancellationToken: ct));
            // Null when there is no earlier closing or its timestamp cannot be parsed. StartedAt
            // is then written as null.
            var lastEnd = ParseUtc(lastClosing?.EndedAt);

            // Kapanacak vardiya yoksa ve son kapanış çok yakınsa mevcut iş günü kapanışı kullanılır.
            if (closedShift is null && lastClosing is not null && lastEnd.HasValue
                && now - lastEnd.Value < RepeatCloseWindow)
            {
                // Reuse happens only when nothing was closed now. Example: the last closing ended
                // at 18:00 and a second close with no open shift arrives at 18:07, which is under
                // 10 minutes, so the same closing id is returned. At 18:12, or whenever a shift
                // was just closed, a new closing is written.
                closingId = lastClosing.Id;
            }
            else
            {
                // A time-based ULID, so closing ids sort by creation time.
                closingId = Ulid.NewUlid(now);
                newClosing = true;
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO business_day_closings\r\n" +
                    " (id, tenant_id, branch_id, started_at, ended_at, close_kind, closed_by_user_id, closed_by_terminal_id, created_at)\r\n" +
                    "VALUES\r\n" +
                    " (@Id, @TenantId, @BranchId, @StartedAt, @Now, 'MANUAL', @UserId, @TerminalId, @Now)",
                    new
                    {
                        Id = closingId, scope.TenantId, scope.BranchId,
                        StartedAt = lastEnd, Now = now, UserId = scope.UserId, TerminalId = scope.TerminalId,
                    },
                    transaction: tx, cancellationToken: ct));

                // The message id is derived from the event name and the closing id, so the same
                // closing always yields the same id. Writing it in this transaction commits the
                // event together with the closing row.
                await OutboxWriter.WriteAsync(conn, tx, dialect, new OutboxEnvelope(
                    Ulid.Derive("BusinessDayClosed", closingId),
                    scope.TenantId,
                    scope.BranchId,
                    scope.TerminalId,
                    "BusinessDayClosing",
                    closingId,
                    "BusinessDayClosed",
                    1,
                    null,
                    OutboxWriter.Serialize(new BusinessDayClosingV1
                    {
                        ClosingId = closingId,
                        StartedAt = lastEnd?.ToString("O", CultureInfo.InvariantCulture),
                        EndedAt = now.ToString("O", CultureInfo.InvariantCulture),
                        CloseKind = "MANUAL",
                        ClosedByTerminalId = scope.TerminalId,
                    }),
                    now,
                    null,
                    null,
                    false), ct);
            }

            // Links the Z row to the closing in both cases, new or reused.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE day_end_z_reports SET closing_id=@ClosingId WHERE id=@Id",
                new { ClosingId = closingId, Id = zRowId },
                transaction: tx, cancellationToken: ct));
        }

        // Committing here releases the branch lock before the slower marketplace call and the Z
        // read-back.
        tx.Commit();

        if (newClosing)
        {
            // Only a newly written closing drops the cached branch settings, so the next load
            // reads them from the database again.
            DayEndSettingsStore.Invalidate(scope.BranchId);
        }

        // Gün sonu online pazar yeri platformlarını da kapatır; bunun hatası Z raporunu engellemez.
        IReadOnlyList<string> closedPlatforms = Array.Empty<string>();
        if (newClosing)
        {
            // The marketplace service is optional; when it is not registered, no platforms are
            // closed.
            var onlineMarketplace = http.RequestServices.GetService<OnlineMarketplaceService>();
            if (onlineMarketplace is not null)
            {
                // A failure here is only logged, and the response still succeeds. Cancellation is
                // excluded from the catch, so it still propagates.
                try
                {
                    closedPlatforms = await onlineMarketplace.CloseOnEndOfDayAsync(scope, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    http.RequestServices.GetService<ILoggerFactory>()?
                        .CreateLogger("DayEnd")
                        .LogWarning(ex, "Gün sonu online platform kapatma kuyruğa alınamadı.");
                }
            }
        }

        // Read after commit without a transaction. The row was inserted or reused in the committed
        // transaction, which is why it is dereferenced without a null check.
        var zRow = await ZRowAsync(conn, null, dialect, zRowId, ct);

        // DayClosed is true for a reused closing as well as a new one.
        var response = new DayEndCloseResponse(
            closedShift,
            DayClosed: closingId is not null,
            ClosingId: closingId,
            ZReport: ToDto(zRow!, now),
            ClosedPlatforms: closedPlatforms);

        return Results.Ok(response);
    }

    /// <summary>
    /// Gün sonu Z satırını bulur/açar. Aynı terminalde bekleyen, koşan, hatalı ya da
    /// belirsiz bir Z varsa yenisi açılmaz; o satır kullanılır ve vardiyası güncellenir.
    /// </summary>
    private static async Task<string> PrepareZRowAsync(IDbConnection conn, IDbTransaction tx,
        AuthenticatedScope scope, string? shiftId, string status, DateTimeOffset now,
        CancellationToken ct)
    {
        // Reuse applies only in device mode. A NO_DEVICE row is always inserted fresh because it
        // is complete at creation.
        if (status == "PENDING")
        {
            // Picks the newest unfinished row of this terminal, whatever its shift. One Z run can
            // then cover several closes.
            var open = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT id FROM day_end_z_reports\r\n" +
                " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status IN ('PENDING','RUNNING','FAILED','UNCERTAIN')\r\n" +
                " ORDER BY created_at DESC LIMIT 1",
                new { scope.TenantId, scope.TerminalId },
                transaction: tx, cancellationToken: ct));
            if (open is not null)
            {
                // The reused row is re-linked only when a shift was actually closed; otherwise it
                // keeps its earlier shift id.
                if (shiftId is not null)
                {
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE day_end_z_reports SET shift_id=@ShiftId WHERE id=@Id",
                        new { ShiftId = shiftId, Id = open }, transaction: tx, cancellationToken: ct));
                }
                return open;
            }
        }

        var id = Ulid.NewUlid(now);
        // New rows start with attempt_count 0 and row_version 1. completed_at is set only for
        // NO_DEVICE, since PENDING still waits for a device run.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO day_end_z_reports\r\n" +
            " (id, tenant_id, branch_id, terminal_id, shift_id, status, attempt_count, created_by_user_id,\r\n" +
            "  created_at, updated_at, completed_at, row_version)\r\n" +
            "VALUES\r\n" +
            " (@Id, @TenantId, @BranchId, @TerminalId, @ShiftId, @Status, 0, @UserId, @Now, @Now, @CompletedAt, 1)",
            new
            {
                Id = id, scope.TenantId, scope.BranchId, scope.TerminalId, ShiftId = shiftId,
                Status = status, UserId = scope.UserId, Now = now,
                CompletedAt = status == "NO_DEVICE" ? now : (DateTimeOffset?)null,
            },
            transaction: tx, cancellationToken: ct));
        return id;
    }

    /// <summary>
    /// Lists this terminal's up to 20 newest unfinished Z rows with their effective status.
    /// </summary>
    private static async Task<IResult> PendingZAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var rows = await PendingZRowsAsync(conn, dialect, scope, clock.GetUtcNow(), ct);
        return Results.Ok(new { items = rows });
    }

    private static async Task<IResult> GetZAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        var row = await ZRowAsync(conn, null, dialect, id, ct);
        // Rows from another tenant or branch are reported as not found rather than forbidden. Rows
        // of other terminals in the same branch can be read, but not taken.
        if (row is null || row.TenantId != scope.TenantId || row.BranchId != scope.BranchId)
        {
            return ZNotFound();
        }

        return Results.Ok(ToDto(row, clock.GetUtcNow()));
    }

    /// <summary>
    /// Runs the fiscal Z print for one row. First it rejects done, running or uncertain states;
    /// then it claims the row by row_version, calls the device, and stores the classified outcome.
    /// A taken Z then completes older rows.
    /// </summary>
    private static async Task<IResult> TakeZAsync(
        string id,
        DayEndTakeZRequest? request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        TimeProvider clock,
        ILoggerFactory loggers,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // A missing body counts as no confirmation.
        var confirmNotPrinted = request?.ConfirmNotPrinted ?? false;

        using var conn = factory.Create();
        conn.Open();

        var row = await ZRowAsync(conn, null, dialect, id, ct);
        if (row is null || row.TenantId != scope.TenantId || row.BranchId != scope.BranchId)
        {
            return ZNotFound();
        }
        // Any terminal in the branch may read a row, but only the row's own terminal may take it.
        if (row.TerminalId != scope.TerminalId)
        {
            // Z raporu her zaman o anki kasanın mali cihazından alınır.
            return WrongTerminal();
        }

        var now = clock.GetUtcNow();
        // A RUNNING row that has gone stale comes back as UNCERTAIN here, so it needs the
        // confirmation flag before being retried.
        var effective = EffectiveStatus(row, now);
        // A completed row is returned with 409 and its current state rather than printed again.
        if (DayEndZStatus.IsDone(effective))
        {
            return Results.Json(new
            {
                error = "Bu kasanın Z raporu zaten tamamlandı.",
                code = "DAY_END_Z_ALREADY_DONE",
                z = ToDto(row, now),
            }, statusCode: StatusCodes.Status409Conflict);
        }
        if (effective == "RUNNING")
        {
            return ZRunning(row, now);
        }
        // Retrying an uncertain attempt without confirmation could print a second Z, so the
        // operator must first confirm that no paper came out.
        if (effective == "UNCERTAIN" && !confirmNotPrinted)
        {
            return ZUncertain(row, now);
        }

        // Aynı kasada koşan ya da sonucu belirsiz başka bir Z varsa önce o ele alınmalı.
        var staleOthers = (await conn.QueryAsync<ZRow>(new CommandDefinition(
            ZRowSelect(dialect) + " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND id<>@Id AND status IN ('RUNNING','UNCERTAIN')",
            new { scope.TenantId, scope.TerminalId, Id = id },
            cancellationToken: ct))).ToList();
        // Other rows on the same terminal that are stored as RUNNING or UNCERTAIN block the run.
        // The first blocking row found decides the response. A stored RUNNING row that has gone
        // stale is treated as UNCERTAIN and passes only with confirmation.
        foreach (var other in staleOthers)
        {
            var otherStatus = EffectiveStatus(other, now);
            if (otherStatus == "RUNNING")
            {
                return ZRunning(other, now);
            }
            if (otherStatus == "UNCERTAIN" && !confirmNotPrinted)
            {
                return ZUncertain(other, now);
            }
        }

        // Aynı süreç içinden art arda veya aynı anda gelen alma isteklerini bekletmeden ele.
        if (!s_running.TryAdd(id, 0))
        {
            // TryAdd fails when another request in this process already holds this id.
            return ZRunning(row, now);
        }
        // The finally removes the id from s_running on every exit path, including early returns
        // and exceptions.
        try
        {
            // Satır, okunan row_version ile RUNNING'e alınır; başkası önce değiştirdiyse koşu başlamaz.
            var claim = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE day_end_z_reports\r\n" +
                "   SET status='RUNNING', attempt_count=attempt_count+1, updated_at=@Now, updated_by_user_id=@UserId,\r\n" +
                "       error_code=NULL, message=NULL, row_version=row_version+1\r\n" +
                " WHERE id=@Id AND row_version=@RowVersion",
                new { Id = id, Now = now, UserId = scope.UserId, row.RowVersion }, cancellationToken: ct));
            // Zero rows means row_version no longer matches the value read earlier: another
            // request or node changed or claimed the row first. Example: both requests read
            // version 3, the first claim moves it to 4, and the second updates nothing.
            if (claim == 0)
            {
                return ZRunning(row, now);
            }

            string? reportNo = null;
            string? errorCode = null;
            string? message = null;

            string finalStatus;
            try
            {
                // CancellationToken.None keeps a client disconnect from abandoning a device call
                // that may already be printing.
                var result = await fiscal.PrintReportAsync(scope.TenantId, scope.BranchId, scope.TerminalId,
                    "Z", null, CancellationToken.None);
                if (result.IsSuccess)
                {
                    finalStatus = "TAKEN";
                    var no = result.Value.ReportNo;
                    // A blank or "?" report number is stored as null.
                    reportNo = string.IsNullOrWhiteSpace(no) || no == "?" ? null : no;
                }
                else
                {
                    // Device errors become FAILED or UNCERTAIN through ClassifyZFailure. Error
                    // code and user message are kept on the row.
                    finalStatus = ClassifyZFailure(result.Error);
                    errorCode = result.Error.Code;
                    message = result.Error.UserMessage;
                }
            }
            catch (Exception ex)
            {
                // An exception leaves the device outcome unknown, so the row is set to UNCERTAIN
                // with a fixed code and message.
                loggers.CreateLogger("DayEnd").LogError(ex, "Gün sonu Z raporu cihaz çağrısı istisna verdi (zReportId={Id}).", id);
                finalStatus = "UNCERTAIN";
                errorCode = "DAY_END_Z_EXCEPTION";
                message = "Z raporunun sonucu doğrulanamadı. Cihazdan Z kağıdının çıkıp çıkmadığını kontrol edin.";
            }

            // A fresh time is taken because the device call may have run for a while since the
            // claim.
            var finishedAt = clock.GetUtcNow();
            // The guard is status RUNNING, not row_version. Zero rows means the row left RUNNING
            // during the device call; the outcome is then only logged, and the response shows the
            // row as stored.
            var update = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE day_end_z_reports\r\n" +
                "   SET status=@Status, report_no=@ReportNo, error_code=@ErrorCode, message=@Message,\r\n" +
                "       updated_at=@Now, completed_at=@CompletedAt, row_version=row_version+1\r\n" +
                " WHERE id=@Id AND status='RUNNING'",
                new
                {
                    Id = id, Status = finalStatus, ReportNo = reportNo, ErrorCode = errorCode, Message = message,
                    Now = finishedAt, CompletedAt = finalStatus == "TAKEN" ? finishedAt : (DateTimeOffset?)null,
                },
                cancellationToken: CancellationToken.None));
            if (update == 0)
            {
                loggers.CreateLogger("DayEnd").LogWarning(
                    "Gün sonu Z sonucu satıra yazılamadı, satır koşu sırasında değişti (zReportId={Id}, sonuç={Status}, raporNo={ReportNo}, kod={Code}).",
                    id, finalStatus, reportNo, errorCode);
            }

            // Only a device-confirmed success supersedes older rows here, passing its report
            // number along.
            if (finalStatus == "TAKEN")
            {
                await SupersedeOlderAsync(conn, scope, id, reportNo, finishedAt);
            }

            // Read back so the response shows what the database holds, which can differ from
            // finalStatus when the update matched no row.
            var z = await ZRowAsync(conn, null, dialect, id, CancellationToken.None);
            return Results.Ok(ToDto(z!, finishedAt));
        }
        finally
        {
            s_running.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Records that the operator took the Z on the device by hand. Unlike TakeZAsync, an already
    /// completed row returns 200 with its state, so repeating the call is harmless.
    /// </summary>
    private static async Task<IResult> ManualZAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);

        using var conn = factory.Create();
        conn.Open();

        var row = await ZRowAsync(conn, null, dialect, id, ct);
        if (row is null || row.TenantId != scope.TenantId || row.BranchId != scope.BranchId)
        {
            return ZNotFound();
        }
        if (row.TerminalId != scope.TerminalId)
        {
            return WrongTerminal();
        }

        var now = clock.GetUtcNow();
        if (DayEndZStatus.IsDone(EffectiveStatus(row, now)))
        {
            return Results.Ok(ToDto(row, now));
        }
        // A live or recently updated RUNNING row cannot be confirmed by hand.
        if (EffectiveStatus(row, now) == "RUNNING")
        {
            return ZRunning(row, now);
        }

        // Bu kasada başka bir Z hâlâ koşuyorsa elle teyit kabul edilmez.
        var others = await conn.QueryAsync<ZRow>(new CommandDefinition(
            ZRowSelect(dialect) + " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND id<>@Id AND status='RUNNING'",
            new { scope.TenantId, scope.TerminalId, Id = id },
            cancellationToken: ct));
        // Only live RUNNING rows block here. UNCERTAIN or FAILED rows on the terminal do not, and
        // are completed by the supersede call below.
        foreach (var other in others)
        {
            if (EffectiveStatus(other, now) == "RUNNING")
            {
                return ZRunning(other, now);
            }
        }

        // Any earlier status except a live RUNNING one can be moved to TAKEN_MANUALLY, provided
        // row_version still matches the value read above.
        var update = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE day_end_z_reports\r\n" +
            "   SET status='TAKEN_MANUALLY', updated_at=@Now, completed_at=@Now, updated_by_user_id=@UserId,\r\n" +
            "       row_version=row_version+1\r\n" +
            " WHERE id=@Id AND row_version=@RowVersion",
            new { Id = id, Now = now, UserId = scope.UserId, row.RowVersion }, cancellationToken: ct));
        if (update == 0)
        {
            return Results.Conflict(new { error = "Z kaydı başka bir yerden güncellendi. Tekrar deneyin.", code = "ROW_VERSION_MISMATCH" });
        }

        // With no report number, older unfinished rows become TAKEN_MANUALLY.
        await SupersedeOlderAsync(conn, scope, id, null, now);

        var z = await ZRowAsync(conn, null, dialect, id, ct);
        return Results.Ok(ToDto(z!, now));
    }

    /// <summary>
    /// Converts minor units with decimal division, so cents are kept. Example: 123456 gives
    /// 1.234,56 TL in tr-TR formatting.
    /// </summary>
    private static string Money(long minor) => (minor / 100m).ToString("N2", Tr) + " TL";

    /// <summary>
    /// Unknown method codes are printed as they are.
    /// </summary>
    private static string MethodLabel(string method) => method switch
    {
        "CASH" => "Nakit",
        "CARD" => "Kart",
        "CREDIT" => "Veresiye",
        "GIFT" => "Hediye çeki",
        "MEAL_CARD" => "Yemek kartı",
        "IKRAM" => "Ödenmez",
        _ => method,
    };

    /// <summary>
    /// Builds a day-end ticket for a closed shift on this terminal and sends it to the print queue.
    /// It returns 404, 409, 500 or 502 depending on the shift state and the printer result.
    /// </summary>
    private static async Task<IResult> PrintShiftAsync(
        string shiftId,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        PrintQueueService queue,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        string cashierName;
        List<ReportTicketMeta> meta;
        List<ReportTicketSection> sections;
        {
            // The connection lives only inside this block, so it is disposed before the print
            // call.
            using var conn = factory.Create();
            conn.Open();

            // Filtered by tenant only. The terminal check below turns another terminal's shift
            // into the same 404.
            var shift = await conn.QuerySingleOrDefaultAsync<PrintShiftRow>(new CommandDefinition(
                "SELECT sh.id AS Id, sh.terminal_id AS TerminalId, sh.status AS Status, sh.opening_cash AS OpeningCash,\r\n" +
                "       sh.counted_cash AS CountedCash, sh.difference AS Difference,\r\n" +
                $"       {dialect.TimestampAsText("sh.opened_at")} AS OpenedAt, {dialect.TimestampAsText("sh.closed_at")} AS ClosedAt,\r\n" +
                "       u.full_name AS CashierName\r\n" +
                "  FROM shifts sh LEFT JOIN users u ON u.id = sh.user_id\r\n" +
                " WHERE sh.id=@Id AND sh.tenant_id=@TenantId",
                new { Id = shiftId, scope.TenantId }, cancellationToken: ct));
            if (shift is null || shift.TerminalId != scope.TerminalId)
            {
                return Results.NotFound(new { error = "Vardiya bulunamadı.", code = "SHIFT_NOT_FOUND" });
            }
            // Open shifts have no final counted cash or difference yet, so printing is refused.
            if (shift.Status != "Closed")
            {
                return Results.Json(new { error = "Gün sonu fişi yalnız kapanmış vardiya için basılır.", code = "SHIFT_OPEN" },
                    statusCode: StatusCodes.Status409Conflict);
            }

            var cash = await ShiftCashMath.ComputeAsync(conn, null, dialect, shift.Id, shift.OpeningCash, ct);
            var payments = await PaymentsAsync(conn, null, dialect, shift.Id, ct);
            var saleCount = await SaleCountAsync(conn, null, shift.Id, ct);
            var channelRows = await ChannelPaymentsAsync(conn, null, dialect, shift.Id, ct);
            var courier = await CourierCashQuery.ForShiftAsync(conn, null, dialect, scope.TenantId, shift.Id, ct);
            // Uses the newest Z row linked to this shift, if any.
            var z = await conn.QueryFirstOrDefaultAsync<ZRow>(new CommandDefinition(
                ZRowSelect(dialect) + " WHERE tenant_id=@TenantId AND shift_id=@ShiftId ORDER BY created_at DESC LIMIT 1",
                new { scope.TenantId, ShiftId = shift.Id }, cancellationToken: ct));

            cashierName = shift.CashierName!;
            // Fişteki saatler şubenin saat diliminde basılır.
            var branchZone = await Domain.BusinessDay.BranchTimeZoneAsync(conn, null, scope.BranchId, ct);
            // Times are shown in the branch zone. The Z line uses the effective status, and any
            // unfinished state prints as not taken.
            meta =
            [
                new("Açılış", FormatBranch(shift.OpenedAt, branchZone)),
                new("Kapanış", shift.Status == "Closed" ? FormatBranch(shift.ClosedAt, branchZone) : "Açık"),
                new("Z raporu", z is null ? "—" : EffectiveStatus(z, clock.GetUtcNow()) switch
                {
                    "TAKEN" => z.ReportNo is null ? "Alındı" : "Alındı (No " + z.ReportNo + ")",
                    "TAKEN_MANUALLY" => "Cihazdan elle alındı",
                    "NO_DEVICE" => "Mali cihaz yok",
                    _ => "Alınmadı",
                })
            ];
            // Opening cash and cash sales always print. Refund, cash-in and cash-out lines appear
            // only when non-zero, and the outflows are printed negated. Example: refunds of 500
            // print as -5,00 TL.
            List<IReadOnlyList<string>> rows =
            [
                new[] { "Açılış kasası", Money(cash.Opening) },
                new[] { "Nakit satış", Money(cash.CashSales) },
            ];
            if (cash.CashRefunds != 0)
                rows.Add(new[] { "Nakit iade", Money(-cash.CashRefunds) });
            if (cash.CashIn != 0)
                rows.Add(new[] { "Kasaya giriş", Money(cash.CashIn) });
            if (cash.CashOut != 0)
                rows.Add(new[] { "Kasadan çıkış", Money(-cash.CashOut) });
            rows.Add(new[] { "Kasada olması gereken", Money(cash.Expected) });
            // The count is null for shifts closed without a count, such as older shifts closed
            // together with a newer one.
            rows.Add(new[] { "Sayılan", shift.CountedCash is { } c ? Money(c) : "Sayılmadı" });
            // A positive difference gets an explicit plus sign. Example: 250 prints as +2,50 TL; a
            // negative value keeps its own minus.
            if (shift.Difference is { } d)
                rows.Add(new[] { "Fark", (d > 0 ? "+" : "") + Money(d) });

            // One row per payment method, followed by a sale-count row.
            var paymentRows = payments.Select(p => (IReadOnlyList<string>)new[]
            {
                MethodLabel(p.Method), Money(p.AmountMinor)
            }).Append((IReadOnlyList<string>)new[] { "Satış adedi", saleCount.ToString(CultureInfo.InvariantCulture) }).ToList();
            // Section order is Payments, optional Sale Type, Cash, and optional Courier.
            sections = new List<ReportTicketSection>(1)
            {
                new("Ödemeler", new[] { "Yöntem", "Tutar" }, paymentRows),
            };
            // The sale-type section is added only when some sale came from a channel other than
            // plain "pos".
            if (channelRows.Any(r => r.ChannelCode != "pos"))
            {
                sections.Add(new("Satış Tipi", ["Tip", "Tutar"], channelRows.Select(r => (IReadOnlyList<string>)new[]
                {
                    SaleChannelNames.DisplayName(r.ChannelCode, r.Subtype) + " " + MethodLabel(r.Method),
                    Money(r.AmountMinor),
                }).ToList()));
            }
            sections.Add(new("Kasa", new[] { "Kalem", "Tutar" }, rows));
            // The courier section appears only when cash was collected or handed over.
            if (courier.CollectedMinor != 0 || courier.SettledMinor != 0)
            {
                sections.Add(new("Kurye (bilgi)", new[] { "Kalem", "Tutar" },
                [
                    new[] { "Tahsil edilen nakit (" + courier.CollectedCount.ToString(CultureInfo.InvariantCulture) + " paket)", Money(courier.CollectedMinor) },
                    new[] { "Kasaya teslim", Money(courier.SettledMinor) },
                ]));
            }
        }

        PrinterResult<PrintResult>? result;
        try
        {
            result = await queue.PrintReportTicketAsync(scope.TenantId, scope.BranchId, scope.TerminalId,
                null, "GÜN SONU", cashierName, meta, sections, ReportTicketLabels.Turkish, ct,
                "GUN_SONU_RAPORU");
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return Results.Json(new { error = "Gün sonu fişi yazdırılamadı. Lütfen tekrar deneyin.", code = "DAY_END_PRINT_FAILED" },
                statusCode: StatusCodes.Status500InternalServerError);
        }
        // A null result means no receipt printer is set up for this terminal.
        if (result is null)
        {
            return Results.Json(new { error = "Bu kasada tanımlı bir fiş yazıcısı yok. Yazıcı Ayarları'ndan bir yazıcı ekleyin.", code = "NO_PRINTER" },
                statusCode: StatusCodes.Status409Conflict);
        }
        if (!result.IsSuccess)
        {
            // A disabled document type is a 409 configuration conflict. Other printer errors
            // return 502.
            return Results.Json(new { error = result.Error.UserMessage, code = result.Error.Code },
                statusCode: result.Error.Code == "DOCUMENT_PRINT_DISABLED" ? StatusCodes.Status409Conflict : StatusCodes.Status502BadGateway);
        }

        return Results.Ok(new { success = true });
    }

    /// <summary>
    /// Static fields initialize before any handler runs, so Money can use this even though it is
    /// declared further down.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Treats the stored text as UTC and converts it to the branch zone. Missing or unparsable text
    /// prints as a dash.
    /// </summary>
    private static string FormatBranch(string? utcIso, TimeZoneInfo zone)
    {
        if (ParseUtc(utcIso) is { } at)
        {
            return TimeZoneInfo.ConvertTime(at, zone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }
        return "—";
    }

    /// <summary>
    /// Dapper target for the shift print query. Amounts are in minor units, and times are
    /// dialect-formatted text.
    /// </summary>
    private sealed class PrintShiftRow
    {
        public string Id { get; set; } = string.Empty;
        public string TerminalId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public long OpeningCash { get; set; }
        public long? CountedCash { get; set; }
        public long? Difference { get; set; }
        public string? OpenedAt { get; set; }
        public string? ClosedAt { get; set; }
        public string? CashierName { get; set; }
    }

    /// <summary>
    /// Tenant or branch mismatch uses this same response as a missing row.
    /// </summary>
    private static IResult ZNotFound() =>
        Results.NotFound(new { error = "Z kaydı bulunamadı.", code = "DAY_END_Z_NOT_FOUND" });

    /// <summary>
    /// Returned when a row belongs to another terminal in the branch.
    /// </summary>
    private static IResult WrongTerminal() =>
        Results.Json(new
        {
            error = "Bu Z raporu başka bir kasaya ait. Z, o kasanın kendi mali cihazından alınır.",
            code = "DAY_END_Z_WRONG_TERMINAL",
        }, statusCode: StatusCodes.Status409Conflict);

    /// <summary>
    /// Every 409 from the Z flow carries the row's DTO so the client can show its current state.
    /// </summary>
    private static IResult ZRunning(ZRow row, DateTimeOffset now) =>
        Results.Json(new
        {
            error = "Z raporu şu anda alınıyor. Lütfen bekleyin.",
            code = "DAY_END_Z_RUNNING",
            z = ToDto(row, now),
        }, statusCode: StatusCodes.Status409Conflict);

    private static IResult ZUncertain(ZRow row, DateTimeOffset now) =>
        Results.Json(new
        {
            error = "Önceki Z denemesinin sonucu belli değil. Önce cihazdan Z kağıdının çıkıp çıkmadığını kontrol edin.",
            code = "DAY_END_Z_UNCERTAIN",
            z = ToDto(row, now),
        }, statusCode: StatusCodes.Status409Conflict);

    /// <summary>Alınan Z, aynı terminalde daha önce açılmış tamamlanmamış Z satırlarını da kapsar; hepsi tek işlemde kapatılır.</summary>
    private static Task SupersedeOlderAsync(IDbConnection conn, AuthenticatedScope scope, string id, string? reportNo, DateTimeOffset now)
    {
        // Targets unfinished rows on the same terminal created no later than the given row, which
        // itself is excluded. COALESCE keeps any report number a row already has. The status is
        // TAKEN when a report number is given, otherwise TAKEN_MANUALLY. It is not cancelled with
        // the request.
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE day_end_z_reports\r\n" +
            "   SET status=@Status, report_no=COALESCE(report_no, @ReportNo),\r\n" +
            "       message='Sonraki Z raporuyla kapandı.', updated_at=@Now, completed_at=@Now, row_version=row_version+1\r\n" +
            " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND id<>@Id\r\n" +
            "   AND status IN ('PENDING','RUNNING','FAILED','UNCERTAIN')\r\n" +
            "   AND created_at <= (SELECT t.created_at FROM day_end_z_reports t WHERE t.id=@Id)",
            new
            {
                Status = reportNo is null ? "TAKEN_MANUALLY" : "TAKEN",
                ReportNo = reportNo,
                Now = now,
                scope.TenantId,
                scope.TerminalId,
                Id = id,
            }, cancellationToken: CancellationToken.None));
    }

    /// <summary>
    /// RUNNING satırı bu süreçte koşmuyor ve yakın zamanda güncellenmemişse sonucu belirsiz
    /// (UNCERTAIN) sayılır.
    /// </summary>
    internal static string EffectiveStatus(ZRow row, DateTimeOffset now)
    {
        // Only RUNNING is reinterpreted; any other stored status is returned as it is.
        if (row.Status != "RUNNING")
        {
            return row.Status;
        }
        // The run is held in this process's s_running, so it is live whatever its age.
        if (s_running.ContainsKey(row.Id))
        {
            return "RUNNING"; // bu süreçte canlı koşuyor
        }
        // Example: updated at 12:00:00 and now 12:01:30, so still RUNNING; at 12:02:30 it is past
        // 2 minutes and becomes UNCERTAIN. An unparsable updated_at also ends as UNCERTAIN.
        if (ParseUtc(row.UpdatedAt) is { } updatedAt && now - updatedAt < RunningStaleAfter)
        {
            return "RUNNING"; // başka bir düğüm kısa süre önce RUNNING'e dokunmuş
        }

        return "UNCERTAIN"; // orphaned: cihaz sonucu bilinmiyor olabilir
    }

    /// <summary>
    /// The status passes through EffectiveStatus, and timestamps are normalized to round-trip UTC
    /// text.
    /// </summary>
    private static DayEndZReport ToDto(ZRow row, DateTimeOffset now) => new(
        Id: row.Id,
        TerminalId: row.TerminalId,
        ShiftId: row.ShiftId,
        Status: EffectiveStatus(row, now),
        ReportNo: row.ReportNo,
        ErrorCode: row.ErrorCode,
        Message: row.Message,
        AttemptCount: row.AttemptCount,
        CreatedAt: NormalizeUtc(row.CreatedAt),
        UpdatedAt: NormalizeUtc(row.UpdatedAt),
        CompletedAt: NormalizeUtc(row.CompletedAt),
        RowVersion: row.RowVersion);

    /// <summary>
    /// Capped at the 20 newest unfinished rows of this terminal.
    /// </summary>
    private static async Task<IReadOnlyList<DayEndZReport>> PendingZRowsAsync(
        IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, DateTimeOffset now, CancellationToken ct)
    {
        var rows = (await conn.QueryAsync<ZRow>(new CommandDefinition(
            ZRowSelect(dialect) + "\r\n" +
            " WHERE tenant_id=@TenantId AND terminal_id=@TerminalId AND status IN ('PENDING','RUNNING','FAILED','UNCERTAIN')\r\n" +
            " ORDER BY created_at DESC\r\n" +
            " LIMIT 20",
            new { scope.TenantId, scope.TerminalId }, cancellationToken: ct))).ToList();
        return rows.Select(row => ToDto(row, now)).ToList();
    }

    /// <summary>
    /// Looks up a single row by id only. Callers apply the tenant, branch and terminal checks.
    /// </summary>
    private static Task<ZRow?> ZRowAsync(IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string id, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<ZRow>(new CommandDefinition(
            ZRowSelect(dialect) + " WHERE id=@Id",
            new { Id = id }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Shared column list; callers append their own WHERE clause. Timestamps come back as text
    /// through the dialect and are parsed with ParseUtc.
    /// </summary>
    private static string ZRowSelect(SqlDialect dialect) =>
        "SELECT id AS Id, tenant_id AS TenantId, branch_id AS BranchId, terminal_id AS TerminalId, shift_id AS ShiftId,\r\n" +
        "       status AS Status, report_no AS ReportNo, error_code AS ErrorCode, message AS Message, attempt_count AS AttemptCount,\r\n" +
        $"       {dialect.TimestampAsText("created_at")} AS CreatedAt, {dialect.TimestampAsText("updated_at")} AS UpdatedAt,\r\n" +
        $"       {dialect.TimestampAsText("completed_at")} AS CompletedAt, row_version AS RowVersion\r\n" +
        "  FROM day_end_z_reports";

    /// <summary>
    /// Dapper mapping for day_end_z_reports. Timestamps are kept as the text the dialect returns.
    /// </summary>
    internal sealed class ZRow
    {
        public string Id { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string BranchId { get; set; } = string.Empty;
        public string TerminalId { get; set; } = string.Empty;
        public string? ShiftId { get; set; }
        public string Status { get; set; } = "PENDING";
        public string? ReportNo { get; set; }
        public string? ErrorCode { get; set; }
        public string? Message { get; set; }
        public long AttemptCount { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string UpdatedAt { get; set; } = string.Empty;
        public string? CompletedAt { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Stores expected cash and, when a count is given, the difference. Example: expected 150000
    /// and counted 148000 give a difference of -2000. The update is guarded by status Open. When
    /// zero rows change, it returns null so the caller's transaction carries on.
    /// </summary>
    private static async Task<DayEndClosedShift> CloseShiftAsync(
        IDbConnection conn, IDbTransaction tx, SqlDialect dialect, string tenantId, ShiftRow shift,
        long? countedCash, DateTimeOffset now, CancellationToken ct)
    {
        // Kasada olması gereken tutar ShiftCashMath ile hesaplanır.
        var cash = await ShiftCashMath.ComputeAsync(conn, tx, dialect, shift.Id, shift.OpeningCash, ct);
        long? difference = countedCash is { } counted ? counted - cash.Expected : null;

        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE shifts\r\n" +
            "   SET closed_at=@Now, status='Closed', expected_cash=@Expected,\r\n" +
            "       counted_cash=@Counted, difference=@Difference, row_version=row_version+1\r\n" +
            " WHERE id=@Id AND status='Open'",
            new { shift.Id, Now = now, Expected = cash.Expected, Counted = countedCash, Difference = difference },
            transaction: tx,
            cancellationToken: ct));

        if (rows == 0)
        {
            // Aynı anda başka bir kapatma bu satırı kazandıysa işlemi bozmayıp nazikçe geç.
            return null!;
        }

        // The shift-changed event is written in the same transaction as the update.
        await ShiftService.EmitShiftUpsertedAsync(conn, tx, dialect, tenantId, shift.Id, now, ct);

        // Sale count and payment totals are read inside the transaction after the shift update.
        return new DayEndClosedShift(
            shift.Id,
            NormalizeUtc(shift.OpenedAt),
            now.ToString("O", CultureInfo.InvariantCulture),
            await SaleCountAsync(conn, tx, shift.Id, ct),
            cash.Expected,
            countedCash,
            difference,
            await PaymentsAsync(conn, tx, dialect, shift.Id, ct));
    }

    /// <summary>
    /// Open shifts of one terminal, newest first; callers rely on index 0 being the newest.
    /// </summary>
    private static async Task<IReadOnlyList<ShiftRow>> OpenShiftsAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string tenantId, string terminalId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<ShiftRow>(new CommandDefinition(
            "SELECT sh.id AS Id, sh.opening_cash AS OpeningCash, " + dialect.TimestampAsText("sh.opened_at") + " AS OpenedAt,\r\n" +
            "       u.full_name AS CashierName\r\n" +
            "  FROM shifts sh\r\n" +
            "  LEFT JOIN users u ON u.id = sh.user_id\r\n" +
            " WHERE sh.tenant_id=@TenantId AND sh.terminal_id=@TerminalId AND sh.status='Open'\r\n" +
            " ORDER BY sh.opened_at DESC",
            new { TenantId = tenantId, TerminalId = terminalId }, transaction: tx, cancellationToken: ct));

        return rows.ToList();
    }

    /// <summary>
    /// Open shifts on the branch's other terminals, oldest first. A missing terminal name falls
    /// back to the terminal id.
    /// </summary>
    private static async Task<IReadOnlyList<DayEndOtherOpenShift>> OtherOpenShiftsAsync(
        IDbConnection conn, SqlDialect dialect, AuthenticatedScope scope, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<OtherShiftRow>(new CommandDefinition(
            "SELECT sh.id AS ShiftId, sh.terminal_id AS TerminalId, COALESCE(t.name, sh.terminal_id) AS TerminalName,\r\n" +
            "       u.full_name AS CashierName, " + dialect.TimestampAsText("sh.opened_at") + " AS OpenedAt\r\n" +
            "  FROM shifts sh\r\n" +
            "  LEFT JOIN terminals t ON t.id = sh.terminal_id\r\n" +
            "  LEFT JOIN users u ON u.id = sh.user_id\r\n" +
            " WHERE sh.tenant_id=@TenantId AND sh.branch_id=@BranchId AND sh.status='Open' AND sh.terminal_id<>@TerminalId\r\n" +
            " ORDER BY sh.opened_at",
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));

        return rows.Select(r => new DayEndOtherOpenShift(r.ShiftId, r.TerminalId, r.TerminalName, r.CashierName, NormalizeUtc(r.OpenedAt))).ToList();
    }

    /// <summary>
    /// Totals per method net of change given. Example: a 20000 cash payment with 2500 change adds
    /// 17500. Only completed and refunded or partially refunded sales that fall in the shift are
    /// counted.
    /// </summary>
    private static async Task<IReadOnlyList<DayEndPaymentTotal>> PaymentsAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string shiftId, CancellationToken ct)
    {
        const string Status = "s.status IN ('Completed','Refunded','PartiallyRefunded')";
        var rows = await conn.QueryAsync<PaymentRow>(new CommandDefinition(
            "SELECT sp.method AS Method, " + dialect.AsLong("COALESCE(SUM(sp.amount - sp.change_given), 0)") + " AS AmountMinor\r\n" +
            "  FROM sale_payments sp\r\n" +
            "  JOIN sales s ON s.id = sp.sale_id\r\n" +
            "  JOIN shifts sh ON sh.id = @Id\r\n" +
            " WHERE " + ShiftCashMath.SaleInShift("s", "sh") + " AND " + Status + "\r\n" +
            " GROUP BY sp.method\r\n" +
            " ORDER BY sp.method",
            new { Id = shiftId }, transaction: tx, cancellationToken: ct));

        return rows.Select(r => new DayEndPaymentTotal(r.Method, r.AmountMinor)).ToList();
    }

    /// <summary>
    /// Groups by channel, check type and method. The rows are then grouped again in memory because
    /// RestaurantSubtypeSql.Normalize may map different raw check types to the same subtype, and
    /// those amounts must be summed.
    /// </summary>
    private static async Task<IReadOnlyList<ShiftChannelPayment>> ChannelPaymentsAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string shiftId, CancellationToken ct)
    {
        const string Status = "s.status IN ('Completed','Refunded','PartiallyRefunded')";
        const string CheckType = "COALESCE(rc.check_type, prc.check_type, '')";
        var rows = await conn.QueryAsync<ChannelPaymentRow>(new CommandDefinition(
            "SELECT COALESCE(s.sale_channel, 'pos') AS ChannelCode, " + CheckType + " AS Subtype, sp.method AS Method,\r\n" +
            "       " + dialect.AsLong("COALESCE(SUM(sp.amount - sp.change_given), 0)") + " AS AmountMinor\r\n" +
            "  FROM sale_payments sp\r\n" +
            "  JOIN sales s ON s.id = sp.sale_id\r\n" +
            "  JOIN shifts sh ON sh.id = @Id\r\n" +
            "  " + RestaurantSubtypeSql.Joins("s") + "\r\n" +
            " WHERE " + ShiftCashMath.SaleInShift("s", "sh") + " AND " + Status + "\r\n" +
            " GROUP BY COALESCE(s.sale_channel, 'pos'), " + CheckType + ", sp.method",
            new { Id = shiftId }, transaction: tx, cancellationToken: ct));

        // Sorted by channel, subtype order, subtype text and method, with ordinal comparison for
        // the text keys.
        return rows
            .GroupBy(r => (r.ChannelCode, Subtype: RestaurantSubtypeSql.Normalize(r.ChannelCode, r.Subtype), r.Method),
                r => r.AmountMinor)
            .Select(g => new ShiftChannelPayment(g.Key.ChannelCode, g.Key.Subtype, g.Key.Method, g.Sum()))
            .OrderBy(r => r.ChannelCode, StringComparer.Ordinal)
            .ThenBy(r => RestaurantSubtypeSql.Order(r.Subtype))
            .ThenBy(r => r.Subtype ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(r => r.Method, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Counts sales in the shift using the same status filter as the payment totals.
    /// </summary>
    private static Task<long> SaleCountAsync(IDbConnection conn, IDbTransaction? tx, string shiftId, CancellationToken ct) =>
        conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM sales s JOIN shifts sh ON sh.id = @Id\r\n" +
            " WHERE " + ShiftCashMath.SaleInShift("s", "sh") + " AND s.status IN ('Completed','Refunded','PartiallyRefunded')",
            new { Id = shiftId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Text without an offset is assumed to be UTC, and the result is adjusted to UTC. Blank or
    /// unparsable text gives null.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
            ? default(DateTimeOffset?)
            : at;
    }

    /// <summary>
    /// Unparsable text is passed through unchanged, and null stays null.
    /// </summary>
    private static string? NormalizeUtc(string? text) =>
        ParseUtc(text) is { } at ? at.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : text;

    /// <summary>
    /// Row from OpenShiftsAsync; OpeningCash is in minor units.
    /// </summary>
    private sealed class ShiftRow
    {
        public string Id { get; set; } = string.Empty;
        public long OpeningCash { get; set; }
        public string OpenedAt { get; set; } = string.Empty;
        public string? CashierName { get; set; }
    }

    /// <summary>
    /// Row from OtherOpenShiftsAsync before it is mapped to the response type.
    /// </summary>
    private sealed class OtherShiftRow
    {
        public string ShiftId { get; set; } = string.Empty;
        public string TerminalId { get; set; } = string.Empty;
        public string TerminalName { get; set; } = string.Empty;
        public string OpenedAt { get; set; } = string.Empty;
        public string? CashierName { get; set; }
    }

    /// <summary>
    /// Per-method total from PaymentsAsync, in minor units.
    /// </summary>
    private sealed class PaymentRow
    {
        public string Method { get; set; } = string.Empty;
        public long AmountMinor { get; set; }
    }

    /// <summary>
    /// Raw per-channel row; Subtype is the unnormalized check type.
    /// </summary>
    private sealed class ChannelPaymentRow
    {
        public string ChannelCode { get; set; } = string.Empty;
        public string? Subtype { get; set; }
        public string Method { get; set; } = string.Empty;
        public long AmountMinor { get; set; }
    }

    /// <summary>
    /// Channel total after subtype normalization and regrouping.
    /// </summary>
    private sealed record ShiftChannelPayment(string ChannelCode, string? Subtype, string Method, long AmountMinor);

    /// <summary>
    /// Latest business-day closing; EndedAt is dialect-formatted text.
    /// </summary>
    private sealed class LastClosingRow
    {
        public string Id { get; set; } = string.Empty;
        public string? EndedAt { get; set; }
    }
}
