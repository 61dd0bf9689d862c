/*
 * Exposes attendance operations for a PIN-based kiosk over HTTP. Five POST routes cover
 * identifying an employee by PIN, clocking in and out, and starting and ending a break; a sixth
 * route, a GET, returns an employee's status. Each handler builds an AuthenticatedScope from the
 * request's claims principal, passes it to AttendanceService with the request body or route value,
 * and turns the returned AttendanceResult into an HTTP response through ToHttp. The handlers keep
 * no state of their own.
 */
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Attendance;

/// <summary>Kiosk PIN tabanlı mesai endpoint'leri (bkz.
/// <see cref="AttendanceKioskEndpoints.MapAttendanceKioskEndpoints"/>).</summary>
public static class AttendanceKioskEndpoints
{
    /// <summary>Tüm Attendance kiosk endpoint'lerini router'a ekler.</summary>
    public static IEndpointRouteBuilder MapAttendanceKioskEndpoints(this IEndpointRouteBuilder app)
    {
        // The five kiosk POST routes all require the same "attendance.kiosk.use" policy, so a
        // caller allowed one kiosk action is allowed all of them.
        app.MapPost("/attendance/pin/identify", IdentifyAsync)
            .RequireAuthorization("attendance.kiosk.use");

        app.MapPost("/attendance/clock-in", ClockInAsync)
            .RequireAuthorization("attendance.kiosk.use");

        app.MapPost("/attendance/clock-out", ClockOutAsync)
            .RequireAuthorization("attendance.kiosk.use");

        app.MapPost("/attendance/break/start", BreakStartAsync)
            .RequireAuthorization("attendance.kiosk.use");

        app.MapPost("/attendance/break/end", BreakEndAsync)
            .RequireAuthorization("attendance.kiosk.use");

        // This route uses a separate "attendance.view" policy, so a status reader does not need
        // kiosk permission, and a kiosk caller needs this policy as well.
        app.MapGet("/attendance/status/{employeeId}", StatusAsync)
            .RequireAuthorization("attendance.view");

        // Returns the same builder so that callers can chain further mappings.
        return app;
    }

    /// <summary>PIN identify — kiosk'tan gelen PIN bilgisiyle çalışan arar.</summary>
    private static async Task<IResult> IdentifyAsync(
        IdentifyRequest req,
        System.Security.Claims.ClaimsPrincipal user,
        AttendanceService svc,
        CancellationToken ct)
    {
        // The scope is rebuilt from the authenticated user on every request, and the PIN is passed
        // to the service exactly as it arrived.
        var r = await svc.IdentifyAsync(AuthenticatedScope.From(user), req.Pin, ct);
        // ToHttp maps Ok to 200 with the result data. ValidationError and Disabled both become
        // 400, NotFound becomes 404, Conflict becomes 409 and Throttled becomes 429; each of these
        // carries the result's message and code. Any other kind produces a generic problem
        // response.
        return ToHttp(r);
    }

    /// <summary>Mesai başlangıcı (PIN ile).</summary>
    private static async Task<IResult> ClockInAsync(
        ClockRequest req,
        System.Security.Claims.ClaimsPrincipal user,
        AttendanceService svc,
        CancellationToken ct)
    {
        var r = await svc.ClockInAsync(AuthenticatedScope.From(user), req, ct);
        return ToHttp(r);
    }

    /// <summary>Mesai bitişi (PIN ile).</summary>
    private static async Task<IResult> ClockOutAsync(
        ClockRequest req,
        System.Security.Claims.ClaimsPrincipal user,
        AttendanceService svc,
        CancellationToken ct)
    {
        var r = await svc.ClockOutAsync(AuthenticatedScope.From(user), req, ct);
        return ToHttp(r);
    }

    /// <summary>
    /// Break start and break end take the same ClockRequest body as clock-in and clock-out.
    /// </summary>
    private static async Task<IResult> BreakStartAsync(
        ClockRequest req,
        System.Security.Claims.ClaimsPrincipal user,
        AttendanceService svc,
        CancellationToken ct)
    {
        var r = await svc.BreakStartAsync(AuthenticatedScope.From(user), req, ct);
        return ToHttp(r);
    }

    private static async Task<IResult> BreakEndAsync(
        ClockRequest req,
        System.Security.Claims.ClaimsPrincipal user,
        AttendanceService svc,
        CancellationToken ct)
    {
        var r = await svc.BreakEndAsync(AuthenticatedScope.From(user), req, ct);
        return ToHttp(r);
    }

    /// <summary>EmployeeId ile durum sorgusu.</summary>
    private static async Task<IResult> StatusAsync(
        string employeeId,
        System.Security.Claims.ClaimsPrincipal user,
        AttendanceService svc,
        CancellationToken ct)
    {
        // employeeId is taken unchanged from the route segment as a string and is not checked
        // here.
        var r = await svc.GetStatusByEmployeeAsync(AuthenticatedScope.From(user), employeeId, ct);
        return ToHttp(r);
    }

    /// <summary>AttendanceResult → HTTP IResult map'leyicisi.</summary>
    /// <param name="r">Servis dönüş sonucu.</param>
    internal static IResult ToHttp(AttendanceResult r) => r.Kind switch
    {
        AttendanceResultKind.Ok => Results.Ok(r.Data),
        AttendanceResultKind.ValidationError => Results.BadRequest(new { message = r.Message, code = r.Code }),
        AttendanceResultKind.Disabled => Results.BadRequest(new { message = r.Message, code = r.Code }),
        AttendanceResultKind.NotFound => Results.NotFound(new { message = r.Message, code = r.Code }),
        AttendanceResultKind.Conflict => Results.Conflict(new { message = r.Message, code = r.Code }),
        AttendanceResultKind.Throttled => Results.Json(new { message = r.Message, code = r.Code }, statusCode: 429),
        _ => Results.Problem("Bilinmeyen sonuç.")
    };

    /// <summary>POST /attendance/pin/identify body.</summary>
    /// <param name="Pin">Kiosk PIN'i.</param>
    public sealed record IdentifyRequest(string Pin);
}
