/*
 * Serves read-only attendance reports as JSON and a monthly CSV export, each scoped to the
 * caller's tenant and branch from the authenticated principal. Daily and list reports each run one
 * query against attendance sessions, breaks or shifts. The monthly JSON and CSV endpoints share
 * BuildMonthlyAsync, which runs one grouped query per employee and then fills planned minutes,
 * leave days and absence days with further queries per employee. Every endpoint opens its own
 * connection and loads branch attendance settings only when it needs the break-tracking flag,
 * which decides whether break data appears in the response or CSV columns.
 */
using System.Text;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Attendance;

/// <summary>
/// nakit puantaj raporları (tamamı okuma, idempotent).
/// Günlük / aylık / tipli liste + Excel-açılabilir CSV. Tüm sorgular işletme
/// (tenant_id) ile izole. BreakTrackingEnabled cevapta.
/// Para birimi / ödeme / brüt-maaş yok.
/// </summary>
public static class AttendanceReportEndpoints
{
    /// <summary>
    /// Registers four GET routes: the three JSON reports need the attendance.report.view policy,
    /// while the CSV download needs attendance.export. It returns the same builder so calls can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapAttendanceReportEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/attendance/reports/daily", DailyAsync).RequireAuthorization("attendance.report.view");
        app.MapGet("/attendance/reports/monthly", MonthlyAsync).RequireAuthorization("attendance.report.view");
        app.MapGet("/attendance/reports/list", ListAsync).RequireAuthorization("attendance.report.view");
        app.MapGet("/attendance/reports/monthly.csv", MonthlyCsvAsync).RequireAuthorization("attendance.export");
        return app;
    }

    /// <summary>
    /// Returns the sessions for one work date. Norm turns a missing or whitespace-only date into
    /// null, and the date then falls back to today as seen in the TimeProvider's local time zone,
    /// not UTC.
    /// </summary>
    private static async Task<IResult> DailyAsync(string? date, System.Security.Claims.ClaimsPrincipal user,
        IDbConnectionFactory f, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        string day = Norm(date) ?? TimeZoneInfo.ConvertTime(clock.GetUtcNow(), clock.LocalTimeZone)
            .ToString("yyyy-MM-dd");
        using var conn = f.Create(); conn.Open();
        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);
        // The shift join is LEFT, so sessions without a planned shift still appear, with null
        // planned times. breakMinutes adds paid and unpaid break minutes.
        var rows = await conn.QueryAsync(new CommandDefinition(
            @"SELECT e.id AS employeeId, e.first_name || ' ' || e.last_name AS fullName, e.department AS department,
       s.clock_in_at AS clockInAt, s.clock_out_at AS clockOutAt, s.status AS status,
       s.gross_minutes AS grossMinutes, s.net_minutes AS netMinutes,
       (s.unpaid_break_minutes + s.paid_break_minutes) AS breakMinutes,
       s.late_minutes AS lateMinutes, s.early_leave_minutes AS earlyLeaveMinutes,
       s.overtime_minutes AS overtimeMinutes, s.has_anomaly AS hasAnomaly,
       es.planned_start_at AS plannedStartAt, es.planned_end_at AS plannedEndAt
  FROM attendance_sessions s
  JOIN employees e ON e.id=s.employee_id
  LEFT JOIN employee_shifts es ON es.id=s.employee_shift_id
 WHERE s.tenant_id=@T AND s.branch_id=@B AND s.work_date=@D AND s.deleted_at IS NULL
 ORDER BY e.first_name, e.last_name",
            new { T = scope.TenantId, B = scope.BranchId, D = day }, cancellationToken: ct));
        return Results.Ok(new { date = day, breakTrackingEnabled = settings.BreakTrackingEnabled, rows });
    }

    /// <summary>
    /// Validates the month before any connection is opened. A null employeeId reaches the SQL as
    /// null, so every employee in scope is returned.
    /// </summary>
    private static async Task<IResult> MonthlyAsync(string? month, string? employeeId,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, CancellationToken ct)
    {
        if (!IsMonth(month)) return Results.BadRequest(new { message = "Ay YYYY-MM biçiminde olmalıdır.", code = "INVALID_MONTH" });
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create(); conn.Open();
        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);
        var rows = await BuildMonthlyAsync(conn, scope, month!, employeeId, ct);
        return Results.Ok(new { month, breakTrackingEnabled = settings.BreakTrackingEnabled, rows });
    }

    /// <summary>
    /// The type parameter picks one SQL condition from fixed literals. Only these literal texts are
    /// inserted into the interpolated query, and caller input never is. The break and absence types
    /// use their own queries instead.
    /// </summary>
    private static async Task<IResult> ListAsync(string? type, string? from, string? to,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create(); conn.Open();
        string? filter = type switch
        {
            "late" => "s.late_minutes > 0",
            "early" => "s.early_leave_minutes > 0",
            "overtime" => "s.overtime_minutes > 0",
            "missing" => "s.status = 'MISSING_CLOCK_OUT' OR (s.status='OPEN' AND s.work_date < @To)",
            "anomaly" => "s.has_anomaly = 1",
            _ => null
        };
        // break and absence have no filter text but are valid, so only a type outside all seven
        // known values gets a 400.
        if (filter is null && type != "break" && type != "absence")
            return Results.BadRequest(new { message = "Bilinmeyen rapor tipi.", code = "INVALID_REPORT_TYPE" });

        if (type == "break")
        {
            // Voided breaks are left out. The date range is checked against the owning session's
            // work_date, not the break's own timestamps.
            var rows = await conn.QueryAsync(new CommandDefinition(
                @"SELECT b.employee_id AS employeeId, e.first_name || ' ' || e.last_name AS fullName,
       s.work_date AS workDate, b.break_type AS breakType, b.start_at AS startAt, b.end_at AS endAt, b.minutes AS minutes
  FROM attendance_breaks b
  JOIN attendance_sessions s ON s.id=b.session_id
  JOIN employees e ON e.id=b.employee_id
 WHERE b.tenant_id=@T AND b.branch_id=@B AND b.is_voided=0 AND s.work_date>=@From AND s.work_date<=@To
 ORDER BY s.work_date DESC, b.start_at",
                new { T = scope.TenantId, B = scope.BranchId, From = from, To = to }, cancellationToken: ct));
            return Results.Ok(new { type, rows });
        }

        // Devamsızlık: planlı ama oturum ve izin olmayan gün.
        if (type == "absence")
        {
            // A day counts as an absence when a non-deleted shift exists and the employee has
            // neither a non-deleted session on that date nor a leave record covering it.
            var rows = await conn.QueryAsync(new CommandDefinition(
                @"SELECT es.employee_id AS employeeId, e.first_name || ' ' || e.last_name AS fullName, es.work_date AS workDate
  FROM employee_shifts es
  JOIN employees e ON e.id=es.employee_id
 WHERE es.tenant_id=@T AND es.branch_id=@B AND es.deleted_at IS NULL
   AND es.work_date>=@From AND es.work_date<=@To
   AND NOT EXISTS (SELECT 1 FROM attendance_sessions s WHERE s.employee_id=es.employee_id AND s.work_date=es.work_date AND s.deleted_at IS NULL)
   AND NOT EXISTS (SELECT 1 FROM leave_records l WHERE l.employee_id=es.employee_id AND l.deleted_at IS NULL AND l.start_date<=es.work_date AND l.end_date>=es.work_date)
 ORDER BY es.work_date DESC",
                new { T = scope.TenantId, B = scope.BranchId, From = from, To = to }, cancellationToken: ct));
            return Results.Ok(new { type, rows });
        }

        // The filter is wrapped in parentheses so that the OR inside the missing condition cannot
        // bypass the tenant, branch, deletion and date conditions. An OPEN session counts as
        // missing only if its work date is earlier than @To.
        var rows2 = await conn.QueryAsync(new CommandDefinition(
            $@"SELECT s.employee_id AS employeeId, e.first_name || ' ' || e.last_name AS fullName, s.work_date AS workDate,
       s.clock_in_at AS clockInAt, s.clock_out_at AS clockOutAt, s.late_minutes AS lateMinutes,
       s.early_leave_minutes AS earlyLeaveMinutes, s.overtime_minutes AS overtimeMinutes,
       s.net_minutes AS netMinutes, s.status AS status
  FROM attendance_sessions s JOIN employees e ON e.id=s.employee_id
 WHERE s.tenant_id=@T AND s.branch_id=@B AND s.deleted_at IS NULL
   AND s.work_date>=@From AND s.work_date<=@To AND ({filter})
 ORDER BY s.work_date DESC, e.first_name",
            new { T = scope.TenantId, B = scope.BranchId, From = from, To = to }, cancellationToken: ct));
        return Results.Ok(new { type, rows = rows2 });
    }

    /// <summary>
    /// Builds the same monthly rows as MonthlyAsync and writes them as semicolon-separated text.
    /// The break column is present only when break tracking is on.
    /// </summary>
    private static async Task<IResult> MonthlyCsvAsync(string? month, string? employeeId,
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory f, CancellationToken ct)
    {
        if (!IsMonth(month)) return Results.BadRequest(new { message = "Ay YYYY-MM biçiminde olmalıdır.", code = "INVALID_MONTH" });
        var scope = AuthenticatedScope.From(user);
        using var conn = f.Create(); conn.Open();
        var settings = await AttendanceSettingsStore.LoadAsync(conn, null, scope.BranchId, ct);
        var rows = await BuildMonthlyAsync(conn, scope, month!, employeeId, ct);
        var sb = new StringBuilder();
        sb.Append('\ufeff'); // Excel için UTF-8 BOM
        // The header and each data row test the same flag, so column counts and order always
        // match.
        if (settings.BreakTrackingEnabled)
            sb.AppendLine("Personel;Çalışılan Gün;Planlanan (dk);Net Çalışma (dk);Mola (dk);Fazla Mesai (dk);Geç Kalma (dk);Erken Çıkış (dk);İzin (gün);Devamsızlık (gün)");
        else
            sb.AppendLine("Personel;Çalışılan Gün;Planlanan (dk);Net Çalışma (dk);Fazla Mesai (dk);Geç Kalma (dk);Erken Çıkış (dk);İzin (gün);Devamsızlık (gün)");
        foreach (var r in rows)
        {
            if (settings.BreakTrackingEnabled)
                sb.AppendLine($"{Csv(r.FullName)};{r.WorkedDays};{r.PlannedMinutes};{r.NetMinutes};{r.BreakMinutes};{r.OvertimeMinutes};{r.LateMinutes};{r.EarlyLeaveMinutes};{r.LeaveDays};{r.AbsenceDays}");
            else
                sb.AppendLine($"{Csv(r.FullName)};{r.WorkedDays};{r.PlannedMinutes};{r.NetMinutes};{r.OvertimeMinutes};{r.LateMinutes};{r.EarlyLeaveMinutes};{r.LeaveDays};{r.AbsenceDays}");
        }
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        // The download name embeds the validated month, for example puantaj-2024-02.csv.
        return Results.File(bytes, "text/csv; charset=utf-8", $"puantaj-{month}.csv");
    }

    /// <summary>
    /// Runs one aggregate query for all matching employees, then three more queries for each
    /// employee. Rows come back in first-name, last-name order with every computed field set.
    /// </summary>
    private static async Task<List<MonthlyRow>> BuildMonthlyAsync(System.Data.IDbConnection conn,
        AuthenticatedScope scope, string month, string? employeeId, CancellationToken ct)
    {
        // The bounds are YYYY-MM-DD text, and -31 sorts at or after any real day of the month. For
        // example, 2024-02-29 <= 2024-02-31, so no separate month-length check is needed for the
        // SQL ranges.
        string from = month + "-01";
        string to = month + "-31";
        // Session conditions sit in the ON clause of a LEFT JOIN, so employees with no sessions
        // still get a row, with zeros from COALESCE. WorkedDays counts distinct dates of CLOSED or
        // MANUAL sessions, so two sessions on one day count once. Employees whose branch_id is
        // null are included for every branch.
        var rows = (await conn.QueryAsync<MonthlyRow>(new CommandDefinition(
            @"SELECT e.id AS EmployeeId, e.first_name || ' ' || e.last_name AS FullName, e.department AS Department,
       COUNT(DISTINCT CASE WHEN s.status IN ('CLOSED','MANUAL') THEN s.work_date END) AS WorkedDays,
       COALESCE(SUM(s.net_minutes), 0) AS NetMinutes,
       COALESCE(SUM(s.unpaid_break_minutes + s.paid_break_minutes), 0) AS BreakMinutes,
       COALESCE(SUM(s.overtime_minutes), 0) AS OvertimeMinutes,
       COALESCE(SUM(s.late_minutes), 0) AS LateMinutes,
       COALESCE(SUM(s.early_leave_minutes), 0) AS EarlyLeaveMinutes
  FROM employees e
  LEFT JOIN attendance_sessions s
         ON s.employee_id=e.id AND s.deleted_at IS NULL AND s.work_date>=@From AND s.work_date<=@To
 WHERE e.tenant_id=@T AND e.deleted_at IS NULL AND (e.branch_id=@B OR e.branch_id IS NULL)
   AND (@Emp IS NULL OR e.id=@Emp)
 GROUP BY e.id, e.first_name, e.last_name, e.department
 ORDER BY e.first_name, e.last_name",
            new { T = scope.TenantId, B = scope.BranchId, From = from, To = to, Emp = employeeId }, cancellationToken: ct)))
            .AsList();

        // Planlanan dakika ve izin / devamsızlık günleri personel bazında hesaplanır.
        foreach (var r in rows)
        {
            // Planlı süre: plandan, mola hariç (DateTime ile).
            var shifts = await conn.QueryAsync<PlannedShiftRow>(new CommandDefinition(
                @"SELECT planned_start_at, planned_end_at, planned_break_minutes
  FROM employee_shifts
 WHERE tenant_id=@T AND employee_id=@E AND deleted_at IS NULL AND work_date>=@From AND work_date<=@To",
                new { T = scope.TenantId, E = r.EmployeeId, From = from, To = to }, cancellationToken: ct));
            // Planned minutes are summed in C# from parsed timestamps rather than in SQL.
            long planned = 0;
            foreach (var sh in shifts)
            {
                var st = DateTime.Parse(sh.planned_start_at, System.Globalization.CultureInfo.InvariantCulture);
                var en = DateTime.Parse(sh.planned_end_at, System.Globalization.CultureInfo.InvariantCulture);
                // Each shift adds its whole minutes minus its planned break. For example, 09:00 to
                // 17:30 with a 30-minute break adds 510 - 30 = 480. The cast drops any fractional
                // minute.
                planned += (long)(en - st).TotalMinutes - sh.planned_break_minutes;
            }
            r.PlannedMinutes = planned;

            // İzin günleri (ay ile kesişen gün sayımı).
            var leaves = await conn.QueryAsync<LeaveRangeRow>(new CommandDefinition(
                @"SELECT start_date, end_date
  FROM leave_records
 WHERE tenant_id=@T AND employee_id=@E AND deleted_at IS NULL AND start_date<=@To AND end_date>=@From",
                new { T = scope.TenantId, E = r.EmployeeId, From = from, To = to }, cancellationToken: ct));
            // mEnd is the real last day of the month, unlike the -31 text bound, so leave days
            // never count past the month's end.
            DateOnly mStart = DateOnly.ParseExact(from, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            DateOnly mEnd = new DateOnly(mStart.Year, mStart.Month, DateTime.DaysInMonth(mStart.Year, mStart.Month));
            long leaveDays = 0;
            foreach (var l in leaves)
            {
                var ls = DateOnly.Parse(l.start_date, System.Globalization.CultureInfo.InvariantCulture);
                var le = DateOnly.Parse(l.end_date, System.Globalization.CultureInfo.InvariantCulture);
                // Each leave range is clamped to the month before counting inclusive days. For
                // example, leave from 2024-01-28 to 2024-02-03 in month 2024-02 gives s0 = 02-01
                // and e0 = 02-03, which is 3 days. Ranges that fall outside the month give e0 < s0
                // and add nothing.
                var s0 = ls > mStart ? ls : mStart;
                var e0 = le < mEnd ? le : mEnd;
                if (e0 >= s0) leaveDays += e0.DayNumber - s0.DayNumber + 1;
            }
            r.LeaveDays = leaveDays;

            // Devamsız gün: planlı ama oturum/izin yok.
            var absences = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                @"SELECT COUNT(*) FROM employee_shifts es
 WHERE es.tenant_id=@T AND es.employee_id=@E AND es.deleted_at IS NULL
   AND es.work_date>=@From AND es.work_date<=@To
   AND NOT EXISTS (SELECT 1 FROM attendance_sessions s WHERE s.employee_id=es.employee_id AND s.work_date=es.work_date AND s.deleted_at IS NULL)
   AND NOT EXISTS (SELECT 1 FROM leave_records l WHERE l.employee_id=es.employee_id AND l.deleted_at IS NULL AND l.start_date<=es.work_date AND l.end_date>=es.work_date)",
                new { T = scope.TenantId, E = r.EmployeeId, From = from, To = to }, cancellationToken: ct));
            // This uses the same absence rule as the list report's absence query, limited to one
            // employee.
            r.AbsenceDays = absences;
        }
        return rows;
    }

    /// <summary>
    /// Semicolons become commas and line breaks become spaces, so a name can never add a column or
    /// split a CSV record. Null becomes an empty field.
    /// </summary>
    private static string Csv(string? v) => v?.Replace(";", ",").Replace("\n", " ").Replace("\r", " ") ?? "";

    /// <summary>
    /// Trims the value and turns an empty or whitespace-only string into null, so callers can use
    /// ?? for defaults.
    /// </summary>
    private static string? Norm(string? v) { string? t = v?.Trim(); return string.IsNullOrEmpty(t) ? null : t; }

    /// <summary>
    /// Accepts exactly seven characters shaped as four digits, a dash and a month from 01 to 12.
    /// For example, 2024-13 and 2024/02 are both rejected.
    /// </summary>
    private static bool IsMonth(string? v) =>
        v is { Length: 7 } && v[4] == '-' && int.TryParse(v[..4], out _) &&
        int.TryParse(v[5..], out int m) && m is >= 1 and <= 12;

    /// <summary>
    /// Dapper fills the first nine properties from the SQL aliases of the same names.
    /// PlannedMinutes, LeaveDays and AbsenceDays stay zero until the per-employee loop sets them.
    /// </summary>
    private sealed class MonthlyRow
    {
        public string EmployeeId { get; set; } = "";
        public string FullName { get; set; } = "";
        public string? Department { get; set; }
        public long WorkedDays { get; set; }
        public long PlannedMinutes { get; set; }
        public long NetMinutes { get; set; }
        public long BreakMinutes { get; set; }
        public long OvertimeMinutes { get; set; }
        public long LateMinutes { get; set; }
        public long EarlyLeaveMinutes { get; set; }
        public long LeaveDays { get; set; }
        public long AbsenceDays { get; set; }
    }

    /// <summary>
    /// The snake_case parameter names match the selected column names, which lets Dapper build
    /// these records through their constructors.
    /// </summary>
    private sealed record PlannedShiftRow(string planned_start_at, string planned_end_at, long planned_break_minutes);
    private sealed record LeaveRangeRow(string start_date, string end_date);
}
