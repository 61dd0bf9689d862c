/*
 * Exposes the HTTP routes that pair client tills with a main till, manage those paired devices and
 * relay print jobs to them. The admin routes under /technical require the diagnostics policy, and
 * each one that changes state also checks for a daily SUPER_ADMIN session. The /client routes are
 * anonymous: hello and pair answer only on the client listener's port and share one rate-limit
 * policy, while the print routes serve only callers that TerminalIdentity binds to a device. A
 * client first pairs with a one-time code, then long-polls for jobs and posts each result back
 * under the same device id.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Restaurant;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace Drabeno.LocalCore.ClientMode;

/// <summary>
/// Client kasa modu uçları.
/// Cihaz yönetimi ANA kasa uçları; `/client/*` yolları ANA kasadaki client dinleyicisine açılır.
/// Eşleşme uçları dar bir kota altındadır (brute-force koruması).
/// </summary>
public static class ClientDeviceEndpoints
{
    /// <summary>
    /// Policy name shared by the hello and pair routes, so both draw on the same limiter and code
    /// guessing stays throttled.
    /// </summary>
    public const string PairRateLimitPolicy = "client-pair";

    /// <summary>
    /// Route-level authorization only demands the diagnostics policy; the stricter daily-admin
    /// check lives inside the create-code, revoke and listener handlers.
    /// </summary>
    public static IEndpointRouteBuilder MapClientDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        // --- ANA kasa: cihaz / eşleştirme yönetimi ---
        app.MapGet("/technical/client-devices", ListAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPost("/technical/client-devices/pairing-codes", CreatePairingCodeAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPost("/technical/client-devices/{deviceId}/revoke", RevokeAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/technical/client-devices/listener", SetListenerAsync)
            .RequireAuthorization("system.diagnostics.view");

        // --- CLIENT kasa: ANA sunucunun üstündeki dinleyiciye açılır ---
        app.MapGet("/client/hello", Hello)
            .AllowAnonymous()
            .RequireRateLimiting(PairRateLimitPolicy);  // uç seviyesinde hız limiti
        app.MapPost("/client/pair", PairAsync)
            .AllowAnonymous()
            .RequireRateLimiting(PairRateLimitPolicy);
        // Print relay (client → main claim/result).
        app.MapGet("/client/print-jobs/next", NextPrintJobAsync).AllowAnonymous();
        app.MapPost("/client/print-jobs/{jobId}/result", CompletePrintJob).AllowAnonymous();

        return app;
    }

    /// <summary>
    /// Reports the listener state from configuration alongside the running state, and flags a
    /// mismatch. For example, config true with the listener started disabled gives true for the
    /// mismatch flag, meaning a restart is still pending.
    /// </summary>
    private static async Task<IResult> ListAsync(
        ClaimsPrincipal user,
        ClientDeviceService service,
        ClientListenerInfo listener,
        IConfiguration config,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var configured = config.GetValue("ClientMode:Listener:Enabled", false);
        var wantEnabled = listener.Enabled;
        var port = listener.Port;
        var fingerprint = listener.CertSha256;
        var devices = await service.ListAsync(scope.TenantId, scope.BranchId, ct);
        // The LAN host is resolved with the listener port so clients can be shown a reachable
        // address.
        var lanHost = WaiterAccessEndpointRouteBuilderExtensions.ResolveLanHost(config, listener.Port);
        return Results.Ok(new ClientDeviceListResponse(wantEnabled, port, fingerprint, devices, configured, configured != listener.Enabled, lanHost));
    }

    /// <summary>
    /// Persists only the wanted state to an override file; the running listener is left as it is,
    /// so the response compares the request with the live state to say whether a restart is needed.
    /// </summary>
    private static async Task<IResult> SetListenerAsync(
        ClientListenerToggleRequest request,
        ClaimsPrincipal user,
        ClientListenerInfo listener,
        IConfiguration config,
        IAppDataPaths paths,
        CancellationToken ct)
    {
        // Güvenilen dinleyiciyi açmak/kapatmak en yüksek yetki (günlük SUPER_ADMIN); kalıcı ve geri alınabilir.
        if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
        // Creating an existing directory is a no-op, so repeated toggles keep working.
        Directory.CreateDirectory(paths.ConfigDirectory);
        var overridePath = Path.Combine(paths.ConfigDirectory, "clientmode.override.json");
        var json = JsonSerializer.Serialize(
            new { ClientMode = new { Listener = new { Enabled = request.Enabled } } },
            new JsonSerializerOptions { WriteIndented = true });
        // Writing to a temporary file and then moving it over the target means a reader never sees
        // a half-written override file.
        var temp = overridePath + ".tmp";
        await File.WriteAllTextAsync(temp, json, ct);
        File.Move(temp, overridePath, overwrite: true);
        return Results.Ok(new
        {
            requestedEnabled = request.Enabled,
            effectiveEnabled = listener.Enabled,
            restartRequired = request.Enabled != listener.Enabled,
            port = listener.Port,
        });
    }

    /// <summary>
    /// Checks run in order: daily admin first, then listener enabled, then the service, so no code
    /// is issued that no client could use.
    /// </summary>
    private static async Task<IResult> CreatePairingCodeAsync(
        ClientPairingCodeRequest request,
        ClaimsPrincipal user,
        ClientDeviceService service,
        ClientListenerInfo listener,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
        if (!listener.Enabled)
        {
            // Listener kapalıyken eşleştirme kodu üretmek anlamsız.
            return Error(StatusCodes.Status409Conflict, "CLIENT_LISTENER_DISABLED",
                "Client kasa bağlantısı bu kasada kapalı. Açmak için ClientMode:Listener:Enabled ayarını etkinleştirip servisi yeniden başlatın.");
        }
        var scope = AuthenticatedScope.From(user);
        var result = await service.CreatePairingCodeAsync(
            scope.TenantId, scope.BranchId, scope.UserId,
            request?.TerminalId, request?.Name, ct);
        if (!result.Ok)
            return Error(StatusCodes.Status422UnprocessableEntity, result.ErrorCode, result.ErrorMessage);
        return Results.Ok(new ClientPairingCodeResponse(
            result.Code!, result.ExpiresAt.ToUniversalTime().ToString("O"),
            listener.Port, listener.CertSha256));
    }

    private static async Task<IResult> RevokeAsync(
        string deviceId,
        ClaimsPrincipal user,
        ClientDeviceService service,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user)) return DailySuperAdminRequired();
        var scope = AuthenticatedScope.From(user);
        var revoked = await service.RevokeAsync(scope.TenantId, scope.BranchId, deviceId, ct);
        // Unknown and already-revoked devices both map to 404, because the service reports only
        // true or false.
        return revoked ? Results.NoContent() : Error(StatusCodes.Status404NotFound, "CLIENT_DEVICE_NOT_FOUND",
            "Eşleşme bulunamadı ya da zaten iptal edilmiş.");
    }

    private static IResult Hello(HttpContext http, ClientListenerInfo listener)
    {
        // Bu uç yalnızca client dinleyicisinden yanıt verir; diğer portlarda bulunamaz.
        if (!OnClientListener(http, listener)) return Results.NotFound();
        return Results.Ok(new ClientHelloResponse("drabeno-pos", ServerVersion(), PairingAvailable: true));
    }

    private static async Task<IResult> PairAsync(
        ClientPairRequest request,
        HttpContext http,
        ClientDeviceService service,
        ClientListenerInfo listener,
        CancellationToken ct)
    {
        if (!OnClientListener(http, listener)) return Results.NotFound();
        if (request == null) return InvalidCode();
        // The remote address is passed as text, or as null when the connection has none.
        var result = await service.PairAsync(request, http.Connection.RemoteIpAddress?.ToString(), ct);
        // Every pairing failure yields the same 400 response, so callers cannot tell a wrong code
        // from an expired one.
        if (result == null) return InvalidCode();   // kod yok/süresi dolmuş/yanlış — ayrım sızdırılmaz
        return Results.Ok(new ClientPairResponse(
            result.DeviceId, result.DeviceSecret, result.TerminalId, result.TerminalName,
            result.BranchName, result.TenantName, ServerVersion()));
    }

    private static async Task<IResult> NextPrintJobAsync(
        int? waitSeconds,
        HttpContext http,
        ClientPrintRelay relay,
        CancellationToken ct)
    {
        var binding = TerminalIdentity.GetBinding(http);
        if (binding == null)
            return Results.NotFound();

        // Long-poll wait defaults to 25 seconds and is clamped to 0..30; for example, 45 becomes
        // 30 and -5 becomes 0, which returns at once when no job is queued.
        var wait = TimeSpan.FromSeconds(
            Math.Clamp(waitSeconds ?? 25, 0, 30));
        // Jobs are dequeued per device id, so a client only receives its own jobs; null after the
        // wait becomes 204.
        var job = await relay.DequeueAsync(binding.DeviceId, wait, ct);
        if (job == null)
            return Results.NoContent();

        var cfg = job.Config;
        return Results.Ok(new ClientPrintJobResponse(
            job.JobId,
            cfg.ConnectionType.ToString(),
            cfg.WindowsPrinterName,
            cfg.UsbVendorId,
            cfg.UsbProductId,
            cfg.UsbInterface,
            cfg.UsbEndpoint,
            cfg.ConnectTimeoutMs,
            cfg.PrintTimeoutMs,
            Convert.ToBase64String(job.Data)));
    }

    private static IResult CompletePrintJob(
        string jobId,
        ClientPrintResultRequest request,
        HttpContext http,
        ClientPrintRelay relay)
    {
        var binding = TerminalIdentity.GetBinding(http);
        if (binding == null)
            return Results.NotFound();

        PrinterError? error = null;
        // Error details are built only for failures; a successful result passes a null error to
        // the relay.
        if (!request.Ok)
        {
            // An unrecognized or missing error kind falls back to Unknown instead of rejecting the
            // report.
            var kind = Enum.TryParse<PrinterErrorKind>(
                request.ErrorKind,
                ignoreCase: true,
                out var parsed)
                ? parsed
                : PrinterErrorKind.Unknown;
            // Client-supplied text is clipped to fixed lengths, and blank values fall back to
            // defaults; for example, a 70-character error code is cut to 64.
            error = new PrinterError(
                kind,
                Clip(request.ErrorCode, 64) ?? "CLIENT_PRINT_FAILED",
                Clip(request.UserMessage, 300) ?? "Yazıcıya gönderilemedi.",
                Clip(request.TechnicalDetail, 500) ?? string.Empty,
                request.Retryable);
        }

        // A false return from the relay means it will not accept this result for the device and
        // job pair, so the client gets 410 Gone.
        if (!relay.Complete(
                binding.DeviceId,
                jobId,
                request.Ok,
                request.PhysicallyConfirmed,
                error))
        {
            return Results.StatusCode(StatusCodes.Status410Gone);
        }

        return Results.NoContent();
    }

    /// <summary>
    /// Whitespace-only input returns null so that callers' ?? defaults apply.
    /// </summary>
    private static string? Clip(string? value, int max)
        => string.IsNullOrWhiteSpace(value) ? null
            : value.Length <= max ? value : value[..max];

    /// <summary>
    /// The port check needs the listener enabled as well; while it is off, the client routes that
    /// use this check always answer 404.
    /// </summary>
    private static bool OnClientListener(HttpContext http, ClientListenerInfo listener)
        => listener.Enabled && http.Connection.LocalPort == listener.Port;

    private static IResult InvalidCode()
        => Error(StatusCodes.Status400BadRequest, "CLIENT_PAIR_INVALID_CODE",
            "Eşleştirme kodu geçersiz ya da süresi dolmuş. Ana kasadan yeni kod alın.");

    /// <summary>Backend build sürümü.</summary>
    internal static string ServerVersion()
    {
        // Prefers the informational version, then the assembly version, then "0.0.0".
        var v = typeof(ClientDeviceEndpoints).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return v ?? typeof(ClientDeviceEndpoints).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Requires both the daily_admin authentication-method claim and a SUPER_ADMIN role claim;
    /// either one alone is refused.
    /// </summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user)
        => user.FindFirstValue("amr") == "daily_admin"
           && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    private static IResult DailySuperAdminRequired()
        => Error(StatusCodes.Status403Forbidden, "DAILY_SUPER_ADMIN_REQUIRED",
            "Bu işlem yalnızca günlük yönetici şifresiyle açılmış oturumda kullanılabilir. " +
            "Lütfen günlük yönetici şifresiyle giriş yapın.");

    /// <summary>
    /// Every error body carries a machine code beside the user-facing message.
    /// </summary>
    private static IResult Error(int status, string code, string message)
        => Results.Json(new { message, code }, statusCode: status);
}
