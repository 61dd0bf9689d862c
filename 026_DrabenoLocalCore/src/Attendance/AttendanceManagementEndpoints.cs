/*
 * Implements the manager-side attendance HTTP API as static handlers. Each handler reads the
 * tenant and branch from the authenticated principal, opens its own connection from the factory
 * and runs parameterised SQL through Dapper. Writes that leave an audit trail (employee create,
 * update, PIN, deactivate, settings and adjustments) run in one transaction: they write the row,
 * insert an audit_logs row and commit. An exception rolls back and rethrows, and a validation
 * failure rolls back through a helper that returns the error result. Deletes are soft: they set
 * deleted_at, and reads filter it out. Manual time edits recompute session minutes from the
 * planned shift, the stored breaks and the branch settings.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Attendance;

// Manager-facing attendance management API: employees, PIN, shift templates,
// per-day shift planning, manual edits/adjustments, leave, settings and the day's
// board.
public static class AttendanceManagementEndpoints
{
    /// <summary>
    /// Body shared by employee create and update. Update requires RowVersion to match the stored
    /// row; create never reads it. Wage fields are stored only when the caller holds the salary
    /// permission. AllowedTerminalIds is kept as a JSON text column.
    /// </summary>
    public sealed record EmployeeUpsertRequest(string FirstName, string LastName, string? Phone, string? Email,
        string? EmployeeNo, string? JobTitle, string? Department, string? BranchId, string? UserId,
        string? DefaultShiftTemplateId, long? HourlyWageMinor, long? MonthlyWageMinor, int? OvertimeMultiplierBp,
        string? HiredAt, string[]? AllowedTerminalIds, string? Note, long RowVersion);

    /// <summary>
    /// Raw PIN text. Before it is looked up or hashed, it is normalised against the PIN length
    /// configured for the caller's branch.
    /// </summary>
    public sealed record SetPinRequest(string Pin);

    /// <summary>
    /// StartTime and EndTime must be zero-padded "HH:MM" strings, as checked by IsHm. The request
    /// carries no crosses-midnight flag; the handlers derive it from the two times. RowVersion is
    /// only read by the update handler.
    /// </summary>
    public sealed record ShiftTemplateRequest(string Name, string StartTime, string EndTime, int BreakMinutes,
        string? Color, long RowVersion);

    /// <summary>
    /// The window is taken from PlannedStartAt and PlannedEndAt only when both parse. Otherwise
    /// ShiftTemplateId is resolved against WorkDate, which must be yyyy-MM-dd.
    /// </summary>
    public sealed record AssignShiftRequest(string EmployeeId, string WorkDate, string? ShiftTemplateId,
        string? PlannedStartAt, string? PlannedEndAt, int PlannedBreakMinutes, string? Note);

    /// <summary>
    /// AdjustmentType picks the branch. MANUAL_ENTRY reads NewClockIn, NewClockOut and an optional
    /// WorkDate. EDIT_CLOCK_IN and EDIT_CLOCK_OUT require SessionId and read only the matching one
    /// of the two time fields.
    /// </summary>
    public sealed record AdjustmentRequest(string AdjustmentType, string? SessionId, string EmployeeId,
        string? WorkDate, string NewClockIn, string NewClockOut, string ReasonCode, string? ReasonNote);

    /// <summary>
    /// StartDate and EndDate are inclusive yyyy-MM-dd strings. EndDate may equal StartDate but must
    /// not sort before it.
    /// </summary>
    public sealed record LeaveRequest(string EmployeeId, string LeaveType, string StartDate, string EndDate,
        bool IsPaid, string? Note);

    /// <summary>
    /// Each route is guarded by a named authorization policy. Reads use attendance.view, and writes
    /// use narrower policies (manage, settings, shift.manage, adjust, leave.manage). Salary
    /// visibility is not a route policy; the employee handlers check it per request and mask or
    /// drop wage fields.
    /// </summary>
    public static IEndpointRouteBuilder MapAttendanceManagementEndpoints(this IEndpointRouteBuilder app)
    {
        // --- employees ---
        app.MapGet("/attendance/employees", ListEmployeesAsync).RequireAuthorization("attendance.view");
        app.MapGet("/attendance/employees/{id}", GetEmployeeAsync).RequireAuthorization("attendance.view");
        app.MapPost("/attendance/employees", CreateEmployeeAsync).RequireAuthorization("attendance.manage");
        app.MapPut("/attendance/employees/{id}", UpdateEmployeeAsync).RequireAuthorization("attendance.manage");
        // PIN changes have their own route, so the employee PUT never reads or writes the pin
        // columns.
        app.MapPost("/attendance/employees/{id}/pin", SetPinAsync).RequireAuthorization("attendance.manage");
        // Deactivation is a POST action rather than a DELETE. The row stays readable and only the
        // active flag and termination time change.
        app.MapPost("/attendance/employees/{id}/deactivate", DeactivateEmployeeAsync).RequireAuthorization("attendance.manage");
        app.MapGet("/attendance/employees/{id}/history", EmployeeHistoryAsync).RequireAuthorization("attendance.view");

        // --- settings ---
        app.MapGet("/attendance/settings", GetSettingsAsync).RequireAuthorization("attendance.view");
        // Though mapped as PATCH, the handler binds a complete AttendanceSettings body and passes
        // the whole clamped copy to the settings store.
        app.MapPatch("/attendance/settings", UpdateSettingsAsync).RequireAuthorization("attendance.settings");

        // --- shift templates ---
        app.MapGet("/attendance/shift-templates", ListShiftTemplatesAsync).RequireAuthorization("attendance.view");
        app.MapPost("/attendance/shift-templates", CreateShiftTemplateAsync).RequireAuthorization("attendance.shift.manage");
        app.MapPut("/attendance/shift-templates/{id}", UpdateShiftTemplateAsync).RequireAuthorization("attendance.shift.manage");
        app.MapDelete("/attendance/shift-templates/{id}", DeleteShiftTemplateAsync).RequireAuthorization("attendance.shift.manage");

        // --- per-day planned shifts ---
        app.MapGet("/attendance/shifts", ListShiftsAsync).RequireAuthorization("attendance.view");
        app.MapPost("/attendance/shifts", AssignShiftAsync).RequireAuthorization("attendance.shift.manage");
        app.MapDelete("/attendance/shifts/{id}", DeleteShiftAsync).RequireAuthorization("attendance.shift.manage");

        // --- adjustments ---
        app.MapGet("/attendance/adjustments", ListAdjustmentsAsync).RequireAuthorization("attendance.view");
        app.MapPost("/attendance/adjustments", CreateAdjustmentAsync).RequireAuthorization("attendance.adjust");

        // --- leave ---
        app.MapGet("/attendance/leave", ListLeaveAsync).RequireAuthorization("attendance.view");
        app.MapPost("/attendance/leave", CreateLeaveAsync).RequireAuthorization("attendance.leave.manage");
        app.MapDelete("/attendance/leave/{id}", DeleteLeaveAsync).RequireAuthorization("attendance.leave.manage");

        // --- board ---
        app.MapGet("/attendance/today", TodayAsync).RequireAuthorization("attendance.view");
        // /today returns aggregate counts for one work date. /live lists every open session in the
        // branch.
        app.MapGet("/attendance/live", LiveAsync).RequireAuthorization("attendance.view");

        // Returns the same builder so the caller can chain further mappings.
        return app;
    }

    // ==================== employees ====================

    private static async Task<IResult> ListEmployeesAsync(bool? includeInactive,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, CancellationToken ct)
    {
        // canSalary does not change the SQL, which always reads the wage columns. It only controls
        // whether ToResponse exposes them. HasPin is computed in SQL, so pin_hash is never loaded
        // into the row.
        var scope = AuthenticatedScope.From(user);
        var canSalary = Permissions.Has(user, "attendance.salary.view");
        using var conn = f.Create();
        conn.Open();
        // Filtered by tenant but not by branch, so employees of every branch in the tenant are
        // returned. includeInactive null or false binds Inc=0, which keeps only is_active=1 rows;
        // true binds 1, which also returns inactive (but never soft-deleted) rows.
        var rows = await conn.QueryAsync<EmployeeRow>(new CommandDefinition(
            """
            SELECT id AS Id, employee_no AS EmployeeNo, first_name AS FirstName, last_name AS LastName,
                   phone AS Phone, email AS Email, job_title AS JobTitle, department AS Department,
                   branch_id AS BranchId, user_id AS UserId, default_shift_template_id AS DefaultShiftTemplateId,
                   hourly_wage_minor AS HourlyWageMinor, monthly_wage_minor AS MonthlyWageMinor,
                   overtime_multiplier_bp AS OvertimeMultiplierBp, hired_at AS HiredAt, terminated_at AS TerminatedAt,
                   allowed_terminal_ids AS AllowedTerminalIds, is_active AS IsActive,
                   CASE WHEN pin_hash IS NULL THEN 0 ELSE 1 END AS HasPin, note AS Note, row_version AS RowVersion
              FROM employees
             WHERE tenant_id=@T AND deleted_at IS NULL AND (@Inc=1 OR is_active=1)
             ORDER BY first_name, last_name
            """, new { T = scope.TenantId, Inc = includeInactive == true ? 1 : 0 }, cancellationToken: ct));
        // Every row passes through ToResponse, which masks the salary fields and turns the
        // terminal JSON back into an array.
        return Results.Ok(rows.Select(r => ToResponse(r, canSalary)));
    }

    /// <summary>
    /// Uses the same column aliases as ListEmployeesAsync. Both queries fill EmployeeRow by name,
    /// so a new column has to be added to both lists.
    /// </summary>
    private static async Task<IResult> GetEmployeeAsync(string id, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var canSalary = Permissions.Has(user, "attendance.salary.view");
        using var conn = f.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<EmployeeRow>(new CommandDefinition(
            """
            SELECT id AS Id, employee_no AS EmployeeNo, first_name AS FirstName, last_name AS LastName,
                   phone AS Phone, email AS Email, job_title AS JobTitle, department AS Department,
                   branch_id AS BranchId, user_id AS UserId, default_shift_template_id AS DefaultShiftTemplateId,
                   hourly_wage_minor AS HourlyWageMinor, monthly_wage_minor AS MonthlyWageMinor,
                   overtime_multiplier_bp AS OvertimeMultiplierBp, hired_at AS HiredAt, terminated_at AS TerminatedAt,
                   allowed_terminal_ids AS AllowedTerminalIds, is_active AS IsActive,
                   CASE WHEN pin_hash IS NULL THEN 0 ELSE 1 END AS HasPin, note AS Note, row_version AS RowVersion
              FROM employees WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL
            """, new { Id = id, T = scope.TenantId }, cancellationToken: ct));
        // A missing id, a soft-deleted row and a row of another tenant all give the same 404 body.
        return row is null ? NotFound("EMPLOYEE_NOT_FOUND", "Personel bulunamadı.") : Results.Ok(ToResponse(row, canSalary));
    }

    /// <summary>
    /// Names are trimmed first, so a whitespace-only first or last name is rejected the same way as
    /// an absent one.
    /// </summary>
    private static async Task<IResult> CreateEmployeeAsync(EmployeeUpsertRequest req,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        var first = Trim(req.FirstName);
        var last = Trim(req.LastName);
        if (first is null || last is null) return Invalid("INVALID_NAME", "Ad ve soyad zorunludur.");

        var scope = AuthenticatedScope.From(user);
        var canSalary = Permissions.Has(user, "attendance.salary.view");
        var now = clock.GetUtcNow();
        // The id is generated once from the request time. The row, the audit entry and the
        // Location header all share it.
        var id = Ulid.NewUlid(now);
        using var conn = f.Create();
        conn.Open();
        // The employee insert and its audit row commit together. If either statement throws, the
        // catch rolls both back.
        using var tx = conn.BeginTransaction();
        try
        {
            // Branch falls back to the caller's branch when none is given. Wage columns are stored
            // as null without salary permission, whatever the body holds. The overtime multiplier
            // is taken from the body, or 15000 when omitted, regardless of permission.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO employees
                  (id, tenant_id, branch_id, user_id, employee_no, first_name, last_name, phone, email,
                   job_title, department, default_shift_template_id, hourly_wage_minor, monthly_wage_minor,
                   overtime_multiplier_bp, hired_at, allowed_terminal_ids, is_active, note, created_at, updated_at)
                VALUES
                  (@Id, @T, @Branch, @UserId, @EmployeeNo, @First, @Last, @Phone, @Email,
                   @JobTitle, @Department, @ShiftTpl, @Hourly, @Monthly,
                   @OtBp, @HiredAt, @AllowedTerminals, 1, @Note, @Now, @Now)
                """,
                new
                {
                    Id = id,
                    T = scope.TenantId,
                    Branch = Trim(req.BranchId) ?? scope.BranchId,
                    UserId = Trim(req.UserId),
                    EmployeeNo = Trim(req.EmployeeNo),
                    First = first,
                    Last = last,
                    Phone = Trim(req.Phone),
                    Email = Trim(req.Email),
                    JobTitle = Trim(req.JobTitle),
                    Department = Trim(req.Department),
                    ShiftTpl = Trim(req.DefaultShiftTemplateId),
                    Hourly = canSalary ? req.HourlyWageMinor : null,
                    Monthly = canSalary ? req.MonthlyWageMinor : null,
                    OtBp = req.OvertimeMultiplierBp ?? 15000,
                    HiredAt = Trim(req.HiredAt),
                    AllowedTerminals = SerializeTerminals(req.AllowedTerminalIds),
                    Note = Trim(req.Note),
                    Now = now
                }, tx, cancellationToken: ct));
            // The audit payload carries only the names and employee number, so wages never reach
            // audit_logs from this path.
            await AuditAsync(conn, tx, dialect, scope, "attendance.employee.create", "Employee", id, null,
                new { first, last, req.EmployeeNo }, now, ct);
            tx.Commit();
            // Responds 201 with a Location header pointing at the new employee and a body holding
            // only the id.
            return Results.Created("/attendance/employees/" + id, new { id });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Optimistic concurrency. The client sends the RowVersion it last read. If another update has
    /// moved the stored value on, for example from 3 to 4, a request still carrying 3 gets 409 and
    /// changes nothing.
    /// </summary>
    private static async Task<IResult> UpdateEmployeeAsync(string id, EmployeeUpsertRequest req,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        var first = Trim(req.FirstName);
        var last = Trim(req.LastName);
        if (first is null || last is null) return Invalid("INVALID_NAME", "Ad ve soyad zorunludur.");

        var scope = AuthenticatedScope.From(user);
        var canSalary = Permissions.Has(user, "attendance.salary.view");
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Reading row_version separately inside the transaction lets the handler tell a
            // missing employee (404) apart from a stale one (409) before writing.
            var current = await conn.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
                "SELECT row_version FROM employees WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
                new { Id = id, T = scope.TenantId }, tx, cancellationToken: ct));
            if (current is null) return Rollback(tx, NotFound("EMPLOYEE_NOT_FOUND", "Personel bulunamadı."));
            if (current != req.RowVersion) return Rollback(tx, ConflictResult("ROW_VERSION_CONFLICT", "Kayıt değişti, yenileyin."));

            // Wage and overtime multiplier columns are added to the SET list only with salary
            // permission. Without it the stored values stay as they are, even though the request
            // values are still bound.
            var extra = canSalary ? ", hourly_wage_minor=@Hourly, monthly_wage_minor=@Monthly, overtime_multiplier_bp=@OtBp" : "";
            // This is a full overwrite: an omitted optional field becomes null, and with salary
            // permission an omitted OvertimeMultiplierBp is reset to 15000, not kept. row_version
            // is incremented so clients holding the old value get a conflict.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE employees SET " +
                "   branch_id=@Branch, user_id=@UserId, employee_no=@EmployeeNo, first_name=@First, last_name=@Last," +
                "   phone=@Phone, email=@Email, job_title=@JobTitle, department=@Department," +
                "   default_shift_template_id=@ShiftTpl, hired_at=@HiredAt," +
                "   allowed_terminal_ids=@AllowedTerminals, note=@Note, updated_at=@Now, row_version=row_version+1" +
                "   " + extra + "\n" +
                " WHERE id=@Id AND tenant_id=@T AND row_version=@RowVersion",
                new
                {
                    Id = id, T = scope.TenantId,
                    Branch = Trim(req.BranchId) ?? scope.BranchId,
                    UserId = Trim(req.UserId),
                    EmployeeNo = Trim(req.EmployeeNo),
                    First = first, Last = last,
                    Phone = Trim(req.Phone), Email = Trim(req.Email),
                    JobTitle = Trim(req.JobTitle), Department = Trim(req.Department),
                    ShiftTpl = Trim(req.DefaultShiftTemplateId),
                    Hourly = req.HourlyWageMinor, Monthly = req.MonthlyWageMinor,
                    OtBp = req.OvertimeMultiplierBp ?? 15000,
                    HiredAt = Trim(req.HiredAt),
                    AllowedTerminals = SerializeTerminals(req.AllowedTerminalIds),
                    Note = Trim(req.Note), Now = now, RowVersion = req.RowVersion
                }, tx, cancellationToken: ct));
            // Like the create audit, this one records only the names and no old values.
            await AuditAsync(conn, tx, dialect, scope, "attendance.employee.update", "Employee", id, null,
                new { first, last }, now, ct);
            tx.Commit();
            return Results.Ok(new { id });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// The PIN format rule comes from branch settings, so settings load before the transaction
    /// opens. Normalize returning null means the input does not fit the configured length, and the
    /// error message quotes that length.
    /// </summary>
    private static async Task<IResult> SetPinAsync(string id, SetPinRequest req, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, IAttendancePinProtector pin, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);
        var normalized = pin.Normalize(req.Pin, settings.PinLength);
        if (normalized is null) return Invalid("INVALID_PIN_FORMAT", $"PIN {settings.PinLength} haneli olmalıdır.");

        using var tx = conn.BeginTransaction();
        try
        {
            // Existence is checked inside the transaction so a deleted or foreign-tenant id gives
            // 404 before any uniqueness test.
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM employees WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
                new { Id = id, T = scope.TenantId }, tx, cancellationToken: ct));
            if (exists == 0) return Rollback(tx, NotFound("EMPLOYEE_NOT_FOUND", "Personel bulunamadı."));

            // The lookup is computed from the tenant and the normalised PIN and compared by
            // equality to find another employee in the same tenant with that PIN. The employee's
            // own row is excluded, so setting the same PIN again succeeds.
            var lookup = pin.ComputeLookup(scope.TenantId, normalized);
            var dup = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM employees WHERE tenant_id=@T AND pin_lookup=@L AND id<>@Id AND deleted_at IS NULL",
                new { T = scope.TenantId, L = lookup, Id = id }, tx, cancellationToken: ct));
            if (dup > 0) return Rollback(tx, ConflictResult("PIN_IN_USE", "Bu PIN başka bir personelde kullanılıyor."));

            // Stores both the hash and the lookup. Bumping row_version makes an edit form opened
            // before the PIN change get a conflict on save.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE employees SET pin_hash=@H, pin_lookup=@L, updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@T",
                new { H = pin.Hash(normalized), L = lookup, Now = now, Id = id, T = scope.TenantId }, tx, cancellationToken: ct));
            // The audit entry has no old or new values, so the PIN never reaches audit_logs.
            await AuditAsync(conn, tx, dialect, scope, "attendance.pin.change", "Employee", id, null, null, now, ct);
            tx.Commit();
            return Results.Ok(new { id, hasPin = true });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// COALESCE keeps the first termination time, so repeated calls still return 200 without moving
    /// terminated_at. Only a missing or soft-deleted employee gives 404.
    /// </summary>
    private static async Task<IResult> DeactivateEmployeeAsync(string id, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE employees SET is_active=0, terminated_at=COALESCE(terminated_at,@Now), updated_at=@Now, row_version=row_version+1 WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
                new { Id = id, T = scope.TenantId, Now = now }, tx, cancellationToken: ct));
            if (n == 0) return Rollback(tx, NotFound("EMPLOYEE_NOT_FOUND", "Personel bulunamadı."));
            await AuditAsync(conn, tx, dialect, scope, "attendance.employee.deactivate", "Employee", id, null, null, now, ct);
            tx.Commit();
            return Results.Ok(new { id, isActive = false });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// from and to are optional inclusive bounds compared with work_date as text. The employee id
    /// is not checked, so an unknown id returns an empty list rather than 404. Rows are dynamic,
    /// and the SQL aliases become the JSON property names.
    /// </summary>
    private static async Task<IResult> EmployeeHistoryAsync(string id, string? from, string? to,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT id AS id, work_date AS workDate, clock_in_at AS clockInAt, clock_out_at AS clockOutAt,
                   status AS status, work_state AS workState, gross_minutes AS grossMinutes, net_minutes AS netMinutes,
                   unpaid_break_minutes AS unpaidBreakMinutes, paid_break_minutes AS paidBreakMinutes,
                   late_minutes AS lateMinutes, early_leave_minutes AS earlyLeaveMinutes, overtime_minutes AS overtimeMinutes,
                   has_anomaly AS hasAnomaly
              FROM attendance_sessions
             WHERE tenant_id=@T AND employee_id=@E AND deleted_at IS NULL
               AND (@From IS NULL OR work_date>=@From) AND (@To IS NULL OR work_date<=@To)
             ORDER BY work_date DESC, clock_in_at DESC
            """, new { T = scope.TenantId, E = id, From = from, To = to }, cancellationToken: ct));
        return Results.Ok(rows);
    }

    // ==================== settings ====================

    private static async Task<IResult> GetSettingsAsync(System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create();
        conn.Open();
        // Settings are loaded for the caller's branch without a transaction, and the record is
        // returned as the store builds it.
        return Results.Ok(await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct));
    }

    /// <summary>
    /// PinLength outside 4 to 6 is rejected, because PIN normalisation depends on it. Every other
    /// numeric field is silently clamped instead of rejected.
    /// </summary>
    private static async Task<IResult> UpdateSettingsAsync(AttendanceSettings req, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        if (req.PinLength is < 4 or > 6) return Invalid("INVALID_PIN_LENGTH", "PIN uzunluğu 4-6 arası olmalıdır.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // Worked clamps: LateToleranceMinutes of -5 becomes 0; KioskReturnSeconds of 0 becomes 1
        // and 45 becomes 30; MaxFailedPinAttempts of 1 becomes 3. The response returns this
        // clamped copy, so the client sees exactly what was saved.
        var safe = req with
        {
            LateToleranceMinutes = Math.Max(0, req.LateToleranceMinutes),
            EarlyArrivalToleranceMinutes = Math.Max(0, req.EarlyArrivalToleranceMinutes),
            MinOvertimeMinutes = Math.Max(0, req.MinOvertimeMinutes),
            KioskReturnSeconds = Math.Clamp(req.KioskReturnSeconds, 1, 30),
            TerminalAutoLockSeconds = Math.Clamp(req.TerminalAutoLockSeconds, 5, 300),
            MaxFailedPinAttempts = Math.Clamp(req.MaxFailedPinAttempts, 3, 20),
            PinLockoutSeconds = Math.Clamp(req.PinLockoutSeconds, 5, 600)
        };

        using var conn = f.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            // Save and audit share the transaction. The audit payload holds only the two enable
            // flags, not the full settings.
            await AttendanceSettingsStore.SaveAsync(conn, tx, scope.BranchId, safe, now, ct);
            await AuditAsync(conn, tx, dialect, scope, "attendance.settings.update", "AttendanceSettings",
                scope.BranchId, null, new { safe.AttendanceEnabled, safe.BreakTrackingEnabled }, now, ct);
            tx.Commit();
            return Results.Ok(safe);
        }
        catch { tx.Rollback(); throw; }
    }

    // ==================== shift templates ====================

    private static async Task<IResult> ListShiftTemplatesAsync(System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, CancellationToken ct)
    {
        // Returns templates with no branch alongside those of the caller's branch, inactive ones
        // included. Sorting start_time as text gives time order because IsHm only admits
        // zero-padded HH:MM values.
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT id AS id, name AS name, start_time AS startTime, end_time AS endTime,
                   crosses_midnight AS crossesMidnight, break_minutes AS breakMinutes, color AS color,
                   is_active AS isActive, row_version AS rowVersion
              FROM attendance_shift_templates
             WHERE tenant_id=@T AND deleted_at IS NULL AND (branch_id IS NULL OR branch_id=@B)
             ORDER BY start_time
            """, new { T = scope.TenantId, B = scope.BranchId }, cancellationToken: ct));
        return Results.Ok(rows);
    }

    /// <summary>
    /// Templates are created in the caller's branch, with no transaction and no audit row.
    /// crosses_midnight is derived from the times: 22:00 to 06:00 gives 1, 09:00 to 17:00 gives 0,
    /// and equal times such as 08:00 to 08:00 also give 1. A negative break is stored as 0.
    /// </summary>
    private static async Task<IResult> CreateShiftTemplateAsync(ShiftTemplateRequest req, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        var name = Trim(req.Name);
        if (name is null) return Invalid("INVALID_NAME", "Şablon adı zorunludur.");
        if (!IsHm(req.StartTime) || !IsHm(req.EndTime)) return Invalid("INVALID_TIME", "Saat HH:MM biçiminde olmalıdır.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var id = Ulid.NewUlid(now);
        using var conn = f.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO attendance_shift_templates
              (id, tenant_id, branch_id, name, start_time, end_time, crosses_midnight, break_minutes, color, is_active, created_at, updated_at)
            VALUES (@Id, @T, @B, @Name, @Start, @End, @Cross, @Break, @Color, 1, @Now, @Now)
            """, new
            {
                Id = id, T = scope.TenantId, B = scope.BranchId, Name = name,
                Start = req.StartTime, End = req.EndTime, Cross = CrossesMidnight(req.StartTime, req.EndTime) ? 1 : 0,
                Break = Math.Max(0, req.BreakMinutes), Color = Trim(req.Color), Now = now
            }, cancellationToken: ct));
        return Results.Created("/attendance/shift-templates/" + id, new { id });
    }

    /// <summary>
    /// One UPDATE guarded by row_version. When no row matches, the handler cannot tell a stale
    /// version from a missing or deleted template and answers 409 for both. The template's branch
    /// is not changed.
    /// </summary>
    private static async Task<IResult> UpdateShiftTemplateAsync(string id, ShiftTemplateRequest req,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        var name = Trim(req.Name);
        if (name is null) return Invalid("INVALID_NAME", "Şablon adı zorunludur.");
        if (!IsHm(req.StartTime) || !IsHm(req.EndTime)) return Invalid("INVALID_TIME", "Saat HH:MM biçiminde olmalıdır.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE attendance_shift_templates
               SET name=@Name, start_time=@Start, end_time=@End, crosses_midnight=@Cross,
                   break_minutes=@Break, color=@Color, updated_at=@Now, row_version=row_version+1
             WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL AND row_version=@RowVersion
            """, new
            {
                Id = id, T = scope.TenantId, Name = name, Start = req.StartTime, End = req.EndTime,
                Cross = CrossesMidnight(req.StartTime, req.EndTime) ? 1 : 0,
                Break = Math.Max(0, req.BreakMinutes), Color = Trim(req.Color), Now = now, req.RowVersion
            }, cancellationToken: ct));
        return n == 0 ? ConflictResult("ROW_VERSION_CONFLICT", "Kayıt değişti veya bulunamadı.") : Results.Ok(new { id });
    }

    /// <summary>
    /// Soft delete. Shifts already assigned from this template keep their own copied start and end
    /// times, because AssignShiftAsync stores concrete timestamps.
    /// </summary>
    private static async Task<IResult> DeleteShiftTemplateAsync(string id, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE attendance_shift_templates SET deleted_at=@Now, updated_at=@Now WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
            new { Id = id, T = scope.TenantId, Now = now }, cancellationToken: ct));
        return n == 0 ? NotFound("TEMPLATE_NOT_FOUND", "Şablon bulunamadı.") : Results.Ok(new { id, deleted = true });
    }

    // ==================== per-day planned shifts ====================

    private static async Task<IResult> ListShiftsAsync(string from, string to, string? employeeId,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, CancellationToken ct)
    {
        // from and to are non-nullable query parameters, so minimal API binding rejects the
        // request when either is absent. Results are limited to the caller's branch and can be
        // narrowed to one employee.
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT id AS id, employee_id AS employeeId, shift_template_id AS shiftTemplateId, work_date AS workDate,
                   planned_start_at AS plannedStartAt, planned_end_at AS plannedEndAt,
                   planned_break_minutes AS plannedBreakMinutes, note AS note
              FROM employee_shifts
             WHERE tenant_id=@T AND branch_id=@B AND deleted_at IS NULL
               AND work_date>=@From AND work_date<=@To AND (@Emp IS NULL OR employee_id=@Emp)
             ORDER BY work_date, planned_start_at
            """, new { T = scope.TenantId, B = scope.BranchId, From = from, To = to, Emp = employeeId }, cancellationToken: ct));
        return Results.Ok(rows);
    }

    /// <summary>
    /// Only the presence of an employee id and a well-formed work date is checked. The employee row
    /// itself is not looked up before the shift is written.
    /// </summary>
    private static async Task<IResult> AssignShiftAsync(AssignShiftRequest req, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        if (Trim(req.EmployeeId) is null || !IsDate(req.WorkDate)) return Invalid("INVALID_SHIFT", "Personel ve tarih zorunludur.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        var (startIso, endIso, breakMin) = await ResolvePlannedAsync(conn, scope, req, ct);
        // ResolvePlannedAsync returns an empty start when neither a full explicit window nor a
        // usable template is available.
        if (startIso == "") return Invalid("INVALID_SHIFT_TIME", "Vardiya saati çözülemedi (şablon veya başlangıç/bitiş verin).");

        var id = Ulid.NewUlid(now);
        // Assignment replaces any existing shift. Any live shift for the same employee and date in
        // the tenant, whatever its branch, is soft-deleted before the new row is inserted with the
        // caller's branch.
        try
        {
            // Replace any existing shift for this employee/day (one shift per day unique index).
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE employee_shifts SET deleted_at=@Now WHERE tenant_id=@T AND employee_id=@E AND work_date=@D AND deleted_at IS NULL",
                new { Now = now, T = scope.TenantId, E = req.EmployeeId, D = req.WorkDate }, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO employee_shifts
                  (id, tenant_id, branch_id, employee_id, shift_template_id, work_date, planned_start_at, planned_end_at, planned_break_minutes, note, created_at, updated_at)
                VALUES (@Id, @T, @B, @E, @Tpl, @D, @Start, @End, @Break, @Note, @Now, @Now)
                """, new
                {
                    Id = id, T = scope.TenantId, B = scope.BranchId, E = req.EmployeeId, Tpl = Trim(req.ShiftTemplateId),
                    D = req.WorkDate, Start = startIso, End = endIso, Break = breakMin, Note = Trim(req.Note), Now = now
                }, cancellationToken: ct));
            return Results.Created("/attendance/shifts/" + id, new { id });
        }
        catch (Exception ex) when (ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase))
        {
            return ConflictResult("SHIFT_EXISTS", "Bu personelin bu güne ait vardiyası zaten var.");
        }
    }

    /// <summary>
    /// Soft delete. Sessions that already reference this shift through employee_shift_id keep that
    /// id.
    /// </summary>
    private static async Task<IResult> DeleteShiftAsync(string id, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE employee_shifts SET deleted_at=@Now WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
            new { Id = id, T = scope.TenantId, Now = now }, cancellationToken: ct));
        return n == 0 ? NotFound("SHIFT_NOT_FOUND", "Vardiya bulunamadı.") : Results.Ok(new { id, deleted = true });
    }

    // ==================== adjustments ====================

    private static async Task<IResult> CreateAdjustmentAsync(AdjustmentRequest req, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // The reason code is checked before any database work. OTHER additionally requires a
        // non-blank note.
        if (!AdjustmentReasonCode.IsValid(req.ReasonCode)) return Invalid("INVALID_REASON", "Geçerli bir sebep seçin.");
        if (req.ReasonCode == "OTHER" && Trim(req.ReasonNote) is null)
            return Invalid("REASON_NOTE_REQUIRED", "'Diğer' için açıklama zorunludur.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        // Settings are read once, outside the transaction, and passed to every recalculation in
        // this request.
        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);

        using var tx = conn.BeginTransaction();
        try
        {
            string? sessionId = Trim(req.SessionId);
            object? oldValue = null;
            object? newValue;

            switch (req.AdjustmentType)
            {
                // Clock-out must be strictly after clock-in, so a zero-length entry with equal
                // times is rejected here.
                case "MANUAL_ENTRY":
                {
                    // Inserts a fresh MANUAL session from the given clock-in/out.
                    if (!DateTimeOffset.TryParse(req.NewClockIn, null, DateTimeStyles.RoundtripKind, out var ci) ||
                        !DateTimeOffset.TryParse(req.NewClockOut, null, DateTimeStyles.RoundtripKind, out var co) || co <= ci)
                        return Rollback(tx, Invalid("INVALID_MANUAL_ENTRY", "Geçerli giriş/çıkış saati verin."));

                    // Without an explicit WorkDate, the entry belongs to the local calendar day of
                    // the clock-in. For example, a clock-in at 23:30 UTC falls on the next day in
                    // a zone at UTC+3.
                    var workDate = Trim(req.WorkDate) ?? TimeZoneInfo.ConvertTime(ci, clock.LocalTimeZone).ToString("yyyy-MM-dd");
                    // When no shift is planned for that day, the plan fields are null and the
                    // calculation runs without a planned window.
                    var plan = await LoadPlanForCalcAsync(conn, tx, scope.TenantId, req.EmployeeId, workDate, ct);
                    // A manual entry is computed with an empty break list, so no break minutes are
                    // deducted.
                    var calc = AttendanceCalculation.Compute(new AttendanceCalcInput(ci, co, plan.start, plan.end, Array.Empty<BreakInput>(), settings));
                    sessionId = Ulid.NewUlid(now);
                    // The new session is stored already finished: status MANUAL, state OFF_WORK,
                    // source MANAGER. The break-minute columns are not written. TodayAsync counts
                    // MANUAL sessions as clocked out.
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO attendance_sessions
                          (id, tenant_id, branch_id, employee_id, employee_shift_id, work_date, clock_in_at, clock_out_at,
                           status, work_state, gross_minutes, net_minutes, late_minutes, early_arrival_minutes,
                           early_leave_minutes, overtime_minutes, source, created_at, updated_at)
                        VALUES (@Id, @T, @B, @E, @ShiftId, @D, @Ci, @Co, 'MANUAL', 'OFF_WORK', @Gross, @Net, @Late, @Early, @EarlyLeave, @Ot, 'MANAGER', @Now, @Now)
                        """, new
                        {
                            Id = sessionId, T = scope.TenantId, B = scope.BranchId, E = req.EmployeeId, ShiftId = plan.shiftId,
                            D = workDate, Ci = ci, Co = co, Gross = calc.GrossMinutes, Net = calc.NetMinutes,
                            Late = calc.LateMinutes, Early = calc.EarlyArrivalMinutes, EarlyLeave = calc.EarlyLeaveMinutes, Ot = calc.OvertimeMinutes, Now = now
                        }, tx, cancellationToken: ct));
                    // oldValue stays null for a manual entry, so the adjustment and audit rows
                    // store no prior state.
                    newValue = new { clockIn = ci, clockOut = co };
                    break;
                }
                // Both edit types share one path and differ only in which side of the session is
                // replaced.
                case "EDIT_CLOCK_IN":
                case "EDIT_CLOCK_OUT":
                {
                    if (sessionId is null) return Rollback(tx, Invalid("SESSION_REQUIRED", "Düzeltilecek oturum belirtilmedi."));
                    // The result is a dynamic row. The later string casts rely on these columns
                    // coming back as text or null.
                    var cur = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
                        "SELECT clock_in_at AS clockIn, clock_out_at AS clockOut, work_date AS workDate, employee_shift_id AS shiftId FROM attendance_sessions WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
                        new { Id = sessionId, T = scope.TenantId }, tx, cancellationToken: ct));
                    if (cur is null) return Rollback(tx, NotFound("SESSION_NOT_FOUND", "Oturum bulunamadı."));
                    var newTime = req.AdjustmentType == "EDIT_CLOCK_IN" ? req.NewClockIn : req.NewClockOut;
                    if (!DateTimeOffset.TryParse(newTime, null, DateTimeStyles.RoundtripKind, out var t)) return Rollback(tx, Invalid("INVALID_TIME", "Geçerli bir saat verin."));

                    // The previous times are captured before anything changes, for the adjustment
                    // and audit records.
                    oldValue = new { clockIn = (string?)cur.clockIn, clockOut = (string?)cur.clockOut };
                    // The edited side is written in round-trip "O" format, and the other side
                    // keeps the stored string. For a still-open session the stored clock-out is
                    // null, so coIso is null.
                    string ciIso = req.AdjustmentType == "EDIT_CLOCK_IN" ? t.ToString("O") : (string)cur.clockIn;
                    string coIso = req.AdjustmentType == "EDIT_CLOCK_OUT" ? t.ToString("O") : (string)cur.clockOut;
                    // The order check runs only when both sides parse, and equal times pass. When
                    // EDIT_CLOCK_IN hits an open session, coIso is null and the check is skipped.
                    if (DateTimeOffset.TryParse(ciIso, null, DateTimeStyles.RoundtripKind, out var ciT) &&
                        DateTimeOffset.TryParse(coIso, null, DateTimeStyles.RoundtripKind, out var coT) && coT < ciT)
                        return Rollback(tx, Invalid("INVALID_TIME", "Çıkış saati giriş saatinden önce olamaz."));
                    // RecalcSessionAsync closes and recomputes the session when both times parse.
                    // Otherwise it only writes the times and returns 0 net minutes.
                    var net = await RecalcSessionAsync(conn, tx, sessionId, ciIso, coIso, (string)cur.workDate, (string?)cur.shiftId, settings, now, ct);
                    newValue = new { clockIn = ciIso, clockOut = coIso, netMinutes = net };
                    break;
                }
                default:
                    // Any other type ends with 400, after rolling back the transaction that was
                    // opened.
                    return Rollback(tx, Invalid("UNSUPPORTED_ADJUSTMENT", "Desteklenmeyen düzeltme tipi."));
            }

            var adjId = Ulid.NewUlid(now);
            // The same old and new objects are serialised into the adjustment row here and into
            // the audit row next. adjusted_by is the caller's user id.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO attendance_adjustments
                  (id, tenant_id, branch_id, employee_id, session_id, adjustment_type, old_value, new_value, reason_code, reason_note, adjusted_by, created_at)
                VALUES (@Id, @T, @B, @E, @Session, @Type, @Old, @New, @Reason, @Note, @By, @Now)
                """, new
                {
                    Id = adjId, T = scope.TenantId, B = scope.BranchId, E = req.EmployeeId, Session = sessionId,
                    Type = req.AdjustmentType,
                    Old = oldValue is null ? null : JsonSerializer.Serialize(oldValue),
                    New = newValue is null ? null : JsonSerializer.Serialize(newValue),
                    Reason = req.ReasonCode, Note = Trim(req.ReasonNote), By = scope.UserId, Now = now
                }, tx, cancellationToken: ct));
            await AuditAsync(conn, tx, dialect, scope, "attendance.adjustment", "AttendanceSession", sessionId ?? adjId,
                oldValue, newValue, now, ct);

            tx.Commit();
            // Returns both the adjustment id and the affected or newly created session id.
            return Results.Ok(new { id = adjId, sessionId });
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Filtered by tenant only, not by branch. from and to are compared against created_at as text.
    /// At most the 500 newest rows are returned.
    /// </summary>
    private static async Task<IResult> ListAdjustmentsAsync(string? from, string? to, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT a.id AS id, a.employee_id AS employeeId, a.session_id AS sessionId, a.adjustment_type AS adjustmentType,
                   a.old_value AS oldValue, a.new_value AS newValue, a.reason_code AS reasonCode, a.reason_note AS reasonNote,
                   a.adjusted_by AS adjustedBy, a.created_at AS createdAt
              FROM attendance_adjustments a
             WHERE a.tenant_id=@T AND (@From IS NULL OR a.created_at>=@From) AND (@To IS NULL OR a.created_at<=@To)
             ORDER BY a.created_at DESC LIMIT 500
            """, new { T = scope.TenantId, From = from, To = to }, cancellationToken: ct));
        return Results.Ok(rows);
    }

    // ==================== leave ====================

    private static async Task<IResult> ListLeaveAsync(string from, string to, string? employeeId,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT id AS id, employee_id AS employeeId, leave_type AS leaveType, start_date AS startDate,
                   end_date AS endDate, is_paid AS isPaid, note AS note
              FROM leave_records
             WHERE tenant_id=@T AND deleted_at IS NULL
               AND (@Emp IS NULL OR employee_id=@Emp)
               AND (@To IS NULL OR start_date<=@To) AND (@From IS NULL OR end_date>=@From)
             ORDER BY start_date DESC
            """, new { T = scope.TenantId, Emp = employeeId, From = from, To = to }, cancellationToken: ct));
        return Results.Ok(rows);
    }

    /// <summary>
    /// Ordinal string comparison orders the dates correctly because IsDate has already fixed the
    /// yyyy-MM-dd width. Equal start and end dates give a one-day record. created_by is the
    /// caller's user.
    /// </summary>
    private static async Task<IResult> CreateLeaveAsync(LeaveRequest req, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        if (!LeaveType.IsValid(req.LeaveType)) return Invalid("INVALID_LEAVE_TYPE", "Geçerli bir izin türü seçin.");
        if (!IsDate(req.StartDate) || !IsDate(req.EndDate) || string.CompareOrdinal(req.EndDate, req.StartDate) < 0)
            return Invalid("INVALID_LEAVE_DATES", "Geçerli tarih aralığı verin.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var id = Ulid.NewUlid(now);
        using var conn = f.Create();
        conn.Open();
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO leave_records (id, tenant_id, branch_id, employee_id, leave_type, start_date, end_date, is_paid, note, created_by, created_at, updated_at)
            VALUES (@Id, @T, @B, @E, @Type, @Start, @End, @Paid, @Note, @By, @Now, @Now)
            """, new
            {
                Id = id, T = scope.TenantId, B = scope.BranchId, E = req.EmployeeId, Type = req.LeaveType,
                Start = req.StartDate, End = req.EndDate, Paid = req.IsPaid ? 1 : 0, Note = Trim(req.Note), By = scope.UserId, Now = now
            }, cancellationToken: ct));
        return Results.Created("/attendance/leave/" + id, new { id });
    }

    /// <summary>
    /// Soft delete. A missing, foreign or already deleted id gives 404.
    /// </summary>
    private static async Task<IResult> DeleteLeaveAsync(string id, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = f.Create();
        conn.Open();
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE leave_records SET deleted_at=@Now WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
            new { Id = id, T = scope.TenantId, Now = now }, cancellationToken: ct));
        return n == 0 ? NotFound("LEAVE_NOT_FOUND", "İzin kaydı bulunamadı.") : Results.Ok(new { id, deleted = true });
    }

    // ==================== board ====================

    private static async Task<IResult> TodayAsync(string? date, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        // When no date is given, the board uses today's local date in the clock's time zone.
        var scope = AuthenticatedScope.From(user);
        var day = Trim(date) ?? TimeZoneInfo.ConvertTime(clock.GetUtcNow(), clock.LocalTimeZone).ToString("yyyy-MM-dd");
        using var conn = f.Create();
        conn.Open();

        // Each figure is a separate COUNT query on the same connection. Working and on-break
        // counts include only OPEN sessions whose work_date is the board day.
        var working = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM attendance_sessions WHERE tenant_id=@T AND branch_id=@B AND work_date=@D AND status='OPEN' AND work_state='WORKING' AND deleted_at IS NULL",
            new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));
        var onBreak = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM attendance_sessions WHERE tenant_id=@T AND branch_id=@B AND work_date=@D AND status='OPEN' AND work_state='ON_BREAK' AND deleted_at IS NULL",
            new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));
        // Both CLOSED sessions and manager-entered MANUAL sessions count as clocked out.
        var clockedOut = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM attendance_sessions WHERE tenant_id=@T AND branch_id=@B AND work_date=@D AND status IN ('CLOSED','MANUAL') AND deleted_at IS NULL",
            new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));
        // This counts sessions, not employees, so one employee with two late sessions adds 2.
        var late = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM attendance_sessions WHERE tenant_id=@T AND branch_id=@B AND work_date=@D AND late_minutes>0 AND deleted_at IS NULL",
            new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));
        // planned counts distinct employees with a live shift that day. arrived counts distinct
        // employees with any session that day, manual ones included, whether or not they were
        // planned.
        var planned = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(DISTINCT employee_id) FROM employee_shifts WHERE tenant_id=@T AND branch_id=@B AND work_date=@D AND deleted_at IS NULL",
            new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));
        var arrived = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(DISTINCT employee_id) FROM attendance_sessions WHERE tenant_id=@T AND branch_id=@B AND work_date=@D AND deleted_at IS NULL",
            new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));

        // Open sessions from a previous work date (missed clock-out).
        var openOld = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT s.id AS sessionId, s.employee_id AS employeeId, e.first_name || ' ' || e.last_name AS fullName,
                   s.work_date AS workDate, s.clock_in_at AS clockInAt
              FROM attendance_sessions s JOIN employees e ON e.id=s.employee_id
             WHERE s.tenant_id=@T AND s.branch_id=@B AND s.status='OPEN' AND s.work_date<@D AND s.deleted_at IS NULL
             ORDER BY s.work_date
            """, new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));

        // absent is planned minus arrived, floored at 0. Unplanned arrivals offset it: 5 planned,
        // 4 of them arriving plus 2 unplanned gives arrived 6 and absent max(0, -1) = 0.
        return Results.Ok(new
        {
            date = day, planned, arrived, absent = Math.Max(0, planned - arrived),
            working, onBreak, clockedOut, late, openFromPreviousDays = openOld
        });
    }

    /// <summary>
    /// Lists every OPEN session in the branch, whatever its work date, so sessions never clocked
    /// out on earlier days also appear. Ordering is by work_state text, then first name.
    /// </summary>
    private static async Task<IResult> LiveAsync(System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create();
        conn.Open();
        var rows = await conn.QueryAsync(new CommandDefinition(
            """
            SELECT s.employee_id AS employeeId, e.first_name || ' ' || e.last_name AS fullName, e.job_title AS jobTitle,
                   s.work_state AS workState, s.clock_in_at AS clockInAt, s.late_minutes AS lateMinutes
              FROM attendance_sessions s JOIN employees e ON e.id=s.employee_id
             WHERE s.tenant_id=@T AND s.branch_id=@B AND s.status='OPEN' AND s.deleted_at IS NULL
             ORDER BY s.work_state, e.first_name
            """, new { T = scope.TenantId, B = scope.BranchId }, cancellationToken: ct));
        return Results.Ok(rows);
    }

    // ==================== helpers ====================

    // Resolve planned start/end for an assign call: explicit window wins, else the template.
    private static async Task<(string startIso, string endIso, int breakMinutes)> ResolvePlannedAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope, AssignShiftRequest req, CancellationToken ct)
    {
        // The explicit window wins only when both ends parse. With just one of them the template
        // is used instead. The explicit break is floored at 0.
        if (DateTimeOffset.TryParse(req.PlannedStartAt, null, DateTimeStyles.RoundtripKind, out var s) &&
            DateTimeOffset.TryParse(req.PlannedEndAt, null, DateTimeStyles.RoundtripKind, out var e))
            return (s.ToString("O"), e.ToString("O"), Math.Max(0, req.PlannedBreakMinutes));

        var tplId = Trim(req.ShiftTemplateId);
        if (tplId is not null)
        {
            // The template is looked up by tenant, not branch. A deleted or unknown template id
            // falls through to the empty result.
            var tpl = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
                "SELECT start_time AS startTime, end_time AS endTime, crosses_midnight AS crossesMidnight, break_minutes AS breakMinutes FROM attendance_shift_templates WHERE id=@Id AND tenant_id=@T AND deleted_at IS NULL",
                new { Id = tplId, T = scope.TenantId }, cancellationToken: ct));
            if (tpl is not null)
            {
                // For a template of 22:00 to 06:00 with crosses_midnight set, the start is 22:00
                // on WorkDate and the end is 06:00 on the following day.
                var start = CombineLocal(req.WorkDate, (string)tpl.startTime, 0);
                var end = CombineLocal(req.WorkDate, (string)tpl.endTime, (long)tpl.crossesMidnight != 0 ? 1 : 0);
                // The integer columns come back from the dynamic row as long and are narrowed
                // here.
                return (start, end, (int)(long)tpl.breakMinutes);
            }
        }
        // Empty strings are the failure signal that AssignShiftAsync checks.
        return ("", "", 0);
    }

    // Loads an employee's planned shift for a work_date (all null if none).
    private static async Task<(DateTimeOffset? start, DateTimeOffset? end, string? shiftId)> LoadPlanForCalcAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string tenantId, string employeeId, string workDate,
        CancellationToken ct)
    {
        // When several live shifts exist for the day, the earliest planned start is used. Running
        // inside the caller's transaction means the query sees that transaction's writes.
        var row = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            "SELECT id AS id, planned_start_at AS startAt, planned_end_at AS endAt FROM employee_shifts WHERE tenant_id=@T AND employee_id=@E AND work_date=@D AND deleted_at IS NULL ORDER BY planned_start_at LIMIT 1",
            new { T = tenantId, E = employeeId, D = workDate }, tx, cancellationToken: ct));
        if (row is null) return (null, null, null);
        DateTimeOffset.TryParse((string)row.startAt, null, DateTimeStyles.RoundtripKind, out DateTimeOffset s);
        DateTimeOffset.TryParse((string)row.endAt, null, DateTimeStyles.RoundtripKind, out DateTimeOffset e);
        return (s, e, (string)row.id);
    }

    /// <summary>
    /// Recomputes one session after a time edit. Planned times come from the session's linked
    /// shift, breaks come from the break table, and the shared calculation fills in every minute
    /// column. The result is the net minutes stored.
    /// </summary>
    private static async Task<long> RecalcSessionAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        string sessionId, string clockInIso, string clockOutIso, string workDate, string? shiftId,
        AttendanceSettings settings, DateTimeOffset now, CancellationToken ct)
    {
        DateTimeOffset? plannedStart = null, plannedEnd = null;
        if (shiftId is not null)
        {
            // The shift is read by id alone, with no deleted_at filter, so a session linked to a
            // since-deleted shift is still measured against its planned times.
            var ps = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
                "SELECT planned_start_at AS startAt, planned_end_at AS endAt FROM employee_shifts WHERE id=@Id",
                new { Id = shiftId }, tx, cancellationToken: ct));
            if (ps is not null)
            {
                if (DateTimeOffset.TryParse((string)ps.startAt, null, DateTimeStyles.RoundtripKind, out var a)) plannedStart = a;
                if (DateTimeOffset.TryParse((string)ps.endAt, null, DateTimeStyles.RoundtripKind, out var b)) plannedEnd = b;
            }
        }

        // If either time does not parse, for example a null clock-out on an open session, only the
        // raw times are written. Status and minute columns keep their previous values and the
        // method returns 0.
        if (!(DateTimeOffset.TryParse(clockInIso, null, DateTimeStyles.RoundtripKind, out var ci) &&
              DateTimeOffset.TryParse(clockOutIso, null, DateTimeStyles.RoundtripKind, out var co)))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE attendance_sessions SET clock_in_at=@Ci, clock_out_at=@Co, updated_at=@Now, row_version=row_version+1 WHERE id=@Id",
                new { Ci = clockInIso, Co = clockOutIso, Now = now, Id = sessionId }, tx, cancellationToken: ct));
            return 0;
        }

        // Breaks for recalc.
        var breaks = await LoadBreakInputsAsync(conn, tx, sessionId, co, ct);
        // The clock-out time doubles as the end of any break left open, through
        // LoadBreakInputsAsync.
        var calc = AttendanceCalculation.Compute(new AttendanceCalcInput(ci, co, plannedStart, plannedEnd, breaks, settings));
        // The session is forced to CLOSED and OFF_WORK, so a MANUAL session that gets edited
        // becomes CLOSED.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE attendance_sessions SET clock_in_at=@Ci, clock_out_at=@Co, status='CLOSED', work_state='OFF_WORK',
               gross_minutes=@Gross, unpaid_break_minutes=@Unpaid, paid_break_minutes=@Paid, net_minutes=@Net,
               late_minutes=@Late, early_arrival_minutes=@Early, early_leave_minutes=@EarlyLeave, overtime_minutes=@Ot,
               updated_at=@Now, row_version=row_version+1 WHERE id=@Id
            """, new
            {
                Ci = ci, Co = co, Gross = calc.GrossMinutes, Unpaid = calc.UnpaidBreakMinutes, Paid = calc.PaidBreakMinutes,
                Net = calc.NetMinutes, Late = calc.LateMinutes, Early = calc.EarlyArrivalMinutes, EarlyLeave = calc.EarlyLeaveMinutes,
                Ot = calc.OvertimeMinutes, Now = now, Id = sessionId
            }, tx, cancellationToken: ct));
        return calc.NetMinutes;
    }

    /// <summary>
    /// Voided breaks are excluded, and a break whose start does not parse is skipped. A missing or
    /// unparseable end becomes fallbackEnd: a break from 12:00 with no end in a session clocked out
    /// at 17:00 counts as 12:00 to 17:00. Only type PAID is marked paid.
    /// </summary>
    private static async Task<List<BreakInput>> LoadBreakInputsAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx,
        string sessionId, DateTimeOffset fallbackEnd, CancellationToken ct)
    {
        var rows = await conn.QueryAsync(new CommandDefinition(
            "SELECT start_at AS startAt, end_at AS endAt, break_type AS breakType FROM attendance_breaks WHERE session_id=@S AND is_voided=0",
            new { S = sessionId }, tx, cancellationToken: ct));
        var list = new List<BreakInput>();
        foreach (var r in rows)
        {
            if (!DateTimeOffset.TryParse((string)r.startAt, null, DateTimeStyles.RoundtripKind, out var s)) continue;
            var end = r.endAt is null || !DateTimeOffset.TryParse((string)r.endAt, null, DateTimeStyles.RoundtripKind, out var e) ? fallbackEnd : e;
            list.Add(new BreakInput(s, end, (string)r.breakType == "PAID"));
        }
        return list;
    }

    /// <summary>
    /// Builds an "O"-format timestamp from a yyyy-MM-dd date and an HH:mm time plus whole days. The
    /// offset comes from the machine's local time zone at that wall time. ParseExact throws on any
    /// other shape.
    /// </summary>
    private static string CombineLocal(string date, string hm, long addDays)
    {
        var d = DateTime.ParseExact(date + " " + hm, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture).AddDays(addDays);
        return new DateTimeOffset(d, TimeZoneInfo.Local.GetUtcOffset(d)).ToString("O");
    }

    /// <summary>
    /// Dapper fills these properties by the SQL aliases. IsActive and HasPin are bound from 0 and 1
    /// column values.
    /// </summary>
    private sealed class EmployeeRow
    {
        public string Id { get; set; } = "";
        public string? EmployeeNo { get; set; }
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? JobTitle { get; set; }
        public string? Department { get; set; }
        public string? BranchId { get; set; }
        public string? UserId { get; set; }
        public string? DefaultShiftTemplateId { get; set; }
        public long? HourlyWageMinor { get; set; }
        public long? MonthlyWageMinor { get; set; }
        public long OvertimeMultiplierBp { get; set; }
        public string? HiredAt { get; set; }
        public string? TerminatedAt { get; set; }
        public string? AllowedTerminalIds { get; set; }
        public bool IsActive { get; set; }
        public bool HasPin { get; set; }
        public string? Note { get; set; }
        public long RowVersion { get; set; }
    }

    /// <summary>
    /// Without salary permission the wage and multiplier fields are null, and salaryVisible tells
    /// the client which case applies. Terminal ids are turned back from JSON into an array.
    /// </summary>
    private static object ToResponse(EmployeeRow r, bool canSalary) => new
    {
        id = r.Id, employeeNo = r.EmployeeNo, firstName = r.FirstName, lastName = r.LastName,
        phone = r.Phone, email = r.Email, jobTitle = r.JobTitle, department = r.Department,
        branchId = r.BranchId, userId = r.UserId, defaultShiftTemplateId = r.DefaultShiftTemplateId,
        hourlyWageMinor = canSalary ? r.HourlyWageMinor : null, monthlyWageMinor = canSalary ? r.MonthlyWageMinor : null,
        overtimeMultiplierBp = canSalary ? r.OvertimeMultiplierBp : (long?)null, salaryVisible = canSalary,
        hiredAt = r.HiredAt, terminatedAt = r.TerminatedAt, allowedTerminalIds = DeserializeTerminals(r.AllowedTerminalIds),
        isActive = r.IsActive, hasPin = r.HasPin, note = r.Note, rowVersion = r.RowVersion
    };

    /// <summary>
    /// A null or empty array is stored as null, so an empty list reads back as null rather than [].
    /// </summary>
    private static string? SerializeTerminals(string[]? ids) =>
        ids is null || ids.Length == 0 ? null : JsonSerializer.Serialize(ids);

    /// <summary>
    /// Blank or malformed JSON yields null instead of an exception, so one bad row cannot fail a
    /// whole employee listing.
    /// </summary>
    private static string[]? DeserializeTerminals(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<string[]>(json); } catch { return null; }
    }

    /// <summary>
    /// Whitespace-only input becomes null. This makes blank required fields fail their checks and
    /// stores blank optional fields as null.
    /// </summary>
    private static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Requires exactly five characters with a colon in the middle. "23:59" passes, while "24:00",
    /// "9:00" and "09:60" fail.
    /// </summary>
    private static bool IsHm(string? v) => v is not null && v.Length == 5 && v[2] == ':' &&
                                            int.TryParse(v[..2], out var h) && h is >= 0 and <= 23 &&
                                            int.TryParse(v[3..], out var m) && m is >= 0 and <= 59;

    /// <summary>
    /// The length check plus the exact parse reject unpadded months or days and impossible dates.
    /// </summary>
    private static bool IsDate(string? v) => v is not null && v.Length == 10 &&
                                              DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// Ordinal comparison matches clock order because both values passed IsHm. End equal to or
    /// before start counts as crossing midnight.
    /// </summary>
    private static bool CrossesMidnight(string start, string end) => string.CompareOrdinal(end, start) <= 0;

    /// <summary>
    /// All error helpers return a body with message and code fields.
    /// </summary>
    private static IResult Invalid(string code, string message) => Results.BadRequest(new { message, code });

    private static IResult NotFound(string code, string message) => Results.NotFound(new { message, code });

    private static IResult ConflictResult(string code, string message) => Results.Conflict(new { message, code });

    /// <summary>
    /// Rolls back before returning the result, so early exits inside a try block end the
    /// transaction cleanly. The using block still disposes it.
    /// </summary>
    private static IResult Rollback(System.Data.IDbTransaction tx, IResult r) { tx.Rollback(); return r; }

    /// <summary>
    /// On Postgres the JSON parameters are cast to jsonb; other dialects bind them as text. The
    /// insert runs on the caller's transaction, so the audit row commits or rolls back with the
    /// change it records. The Task is returned unawaited, and every caller awaits it.
    /// </summary>
    private static Task AuditAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, SqlDialect dialect,
        AuthenticatedScope scope, string action, string entityType, string? entityId, object? oldValue, object? newValue,
        DateTimeOffset now, CancellationToken ct)
    {
        var jsonType = dialect == SqlDialect.Postgres ? "CAST(@Old AS jsonb)" : "@Old";
        var newType = dialect == SqlDialect.Postgres ? "CAST(@New AS jsonb)" : "@New";
        return conn.ExecuteAsync(new CommandDefinition(
            $"INSERT INTO audit_logs (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, old_value, new_value, created_at)\nVALUES (@Id, @T, @B, @Term, @User, @Action, @Entity, @EntityId, {jsonType}, {newType}, @Now)",
            new
            {
                Id = Ulid.NewUlid(now), T = scope.TenantId, B = scope.BranchId, Term = scope.TerminalId, User = scope.UserId,
                Action = action, Entity = entityType, EntityId = entityId,
                Old = oldValue is null ? null : JsonSerializer.Serialize(oldValue),
                New = newValue is null ? null : JsonSerializer.Serialize(newValue), Now = now
            }, tx, cancellationToken: ct));
    }
}
