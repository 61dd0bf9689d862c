/*
 * Exposes three anonymous, rate-limited POST routes for LAN caller-ID devices: pairing, call
 * events and heartbeats. Pairing trades a code for device credentials through the repository,
 * while the event and heartbeat routes authenticate the deviceId and token carried in the request
 * body and answer 401 when that fails. Authenticated events go to CallerIdService with the
 * connection's remote IP and, for landline devices, a shortened line value. Heartbeats refresh the
 * last-seen record, store health data per device kind and return the tenant's master switch.
 */
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// LAN'daki Android ve sabit hat CID cihaz uçları — gövde tabanlı cihaz doğrulaması (deviceId + token).
/// Grup anonim erişimlidir ve <see cref="RateLimitPolicy"/> oran sınırına tabidir.
/// </summary>
public static class CallerIdLanEndpointRouteBuilderExtensions
{
    /// <summary>Cihaz uçlarına uygulanan oran sınırı politikasının adı.</summary>
    public const string RateLimitPolicy = "caller-id-device";

    public static IEndpointRouteBuilder MapCallerIdLanEndpoints(this IEndpointRouteBuilder app)
    {
        // All three routes share this group, so the anonymous access and the rate-limit policy
        // apply to each one; device identity is checked inside the handlers instead.
        var grp = app.MapGroup("/caller-id/device")
            .AllowAnonymous()
            .RequireRateLimiting(RateLimitPolicy);

        grp.MapPost("/pair", PairAsync);
        grp.MapPost("/event", EventAsync);
        grp.MapPost("/heartbeat", HeartbeatAsync);
        return app;
    }

    private static async Task<IResult> PairAsync(
        CallerIdPairRequest request,
        CallerIdDeviceRepository devices,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("CallerId");
        if (string.IsNullOrWhiteSpace(request.PairingCode))
            return TypedResults.BadRequest(new { error = "Eşleştirme kodu zorunludur.", code = "PAIRING_CODE_REQUIRED" });

        // The repository decides whether the code is valid, and a failed result carries only an
        // error code.
        var fp = await devices.ConsumePairingAsync(request, ct);
        if (!fp.Success)
        {
            logger.LogWarning("CallerId.AuthenticationFailed (pairing) reason={Reason}", fp.Error);
            // Only PAIRING_CODE_INVALID maps to 404; every other pairing error becomes 409.
            return fp.Error == "PAIRING_CODE_INVALID"
                ? TypedResults.NotFound(new { error = "Eşleştirme kodu geçersiz.", code = fp.Error })
                : TypedResults.Conflict(new { error = "Eşleştirme kodu geçersiz veya süresi dolmuş.", code = fp.Error });
        }

        logger.LogInformation("CallerId.DevicePaired tenant={TenantId} device={DeviceId}", fp.TenantId, fp.DeviceId);
        return TypedResults.Ok(new CallerIdPairResponse(fp.DeviceId, fp.DeviceToken, fp.TenantId));
    }

    private static async Task<IResult> EventAsync(
        CallerIdEventRequest request,
        HttpContext http,
        CallerIdDeviceRepository devices,
        CallerIdService service,
        CallerIdDeviceHealthStore health,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger("CallerId");
        var auth = await devices.AuthenticateAsync(request.DeviceId, request.Token, ct);
        if (auth is null)
        {
            logger.LogWarning("CallerId.AuthenticationFailed (event) device={DeviceId}", request.DeviceId);
            return TypedResults.Json(new { error = "Cihaz doğrulanamadı.", code = "DEVICE_UNAUTHORIZED" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        // Bağlantının uzak IP'si — X-Forwarded-For başlığına bakılmaz.
        var reportedIp = http.Connection.RemoteIpAddress?.ToString();

        // Hat bilgisi yalnız sabit hat cihazlarında kullanılır.
        var line = auth.IsLandline ? TrimLine(request.Line) : null;
        // The source label is chosen from the authenticated device kind, not from anything the
        // request body claims.
        var outcome = await service.ProcessIncomingCallAsync(
            auth.TenantId, request.PhoneNumberRaw, request.EventId, request.OccurredAt,
            auth.DeviceId, reportedIp, ct, line, auth.IsLandline ? "landline_usb" : "android");

        // The landline's line is recorded only when the event was actually published, so
        // duplicates and other outcomes leave the line health untouched.
        if (auth.IsLandline && outcome.Outcome == CallerIdService.Outcome.Published)
            health.RecordLandlineCallLine(auth.DeviceId, line);
        // The flags are derived from the outcome, so isDuplicate and published are never both
        // true.
        return TypedResults.Ok(new
        {
            outcome = outcome.Outcome.ToString(),
            isDuplicate = outcome.Outcome == CallerIdService.Outcome.Duplicate,
            published = outcome.Outcome == CallerIdService.Outcome.Published,
        });
    }

    private static async Task<IResult> HeartbeatAsync(
        CallerIdHeartbeatRequest request,
        HttpContext http,
        CallerIdDeviceRepository devices,
        CallerIdDeviceHealthStore health,
        CallerIdService service,
        TimeProvider clock,
        CancellationToken ct)
    {
        var auth = await devices.AuthenticateAsync(request.DeviceId, request.Token, ct);
        if (auth is null)
        {
            return TypedResults.Json(new { error = "Cihaz doğrulanamadı.", code = "DEVICE_UNAUTHORIZED" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var reportedIp = http.Connection.RemoteIpAddress?.ToString();
        // Last-seen is refreshed before health is stored, even when no hardware data is reported.
        await devices.TouchSeenAsync(auth.DeviceId, reportedIp, request.AppVersion, ct);

        // Cihaz başına sağlık kaydı (bkz. CallerIdDeviceHealthStore) — sabit hat ve Android ayrı raporlanır.
        if (auth.IsLandline)
        {
            // Device strings are cut to fixed lengths and at most 8 line signals are kept; an
            // empty signal array is stored as null.
            health.RecordLandline(auth.DeviceId, new CallerIdLandlineHealthReport(
                request.HardwareConnected,
                Truncate(request.HardwareModel, 60),
                Truncate(request.HardwareSerial, 60),
                request.LineSignals is { Length: > 0 } ? request.LineSignals.Take(8).ToArray() : null,
                Truncate(request.DllVersion, 40),
                clock.GetUtcNow()));
        }
        else
        {
            health.Record(auth.DeviceId, new CallerIdDeviceHealthReport(
                request.CallLogPermission, request.ScreeningRole, request.BatteryOptimizationExempt,
                request.LastNumberlessRingAt, clock.GetUtcNow()));
        }

        // The response carries the tenant's master switch, so every heartbeat reports its current
        // state back to the device.
        var masterEnabled = await service.IsMasterEnabledAsync(auth.TenantId, ct);
        return TypedResults.Ok(new { deviceOk = true, masterEnabled });
    }

    private static string? TrimLine(string? line)
        => Truncate(line, 8);

    /// <summary>
    /// Null or whitespace input gives null. Otherwise the value is cut to max first and then
    /// trimmed: "ABCDEFGHIJ" with max 8 gives "ABCDEFGH", while "  ab  " is not cut and becomes
    /// "ab".
    /// </summary>
    private static string? Truncate(string? v, int max)
        => string.IsNullOrWhiteSpace(v) ? null : (v.Length > max ? v[..max] : v).Trim();
}
