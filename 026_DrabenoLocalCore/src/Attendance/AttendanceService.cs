/*
 * Runs PIN-based staff time tracking at a branch kiosk. IdentifyAsync only reads. The four clock
 * and break entry points all go through MutateAsync, which loads branch settings, applies the
 * per-terminal failed-PIN throttle and normalizes the PIN, then does every write in one
 * transaction on one connection. Each action handler checks the open session's work state, writes
 * session, break and event rows, and ends with BuildStatusAsync, so the returned view already
 * shows the writes that are not yet committed. Failed-PIN counts live in an in-memory dictionary
 * keyed by terminal id; it is shared by all calls on the instance and cleared for a terminal by
 * any successful match.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Attendance;

/// <summary>
/// PIN ile personel takibi iş kuralları.
/// Identify → tüm etkinlik/PIN kontrolleri mutate ile aynı provider yolundan geçer.
/// </summary>
public sealed class AttendanceService
{
    private readonly IDbConnectionFactory _factory;
    private readonly IAttendancePinProtector _pin;
    private readonly TimeProvider _clock;
    /// <summary>
    /// If the device-reported time differs from server time by more than this many minutes, the
    /// action is flagged as an anomaly. Only ComputeAnomaly reads it.
    /// </summary>
    private const int AnomalyThresholdMinutes = 5;

    /// <summary>
    /// Failed PIN attempts keyed by terminal id, held in this instance's memory only. RegisterFail
    /// and ResetFail write it and CheckThrottle reads it.
    /// </summary>
    private readonly ConcurrentDictionary<string, FailWindow> _fails = new();

    /// <summary>
    /// Count rises by one per miss. LockedUntil stays MinValue until Count reaches five; from then
    /// on each miss sets it to 30 seconds after that miss.
    /// </summary>
    private sealed record FailWindow(int Count, DateTimeOffset WindowStart, DateTimeOffset LockedUntil);

    /// <summary>
    /// Dapper target for the employees column aliases. PinHash, BranchId and AllowedTerminalIds are
    /// filled only by the PIN lookup query, not by GetStatusByEmployeeAsync.
    /// </summary>
    private sealed class EmployeeRow
    {
        public string Id { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string? JobTitle { get; set; }
        public string? PinHash { get; set; }
        public string? BranchId { get; set; }
        public string? AllowedTerminalIds { get; set; }
    }

    /// <summary>
    /// The newest OPEN session row. Rows written by this class hold WORKING or ON_BREAK in
    /// WorkState, and ClockInAt is kept as stored text and parsed where it is needed.
    /// </summary>
    private sealed class OpenSession
    {
        public string Id { get; set; } = string.Empty;
        public string WorkState { get; set; } = string.Empty;
        public string? ClockInAt { get; set; }
        public string? EmployeeShiftId { get; set; }
        public long LateMinutes { get; set; }
    }

    /// <summary>
    /// EndAt is null while the break is still running. BreakType is PAID or UNPAID as written by
    /// DoBreakStartAsync.
    /// </summary>
    private sealed class BreakRow
    {
        public string StartAt { get; set; } = string.Empty;
        public string? EndAt { get; set; }
        public string BreakType { get; set; } = "UNPAID";
    }

    /// <summary>Vardiya planı (UTC ISO).</summary>
    private sealed record PlannedShift(
        string ShiftId,
        DateTimeOffset? PlannedStart,
        DateTimeOffset? PlannedEnd);

    /// <summary>
    /// Raw shift row. Its timestamps become a PlannedShift through ParseOrNull, so a missing or
    /// unparseable time turns into null instead of throwing.
    /// </summary>
    private sealed class PlannedShiftRow
    {
        public string Id { get; set; } = string.Empty;
        public string? StartAt { get; set; }
        public string? EndAt { get; set; }
    }

    /// <summary>
    /// The TimeProvider supplies both the UTC "now" and the local time zone used for work dates and
    /// displayed hours.
    /// </summary>
    public AttendanceService(
        IDbConnectionFactory factory,
        IAttendancePinProtector pin,
        TimeProvider clock)
    {
        _factory = factory;
        _pin = pin;
        _clock = clock;
    }

    /// <summary>
    /// Read-only PIN check that runs the same gates as MutateAsync (enabled flag, throttle, format,
    /// lookup), but opens no transaction and does not touch the staff terminal row. A wrong PIN
    /// here still counts toward the terminal's lockout.
    /// </summary>
    public async Task<AttendanceResult> IdentifyAsync(
        AuthenticatedScope scope, string? pin, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);
        if (!settings.AttendanceEnabled)
            return AttendanceResult.Disabled("ATTENDANCE_DISABLED", "Personel takip bu şubede kapalı.");

        // The throttle is checked before the PIN format, so a locked terminal gets the throttle
        // message even for a badly formed PIN.
        var gate = CheckThrottle(scope.TerminalId, settings);
        if (gate is not null) return gate;

        var normalized = _pin.Normalize(pin, settings.PinLength);
        if (normalized is null)
            return AttendanceResult.Invalid("INVALID_PIN_FORMAT", $"PIN {settings.PinLength} haneli olmalıdır.");

        var employee = await FindEmployeeByPinAsync(conn, null, scope, normalized, settings, ct);
        if (employee is null)
        {
            RegisterFail(scope.TerminalId);
            return AttendanceResult.NotFound("PIN_NOT_FOUND", "PIN bulunamadı.");
        }

        // A match removes the terminal's whole failure record, not just the last miss.
        ResetFail(scope.TerminalId);
        var view = await BuildStatusAsync(conn, null, scope, employee, settings, ct);
        return AttendanceResult.Ok(view);
    }

    public Task<AttendanceResult> ClockInAsync(
        AuthenticatedScope scope, ClockRequest req, CancellationToken ct)
        => MutateAsync(scope, req, requireBreakTracking: false, AttendanceAction.ClockIn, ct);

    public Task<AttendanceResult> ClockOutAsync(
        AuthenticatedScope scope, ClockRequest req, CancellationToken ct)
        => MutateAsync(scope, req, requireBreakTracking: false, AttendanceAction.ClockOut, ct);

    /// <summary>
    /// Only the two break actions need break tracking enabled. Clock-in and clock-out work with it
    /// off.
    /// </summary>
    public Task<AttendanceResult> BreakStartAsync(
        AuthenticatedScope scope, ClockRequest req, CancellationToken ct)
        => MutateAsync(scope, req, requireBreakTracking: true, AttendanceAction.BreakStart, ct);

    public Task<AttendanceResult> BreakEndAsync(
        AuthenticatedScope scope, ClockRequest req, CancellationToken ct)
        => MutateAsync(scope, req, requireBreakTracking: true, AttendanceAction.BreakEnd, ct);

    private enum AttendanceAction { ClockIn, ClockOut, BreakStart, BreakEnd }

    /// <summary>
    /// Pre-checks run without a transaction. Terminal registration, PIN lookup, idempotency check,
    /// session load, anomaly check and the action handler then share one transaction. A non-Ok
    /// handler result rolls it back, and so does any exception.
    /// </summary>
    private async Task<AttendanceResult> MutateAsync(
        AuthenticatedScope scope, ClockRequest req,
        bool requireBreakTracking, AttendanceAction action, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();

        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);
        if (!settings.AttendanceEnabled)
            return AttendanceResult.Disabled("ATTENDANCE_DISABLED", "Personel takip bu şubede kapalı.");
        if (requireBreakTracking && !settings.BreakTrackingEnabled)
            return AttendanceResult.Disabled(
                "BREAK_TRACKING_DISABLED", "Mola takibi bu şubede kapalı.");

        var throttle = CheckThrottle(scope.TerminalId, settings);
        if (throttle is not null) return throttle;

        var normalized = _pin.Normalize(req.Pin, settings.PinLength);
        if (normalized is null)
            return AttendanceResult.Invalid("INVALID_PIN_FORMAT",
                $"PIN {settings.PinLength} haneli olmalıdır.");

        // One timestamp is taken per request and passed to every insert and update, so the event,
        // session and break rows written together carry the same time.
        var now = _clock.GetUtcNow();
        using var tx = conn.BeginTransaction();
        try
        {
            // The terminal row is upserted before any event insert because events reference it.
            // When the PIN then fails, the rollback below undoes this upsert as well.
            await EnsureStaffTerminalAsync(conn, tx, scope, now, ct);

            var employee = await FindEmployeeByPinAsync(conn, tx, scope, normalized, settings, ct);
            if (employee is null)
            {
                tx.Rollback();
                RegisterFail(scope.TerminalId);
                return AttendanceResult.NotFound("PIN_NOT_FOUND", "PIN bulunamadı.");
            }
            ResetFail(scope.TerminalId);

            // A repeated idempotency key means the action already ran, so the current status comes
            // back as Ok without writing anything and without a Message. The check is per tenant
            // and does not compare employee or action.
            if (!string.IsNullOrWhiteSpace(req.IdempotencyKey))
            {
                var dup = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM attendance_events WHERE tenant_id=@T AND idempotency_key=@K",
                    new { T = scope.TenantId, K = req.IdempotencyKey }, transaction: tx, cancellationToken: ct));
                if (dup > 0)
                {
                    var view = await BuildStatusAsync(conn, tx, scope, employee, settings, ct);
                    tx.Commit();
                    return AttendanceResult.Ok(view);
                }
            }

            var open = await LoadOpenSessionAsync(conn, tx, scope.TenantId, employee.Id, ct);
            // The anomaly flag compares server time with the employee's latest non-voided event
            // and with the device-reported time. The same flag is passed to every row the handler
            // writes.
            var anomaly = ComputeAnomaly(
                await LastEventTimeAsync(conn, tx, scope.TenantId, employee.Id, ct), now, req.DeviceTime);

            var result = action switch
            {
                AttendanceAction.ClockIn =>
                    await DoClockInAsync(conn, tx, scope, employee, open, settings, now, anomaly, req, ct),
                AttendanceAction.ClockOut =>
                    await DoClockOutAsync(conn, tx, scope, employee, open, settings, now, anomaly, req, ct),
                AttendanceAction.BreakStart =>
                    await DoBreakStartAsync(conn, tx, scope, employee, open, settings, now, anomaly, req, ct),
                AttendanceAction.BreakEnd =>
                    await DoBreakEndAsync(conn, tx, scope, employee, open, settings, now, anomaly, req, ct),
                _ => AttendanceResult.Invalid("UNKNOWN_ACTION", "Bilinmeyen işlem.")
            };

            // Handlers return Conflict results before they write anything. Rolling back here
            // releases the transaction and keeps the terminal upsert from being committed.
            if (result.Kind != AttendanceResultKind.Ok)
            {
                tx.Rollback();
                return result;
            }

            tx.Commit();
            return result;
        }
        catch (Exception ex) when (IsUniqueViolation(ex))
        {
            SafeRollback(tx);
            return AttendanceResult.Conflict(
                "CONCURRENT_ACTION", "İşlem az önce başka bir terminalden yapıldı. Ekranı yenileyin.");
        }
        catch
        {
            SafeRollback(tx);
            throw;
        }
    }

    private async Task<AttendanceResult> DoClockInAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, EmployeeRow emp,
        OpenSession? open, AttendanceSettings settings, DateTimeOffset now, bool anomaly,
        ClockRequest req, CancellationToken ct)
    {
        // Only one OPEN session per employee is allowed through here. A second clock-in is refused
        // before anything is written.
        if (open is not null)
            return AttendanceResult.Conflict("ALREADY_CLOCKED_IN", "Zaten giriş yapmışsınız.");

        // The work date is the local calendar date of "now" in the clock's time zone, so the shift
        // lookup and the stored work_date follow local midnight, not UTC.
        var localDate = LocalDate(now);

        // Plan / gecikme
        var plan = await LoadPlannedShiftAsync(conn, tx, scope.TenantId, emp.Id, localDate, ct);
        long? late = null, early = null;
        // Example: planned start 09:00, late tolerance 5, clock-in 09:12:40. Then l = floor(12.67)
        // = 12 > 5, so late = 12, and e = floor(-12.67) = -13, so no early arrival. Clock-in 08:40
        // with early tolerance 10 gives e = 20, so early = 20, and l = -20. At most one of the two
        // is set.
        if (plan?.PlannedStart is { } ps)
        {
            var l = (long)Math.Floor((now - ps).TotalMinutes);
            if (l > settings.LateToleranceMinutes) late = l;
            var e = (long)Math.Floor((ps - now).TotalMinutes);
            if (e > settings.EarlyArrivalToleranceMinutes) early = e;
        }

        var sessionId = Ulid.NewUlid(now);
        // The session starts as OPEN and WORKING. Values that are not set are stored as 0, and the
        // shift id is null when the employee has no shift on that local date.
        await conn.ExecuteAsync(new CommandDefinition(
@"INSERT INTO attendance_sessions
  (id, tenant_id, branch_id, employee_id, employee_shift_id, work_date, clock_in_at,
   status, work_state, late_minutes, early_arrival_minutes, has_anomaly, source,
   created_at, updated_at)
VALUES
  (@Id, @Tenant, @Branch, @Emp, @ShiftId, @WorkDate, @Now,
   'OPEN', 'WORKING', @Late, @Early, @Anomaly, 'PIN_TERMINAL', @Now, @Now)",
            new
            {
                Id = sessionId,
                Tenant = scope.TenantId,
                Branch = scope.BranchId,
                Emp = emp.Id,
                ShiftId = plan?.ShiftId,
                WorkDate = localDate,
                Now = now,
                Late = late ?? 0,
                Early = early ?? 0,
                Anomaly = anomaly ? 1 : 0
            }, transaction: tx, cancellationToken: ct));

        await InsertEventAsync(conn, tx, scope, emp.Id, sessionId, "CLOCK_IN", now, req, anomaly, ct);

        var view = await BuildStatusAsync(conn, tx, scope, emp, settings, ct);
        // late > 0 is false when late is null, so the suffix appears only when late minutes were
        // recorded.
        var msg = $"Hoş geldin {emp.FirstName}. Giriş: {LocalHm(now)}."
                  + (late > 0 ? $" ({late} dk geç)" : "");
        return AttendanceResult.Ok(view with { Message = msg });
    }

    private async Task<AttendanceResult> DoClockOutAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, EmployeeRow emp,
        OpenSession? open, AttendanceSettings settings, DateTimeOffset now, bool anomaly,
        ClockRequest req, CancellationToken ct)
    {
        if (open is null)
            return AttendanceResult.Conflict("NOT_CLOCKED_IN", "Giriş kaydınız yok.");

        // With AutoCloseBreakOnClockOut, the open break is ended at the same instant and a
        // BREAK_END event is written first, so the break has an end before totals are computed. No
        // event id is passed here, so the break's existing end_event_id is kept.
        if (open.WorkState == "ON_BREAK")
        {
            if (!settings.AutoCloseBreakOnClockOut)
                return AttendanceResult.Conflict(
                    "ON_BREAK", "Şu anda moladasınız. Önce molayı bitirmeniz gerekiyor.");

            // açık molayı kapat, etkinlik kaydet, sonra çıkış hesapla.
            await CloseOpenBreakAsync(conn, tx, open.Id, now, ct);
            await InsertEventAsync(conn, tx, scope, emp.Id, open.Id, "BREAK_END", now, req, anomaly, ct);
        }

        // An open session needs ClockInAt here. If it is missing the parse throws, and MutateAsync
        // rolls the transaction back.
        var clockIn = DateTimeOffset.Parse(open.ClockInAt!, null,
            System.Globalization.DateTimeStyles.RoundtripKind);
        // The plan comes from the shift id stored at clock-in, not from a fresh lookup by date, so
        // a shift that crosses midnight still matches.
        var plan = open.EmployeeShiftId is not null
            ? await LoadPlannedShiftByIdAsync(conn, tx, open.EmployeeShiftId, ct)
            : null;
        var breaks = await LoadBreaksAsync(conn, tx, open.Id, ct);

        // Breaks that still have no EndAt count as ending now. Only a PAID break type sets the
        // paid flag. All totals come from AttendanceCalculation.Compute using these inputs and the
        // branch settings.
        var calc = AttendanceCalculation.Compute(new AttendanceCalcInput(
            clockIn, now,
            plan?.PlannedStart, plan?.PlannedEnd,
            breaks.Select(b => new BreakInput(
                DateTimeOffset.Parse(b.StartAt, null,
                    System.Globalization.DateTimeStyles.RoundtripKind),
                b.EndAt is null ? now : DateTimeOffset.Parse(b.EndAt, null,
                    System.Globalization.DateTimeStyles.RoundtripKind),
                b.BreakType == "PAID")).ToList(),
            settings));

        // has_anomaly only moves from 0 to 1: a flag set at clock-in survives a clean clock-out.
        // row_version goes up by one on every session update.
        await conn.ExecuteAsync(new CommandDefinition(
@"UPDATE attendance_sessions
   SET clock_out_at=@Now, status='CLOSED', work_state='OFF_WORK',
       gross_minutes=@Gross, unpaid_break_minutes=@Unpaid, paid_break_minutes=@Paid,
       net_minutes=@Net, late_minutes=@Late, early_arrival_minutes=@Early,
       early_leave_minutes=@EarlyLeave, overtime_minutes=@Overtime,
       has_anomaly=CASE WHEN has_anomaly=1 OR @Anomaly=1 THEN 1 ELSE 0 END,
       updated_at=@Now, row_version=row_version+1
 WHERE id=@Id",
            new
            {
                Now = now,
                Gross = calc.GrossMinutes, Unpaid = calc.UnpaidBreakMinutes, Paid = calc.PaidBreakMinutes,
                Net = calc.NetMinutes, Late = calc.LateMinutes, Early = calc.EarlyArrivalMinutes,
                EarlyLeave = calc.EarlyLeaveMinutes, Overtime = calc.OvertimeMinutes,
                Anomaly = anomaly ? 1 : 0,
                Id = open.Id
            }, transaction: tx, cancellationToken: ct));

        await InsertEventAsync(conn, tx, scope, emp.Id, open.Id, "CLOCK_OUT", now, req, anomaly, ct);

        var view = await BuildStatusAsync(conn, tx, scope, emp, settings, ct);
        // The summary's break total adds unpaid and paid break minutes together.
        var summary = new AttendanceClockOutSummary(
            calc.GrossMinutes, calc.NetMinutes,
            calc.UnpaidBreakMinutes + calc.PaidBreakMinutes,
            calc.LateMinutes, calc.EarlyLeaveMinutes, calc.OvertimeMinutes);
        // FormatHm turns net minutes into hours and minutes, so 487 becomes "8 saat 7 dk".
        var msg = $"İyi çalışmalar {emp.FirstName}. Çıkış: {LocalHm(now)}. "
                  + $"Bugünkü çalışma: {FormatHm(calc.NetMinutes)}.";
        return AttendanceResult.Ok(view with { Message = msg, ClockOut = summary });
    }

    private async Task<AttendanceResult> DoBreakStartAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, EmployeeRow emp,
        OpenSession? open, AttendanceSettings settings, DateTimeOffset now, bool anomaly,
        ClockRequest req, CancellationToken ct)
    {
        if (open is null)
            return AttendanceResult.Conflict("NOT_CLOCKED_IN", "Giriş kaydınız yok.");
        if (open.WorkState == "ON_BREAK")
            return AttendanceResult.Conflict("ALREADY_ON_BREAK", "Zaten moladasınız.");

        // Any BreakType other than PAID in any letter case, null included, is recorded as UNPAID.
        var breakType = string.Equals(req.BreakType, "PAID", StringComparison.OrdinalIgnoreCase)
            ? "PAID" : "UNPAID";
        var breakId = Ulid.NewUlid(now);
        // The event is inserted first so that its id can be stored as the break's start_event_id.
        var evtId = await InsertEventAsync(conn, tx, scope, emp.Id, open.Id, "BREAK_START", now, req, anomaly, ct);
        await conn.ExecuteAsync(new CommandDefinition(
@"INSERT INTO attendance_breaks
  (id, tenant_id, branch_id, employee_id, session_id, break_type, start_at, start_event_id,
   created_at, updated_at)
VALUES
  (@Id, @Tenant, @Branch, @Emp, @Session, @Type, @Now, @Evt, @Now, @Now)",
            new
            {
                Id = breakId, Tenant = scope.TenantId, Branch = scope.BranchId,
                Emp = emp.Id, Session = open.Id, Type = breakType, Now = now, Evt = evtId
            }, transaction: tx, cancellationToken: ct));
        await SetWorkStateAsync(conn, tx, open.Id, "ON_BREAK", now, ct);

        var view = await BuildStatusAsync(conn, tx, scope, emp, settings, ct);
        return AttendanceResult.Ok(view with { Message = "Molaya çıkıldı: " + LocalHm(now) + "." });
    }

    private async Task<AttendanceResult> DoBreakEndAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, EmployeeRow emp,
        OpenSession? open, AttendanceSettings settings, DateTimeOffset now, bool anomaly,
        ClockRequest req, CancellationToken ct)
    {
        if (open is null)
            return AttendanceResult.Conflict("NOT_CLOCKED_IN", "Giriş kaydınız yok.");
        if (open.WorkState != "ON_BREAK")
            return AttendanceResult.Conflict("NOT_ON_BREAK", "Molada değilsiniz.");

        // Order matters: the event is written first so its id can close the break, and only then
        // does the session return to WORKING.
        var evtId = await InsertEventAsync(conn, tx, scope, emp.Id, open.Id, "BREAK_END", now, req, anomaly, ct);
        await CloseOpenBreakAsync(conn, tx, open.Id, now, ct, evtId);
        await SetWorkStateAsync(conn, tx, open.Id, "WORKING", now, ct);

        var view = await BuildStatusAsync(conn, tx, scope, emp, settings, ct);
        return AttendanceResult.Ok(view with { Message = "Moladan dönüldü: " + LocalHm(now) + "." });
    }

    /// <summary>Personelin güncel durumunu döndürür. PIN/hash gönderilmez.</summary>
    public async Task<AttendanceResult> GetStatusByEmployeeAsync(
        AuthenticatedScope scope, string employeeId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);

        // Only name and title columns are selected, so the view built from this row carries no PIN
        // data. Rows with deleted_at set are excluded.
        var emp = await conn.QuerySingleOrDefaultAsync<EmployeeRow>(new CommandDefinition(
@"SELECT id AS Id, first_name AS FirstName, last_name AS LastName, job_title AS JobTitle
  FROM employees WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
            new { Id = employeeId, T = scope.TenantId }, cancellationToken: ct));
        if (emp is null)
            return AttendanceResult.NotFound("EMPLOYEE_NOT_FOUND", "Personel bulunamadı.");

        var view = await BuildStatusAsync(conn, null, scope, emp, settings, ct);
        return AttendanceResult.Ok(view);
    }

    // ————— iç yardımcılar —————

    private async Task<EmployeeRow?> FindEmployeeByPinAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        string normalizedPin, AttendanceSettings settings, CancellationToken ct)
    {
        // The lookup value only narrows the candidates. More than one row can share it, so each
        // row is checked against its own hash, and the first one that passes every filter wins.
        var lookup = _pin.ComputeLookup(scope.TenantId, normalizedPin);
        var rows = await conn.QueryAsync<EmployeeRow>(new CommandDefinition(
@"SELECT id AS Id, first_name AS FirstName, last_name AS LastName, job_title AS JobTitle,
       pin_hash AS PinHash, branch_id AS BranchId, allowed_terminal_ids AS AllowedTerminalIds
  FROM employees
 WHERE tenant_id=@T AND pin_lookup=@Lookup AND is_active=1 AND deleted_at IS NULL",
            new { T = scope.TenantId, Lookup = lookup },
            transaction: tx, cancellationToken: ct));

        foreach (var row in rows)
        {
            if (!_pin.Verify(row.PinHash, normalizedPin)) continue;
            // Employees without a branch id pass this check whatever the terminal's branch.
            // Employees of another branch pass only when AllowCrossBranch is on.
            if (!settings.AllowCrossBranch && row.BranchId is not null && row.BranchId != scope.BranchId)
                continue;
            if (!IsTerminalAllowed(row.AllowedTerminalIds, scope.TerminalId))
                continue;
            return row;
        }
        return null;
    }

    private static bool IsTerminalAllowed(string? allowedJson, string terminalId)
    {
        // A null, blank or empty JSON array means any terminal is allowed. Otherwise the terminal
        // id must appear in the array exactly, with case counting.
        if (string.IsNullOrWhiteSpace(allowedJson)) return true;
        try
        {
            var arr = JsonSerializer.Deserialize<string[]>(allowedJson);
            return arr is null || arr.Length == 0 || Array.IndexOf(arr, terminalId) >= 0;
        }
        catch { return true; }
    }

    /// <summary>
    /// Rebuilds the kiosk view from the database. Passing tx makes writes from earlier in the same
    /// transaction visible. It reads its own clock time, which can be a little later than the
    /// request's timestamp.
    /// </summary>
    private async Task<AttendanceStatusView> BuildStatusAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope,
        EmployeeRow emp, AttendanceSettings settings, CancellationToken ct)
    {
        var open = await LoadOpenSessionAsync(conn, tx, scope.TenantId, emp.Id, ct);
        var now = _clock.GetUtcNow();
        var state = open?.WorkState ?? "OFF_WORK";

        // allowedActions UI durumundan türetilir.
        var actions = state switch
        {
            // Mola takibi kapalıysa mola düğmesi gösterilmez.
            "WORKING" when settings.BreakTrackingEnabled => new[] { "CLOCK_OUT", "BREAK_START" },
            "WORKING" => new[] { "CLOCK_OUT" },
            "ON_BREAK" => new[] { "BREAK_END" },
            _ => new[] { "CLOCK_IN" }
        };

        // droppedBreak adds up every non-voided break of the session, whatever its type. A running
        // break counts up to now, and negative durations are skipped.
        long netMinutes = 0, droppedBreak = 0;
        var late = open?.LateMinutes ?? 0;
        if (open?.ClockInAt is not null)
        {
            var clockIn = DateTimeOffset.Parse(open.ClockInAt, null,
                System.Globalization.DateTimeStyles.RoundtripKind);
            var breaks = await LoadBreaksAsync(conn, tx, open.Id, ct);
            foreach (var b in breaks)
            {
                var end = b.EndAt is null ? now
                    : DateTimeOffset.Parse(b.EndAt, null, System.Globalization.DateTimeStyles.RoundtripKind);
                var start = DateTimeOffset.Parse(b.StartAt, null,
                    System.Globalization.DateTimeStyles.RoundtripKind);
                var m = (long)Math.Floor((end - start).TotalMinutes);
                if (m > 0) droppedBreak += m;
            }
            // Example: clock-in 08:00, now 12:30, one break 10:00 to 10:20. Gross is 270 and
            // breaks total 20, so net is 250 when tracking and net deduction are both on,
            // otherwise 270. The result never goes below 0.
            var gross = (long)Math.Floor((now - clockIn).TotalMinutes);
            var deduct = settings.BreakTrackingEnabled && settings.UnpaidBreakDeductsNet ? droppedBreak : 0;
            netMinutes = gross - deduct;
            if (netMinutes < 0) netMinutes = 0;
        }

        // vardiya saatleri (varsa) → ekranda "08:00–17:00" gösterimi.
        string? plannedStart = null, plannedEnd = null;
        // Planned times are sent as round-trip ISO strings, and they are null when the session has
        // no shift or its times do not parse.
        if (open?.EmployeeShiftId is not null)
        {
            var plan = await LoadPlannedShiftByIdAsync(conn, tx, open.EmployeeShiftId, ct);
            plannedStart = plan?.PlannedStart?.ToString("O");
            plannedEnd = plan?.PlannedEnd?.ToString("O");
        }

        return new AttendanceStatusView(
            emp.Id, (emp.FirstName + " " + emp.LastName).Trim(), emp.JobTitle,
            state,
            open?.Id,
            open?.ClockInAt,
            plannedStart,
            plannedEnd,
            late,
            netMinutes,
            droppedBreak,
            settings.BreakTrackingEnabled,
            settings.EmployeeCanViewOwn,
            settings.KioskReturnSeconds,
            settings.SoundEnabled,
            actions,
            null, null);
    }

    /// <summary>
    /// If several OPEN sessions exist, only the one with the latest clock_in_at is used, and
    /// QuerySingleOrDefault sees at most one row.
    /// </summary>
    private static Task<OpenSession?> LoadOpenSessionAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string employeeId,
        CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<OpenSession?>(new CommandDefinition(
@"SELECT id AS Id, work_state AS WorkState, clock_in_at AS ClockInAt,
       employee_shift_id AS EmployeeShiftId, late_minutes AS LateMinutes
  FROM attendance_sessions
 WHERE tenant_id=@T AND employee_id=@E AND status='OPEN' AND deleted_at IS NULL
 ORDER BY clock_in_at DESC LIMIT 1",
            new { T = tenantId, E = employeeId }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// Returns the raw event_time text of the newest non-voided event, or null if there is none.
    /// Ordering is done by the database on the stored values.
    /// </summary>
    private static Task<string?> LastEventTimeAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string employeeId,
        CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
@"SELECT event_time FROM attendance_events
 WHERE tenant_id=@T AND employee_id=@E AND is_voided=0
 ORDER BY event_time DESC LIMIT 1",
            new { T = tenantId, E = employeeId }, transaction: tx, cancellationToken: ct));

    /// <summary>istemci ≠ sunucu ise veya bir önceki olaydan önce → anomali.</summary>
    private static bool ComputeAnomaly(string? lastEventIso, DateTimeOffset now, string? deviceTimeIso)
    {
        // A server time earlier than the employee's last recorded event flags an anomaly. An
        // unparseable last event time is ignored.
        if (lastEventIso is not null
            && DateTimeOffset.TryParse(lastEventIso, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            && now < last)
        {
            return true;
        }
        // Example: device 10:07, server 10:00 gives 7 minutes, which is over 5, so an anomaly. A
        // 5-minute gap is not flagged, and a missing or unparseable device time never flags.
        if (deviceTimeIso is not null
            && DateTimeOffset.TryParse(deviceTimeIso, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var dev)
            && Math.Abs((dev - now).TotalMinutes) > AnomalyThresholdMinutes)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Writes one event row and returns its new id for linking. A blank idempotency key is stored
    /// as null, and the device time is normalized or dropped.
    /// </summary>
    private async Task<string> InsertEventAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope,
        string employeeId, string? sessionId, string eventType, DateTimeOffset now,
        ClockRequest req, bool anomaly, CancellationToken ct)
    {
        var id = Ulid.NewUlid(now);
        await conn.ExecuteAsync(new CommandDefinition(
@"INSERT INTO attendance_events
  (id, tenant_id, branch_id, employee_id, session_id, event_type, event_time, device_time,
   terminal_id, source, time_anomaly, idempotency_key, created_by, created_at)
VALUES
  (@Id, @Tenant, @Branch, @Emp, @Session, @Type, @Now, @DeviceTime,
   @Terminal, 'PIN_TERMINAL', @Anomaly, @Idem, @User, @Now)",
            new
            {
                Id = id, Tenant = scope.TenantId, Branch = scope.BranchId, Emp = employeeId,
                Session = sessionId, Type = eventType, Now = now,
                DeviceTime = NormalizeDeviceTime(req.DeviceTime),
                Terminal = scope.TerminalId, Anomaly = anomaly ? 1 : 0,
                Idem = string.IsNullOrWhiteSpace(req.IdempotencyKey) ? null : req.IdempotencyKey,
                User = scope.UserId
            }, transaction: tx, cancellationToken: ct));
        return id;
    }

    private static Task EnsureStaffTerminalAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, DateTimeOffset now,
        CancellationToken ct)
    {
        // KIOSK header'ına referans veren personel terminali (FK için zorunlu satır).
        return conn.ExecuteAsync(new CommandDefinition(
@"INSERT INTO staff_terminals (id, tenant_id, branch_id, name, terminal_type, is_active, last_seen_at, created_at, updated_at)
VALUES (@Id, @Tenant, @Branch,
        COALESCE((SELECT name FROM terminals WHERE id=@Id), 'Terminal'),
        'STAFF_KIOSK', 1, @Now, @Now, @Now)
ON CONFLICT (id) DO UPDATE SET last_seen_at=excluded.last_seen_at, updated_at=excluded.updated_at",
            new { Id = scope.TerminalId, Tenant = scope.TenantId, Branch = scope.BranchId, Now = now },
            transaction: tx, cancellationToken: ct));
    }

    private static string? NormalizeDeviceTime(string? deviceTime)
    {
        // Null or unparseable input gives null. Anything else is rewritten in round-trip "O"
        // format, keeping its parsed offset.
        if (!DateTimeOffset.TryParse(deviceTime, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var d))
            return null;
        return d.ToString("O");
    }

    private static Task SetWorkStateAsync(
        IDbConnection conn, IDbTransaction tx, string sessionId, string state,
        DateTimeOffset now, CancellationToken ct)
        => conn.ExecuteAsync(new CommandDefinition(
            "UPDATE attendance_sessions SET work_state=@S, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
            new { S = state, Now = now, Id = sessionId }, transaction: tx, cancellationToken: ct));

    /// <summary>Açık molayı kapatır ve süresini dakika olarak yazar.</summary>
    private static async Task CloseOpenBreakAsync(
        IDbConnection conn, IDbTransaction tx, string sessionId, DateTimeOffset now,
        CancellationToken ct, string? endEventId = null)
    {
        // The duration is taken from the newest open break's start. The update below then sets the
        // same end time and minutes on every open, non-voided break of the session.
        var startIso = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT start_at FROM attendance_breaks WHERE session_id=@S AND end_at IS NULL AND is_voided=0 ORDER BY start_at DESC LIMIT 1",
            new { S = sessionId }, transaction: tx, cancellationToken: ct));

        long minutes = 0;
        // Example: start 10:00:30, now 10:15:10 gives floor(14.67) = 14 minutes. A start after now
        // is clamped to 0, and a missing start leaves 0.
        if (startIso is not null && DateTimeOffset.TryParse(startIso, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var start))
        {
            minutes = (long)Math.Floor((now - start).TotalMinutes);
            if (minutes < 0) minutes = 0;
        }

        await conn.ExecuteAsync(new CommandDefinition(
@"UPDATE attendance_breaks
   SET end_at=@Now, end_event_id=COALESCE(@Evt, end_event_id),
       minutes=@Minutes, updated_at=@Now, row_version=row_version+1
 WHERE session_id=@Session AND end_at IS NULL AND is_voided=0",
            new { Now = now, Session = sessionId, Evt = endEventId, Minutes = minutes },
            transaction: tx, cancellationToken: ct));
    }

    private static async Task<List<BreakRow>> LoadBreaksAsync(
        IDbConnection conn, IDbTransaction? tx, string sessionId, CancellationToken ct)
    {
        // Returns both open and closed breaks, voided ones excluded, in the order the database
        // gives. Callers treat a null EndAt as "now".
        var rows = await conn.QueryAsync<BreakRow>(new CommandDefinition(
            "SELECT start_at AS StartAt, end_at AS EndAt, break_type AS BreakType FROM attendance_breaks WHERE session_id=@S AND is_voided=0",
            new { S = sessionId }, transaction: tx, cancellationToken: ct));
        return rows.ToList();
    }

    private static async Task<PlannedShift?> LoadPlannedShiftAsync(
        IDbConnection conn, IDbTransaction? tx, string tenantId, string employeeId,
        string workDate, CancellationToken ct)
    {
        // If several shifts fall on the same work date, the one with the earliest planned start is
        // chosen.
        var row = await conn.QuerySingleOrDefaultAsync<PlannedShiftRow?>(new CommandDefinition(
@"SELECT id AS Id, planned_start_at AS StartAt, planned_end_at AS EndAt
  FROM employee_shifts
 WHERE tenant_id=@T AND employee_id=@E AND work_date=@D AND deleted_at IS NULL
 ORDER BY planned_start_at LIMIT 1",
            new { T = tenantId, E = employeeId, D = workDate },
            transaction: tx, cancellationToken: ct));
        return row is null ? null : new PlannedShift(
            row.Id, ParseOrNull(row.StartAt), ParseOrNull(row.EndAt));
    }

    private static async Task<PlannedShift?> LoadPlannedShiftByIdAsync(
        IDbConnection conn, IDbTransaction? tx, string shiftId, CancellationToken ct)
    {
        // The shift is looked up by id alone, so a session keeps resolving the shift recorded when
        // it was opened.
        var row = await conn.QuerySingleOrDefaultAsync<PlannedShiftRow?>(new CommandDefinition(
            "SELECT id AS Id, planned_start_at AS StartAt, planned_end_at AS EndAt FROM employee_shifts WHERE id=@Id",
            new { Id = shiftId }, transaction: tx, cancellationToken: ct));
        return row is null ? null : new PlannedShift(
            row.Id, ParseOrNull(row.StartAt), ParseOrNull(row.EndAt));
    }

    /// <summary>
    /// Shared by both shift loaders. Null or unparseable text becomes null rather than an
    /// exception.
    /// </summary>
    private static DateTimeOffset? ParseOrNull(string? iso)
        => iso is not null && DateTimeOffset.TryParse(iso, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

    /// <summary>
    /// Gives the local calendar date as yyyy-MM-dd. It is stored as the session's work_date and
    /// matched against employee_shifts.work_date.
    /// </summary>
    private string LocalDate(DateTimeOffset utc)
        => TimeZoneInfo.ConvertTime(utc, _clock.LocalTimeZone).ToString("yyyy-MM-dd");

    private string LocalHm(DateTimeOffset utc)
        => TimeZoneInfo.ConvertTime(utc, _clock.LocalTimeZone).ToString("HH:mm");

    /// <summary>
    /// Integer division and remainder: 125 becomes "2 saat 5 dk". Negative input would produce
    /// negative parts.
    /// </summary>
    private static string FormatHm(long minutes)
        => $"{minutes / 60} saat {minutes % 60} dk";

    private AttendanceResult? CheckThrottle(string terminalId, AttendanceSettings settings)
    {
        if (!_fails.TryGetValue(terminalId, out var w)) return null;
        var now = _clock.GetUtcNow();
        // A terminal is blocked only while both hold: its count has reached the branch's
        // MaxFailedPinAttempts and LockedUntil is still in the future. The remaining seconds are
        // rounded up, so 12.2 shows as 13.
        if (w.Count >= settings.MaxFailedPinAttempts && now < w.LockedUntil)
        {
            var sec = (int)Math.Ceiling((w.LockedUntil - now).TotalSeconds);
            return AttendanceResult.Throttled(
                "PIN_THROTTLED", $"Çok fazla hatalı deneme. {sec} sn bekleyin.");
        }
        return null;
    }

    private void RegisterFail(string terminalId)
    {
        var now = _clock.GetUtcNow();
        // The first miss stores a count of 1 with no lock. From the fifth miss on, every miss
        // resets the lock to 30 seconds from now. The count is not reset when a lock runs out, so
        // one more miss locks again at once.
        _fails.AddOrUpdate(terminalId,
            _ => new FailWindow(1, now, DateTimeOffset.MinValue),
            (_, w) =>
            {
                var count = w.Count + 1;
                var locked = count >= 5 ? now.AddSeconds(30) : DateTimeOffset.MinValue;
                return new FailWindow(count, w.WindowStart, locked);
            });
    }

    /// <summary>
    /// Called after any successful PIN match, so a terminal's next failure starts again from a
    /// count of 1.
    /// </summary>
    private void ResetFail(string terminalId) => _fails.TryRemove(terminalId, out _);

    private static bool IsUniqueViolation(Exception ex)
    {
        // SQLite result code 19 is the constraint-failure code, and the message check also catches
        // UNIQUE text. PostgreSQL is matched by exception type name and by the unique-violation
        // SQLSTATE 23505 or the duplicate key message.
        if (ex is SqliteException sq)
            return sq.SqliteErrorCode == 19 || sq.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase);
        if (ex is DbException db)
            return db.GetType().Name == "PostgresException"
                   && (db.Message.Contains("duplicate key") || db.Message.Contains("23505"));
        return false;
    }

    private static void SafeRollback(IDbTransaction tx)
    {
        // Any rollback error is swallowed so that it cannot replace the exception or result being
        // returned.
        try { tx.Rollback(); } catch { }
    }
}
