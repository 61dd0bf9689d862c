/*
 * Exposes the caller-ID HTTP endpoints for an authenticated tenant: status and diagnostics, a
 * tenant master switch, device pairing and revocation, a simulated test call, landline USB
 * settings, per-terminal config and a Server-Sent Events stream of incoming calls. Each handler
 * first resolves tenant, user, branch or terminal from the claims through AuthenticatedScope, then
 * calls the device repository, health store, service or event bus. Status, terminal config and
 * both landline endpoints derive the landline state through LoadLandlineContextAsync. Only the
 * terminal's critical-warning path drops health reports older than ten minutes.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.CallerId;

public static class CallerIdTechnicalEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Web defaults give camelCase property names; used both for SSE event bodies and for the
    /// pairing QR payload string.
    /// </summary>
    static readonly JsonSerializerOptions SseJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Lifetime handed to the repository when a pairing code is created; the resulting expiry is
    /// echoed back to the caller.
    /// </summary>
    static readonly TimeSpan PairingTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A health report older than this is treated as absent when building critical warnings for
    /// terminals.
    /// </summary>
    static readonly TimeSpan KasaWarningFreshness = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The first seven routes need the named authorization policy; config and stream only need an
    /// authenticated user, so a plain terminal session can reach them.
    /// </summary>
    public static IEndpointRouteBuilder MapCallerIdTechnicalEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/caller-id/status", GetStatusAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPut("/caller-id/master", SetMasterAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPost("/caller-id/pairing", CreatePairingAsync).RequireAuthorization("system.diagnostics.view");
        app.MapDelete("/caller-id/devices/{deviceId}", RevokeDeviceAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPost("/caller-id/test-call", TestCallAsync).RequireAuthorization("system.diagnostics.view");
        app.MapGet("/caller-id/landline", GetLandlineAsync).RequireAuthorization("system.diagnostics.view");
        app.MapPut("/caller-id/landline", SetLandlineAsync).RequireAuthorization("system.diagnostics.view");
        app.MapGet("/caller-id/config", GetConfigAsync).RequireAuthorization();
        app.MapGet("/caller-id/stream", StreamAsync).RequireAuthorization();
        return app;
    }

    static async Task<IResult> GetStatusAsync(
        ClaimsPrincipal user, CallerIdService service, CallerIdDeviceRepository devices,
        CallerIdDeviceHealthStore health, CallerIdEventBus bus, CidshowSidecarState landlineState,
        IInstallationIdentityService identity, TimeProvider clock, IConfiguration config, CancellationToken ct)
    {
        // The tenant comes from the caller's claims, so a request can only see its own tenant's
        // devices.
        var scope = AuthenticatedScope.From(user);
        var overrideValue = await devices.GetMasterOverrideAsync(scope.TenantId, ct);
        var defaultEnabled = await service.IsRestaurantTenantAsync(scope.TenantId, ct);
        // A stored override wins over the tenant default: override null with a restaurant tenant
        // gives true, override false gives false whatever the default.
        var effective = overrideValue ?? defaultEnabled;
        // Loaded once and reused for every landline row in the device list below.
        var landline = await LoadLandlineContextAsync(scope.TenantId, devices, landlineState, identity, ct);
        var now = clock.GetUtcNow();
        var items = (await devices.ListDevicesAsync(scope.TenantId, ct))
            .Select(d =>
            {
                // Landline USB rows use landline diagnostics; inactive landline rows get an empty
                // warning list.
                if (d.DeviceKind == "landline_usb")
                {
                    // True only when the tenant's landline is bound to this installation and this
                    // row is that registered landline device.
                    var isThis = landline.IsThisInstallation && d.Id == landline.Device?.DeviceId;
                    return d with
                    {
                        Warnings = d.IsActive
                            ? CallerIdLandlineDiagnostics.Evaluate(
                                landline.Enabled, isThis, scope.TenantId, landline.Snapshot,
                                health.GetLandline(d.Id), now)
                            : [],
                    };
                }
                // The health report may be null; it is still passed to Evaluate, and
                // LastNumberlessRingAt then stays null.
                var rep = health.Get(d.Id);
                return d with
                {
                    Warnings = CallerIdDeviceDiagnostics.Evaluate(d.AppVersion, rep),
                    LastNumberlessRingAt = rep?.LastNumberlessRingAt,
                };
            })
            .ToList();
        // masterEnabled returns the raw override, so the client can tell an explicit choice from
        // following the default; the LAN port falls back to 5201.
        return Results.Ok(new
        {
            // NULL = tenant varsayılanı izleniyor;
            // gerçek değer override doluyken anlamlı.
            masterEnabled = overrideValue,
            defaultEnabled,
            effectiveEnabled = effective,
            lanPort = config.GetValue<int>("CallerId:LanPort", 5201),
            lanHost = ResolveLanHost(config),
            tenantSubscribers = bus.SubscriberCount(scope.TenantId),
            devices = items,
        });
    }

    static async Task<IResult> SetMasterAsync(
        CallerIdMasterSettingRequest request, ClaimsPrincipal user,
        CallerIdDeviceRepository devices, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Stores the requested value together with the acting user; the response just echoes the
        // request.
        await devices.SetMasterAsync(scope.TenantId, request.MasterEnabled, scope.UserId, ct);
        return Results.Ok(new { masterEnabled = request.MasterEnabled });
    }

    static async Task<IResult> CreatePairingAsync(
        ClaimsPrincipal user, CallerIdDeviceRepository devices,
        IInstallationIdentityService identity, IConfiguration config, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The pairing code is created before the installation identity is read, so it exists even
        // if the next call fails.
        var pairing = await devices.CreatePairingAsync(scope.TenantId, scope.UserId, PairingTtl, ct);
        var installation = await identity.EnsureInstallationAsync(ct);
        // Everything a device needs to reach and pair with this installation: LAN host and port,
        // the code, installation and tenant ids, and the expiry in round-trip "o" format.
        var payload = new
        {
            v = 1,
            host = ResolveLanHost(config),
            port = config.GetValue<int>("CallerId:LanPort", 5201),
            code = pairing.Code,
            installationId = installation.InstallationId,
            tenantId = scope.TenantId,
            expiresAt = pairing.ExpiresAt.ToString("o"),
        };
        // qrPayload is the payload serialized to a JSON string, suitable for encoding as a QR
        // code.
        return Results.Ok(new
        {
            pairingCode = pairing.Code,
            expiresAt = pairing.ExpiresAt.ToString("o"),
            qrPayload = JsonSerializer.Serialize(payload, SseJson),
        });
    }

    static async Task<IResult> RevokeDeviceAsync(
        string deviceId, ClaimsPrincipal user, CallerIdDeviceRepository devices, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Sabit hat USB cihazı Sabit Hat anahtarıyla yönetilir; bu uçla kaldırılamaz.
        var kind = await devices.GetActiveDeviceKindAsync(scope.TenantId, deviceId, ct);
        // Only an active landline USB device is refused with 409; any other kind, or no match,
        // falls through to revocation.
        if (kind == "landline_usb")
        {
            return Results.Conflict(new
            {
                error = "Sabit hat (USB) cihazı buradan kaldırılamaz; Sabit Hat anahtarıyla kapatın.",
                code = "LANDLINE_USE_SWITCH",
            });
        }
        // A false result, meaning nothing was removed, becomes 404 with the DEVICE_NOT_FOUND code.
        var removed = await devices.RevokeAsync(scope.TenantId, deviceId, ct);
        return removed
            ? Results.Ok(new { deviceId, removed = true })
            : Results.NotFound(new { error = "Cihaz bulunamadı veya zaten kaldırılmış.", code = "DEVICE_NOT_FOUND" });
    }

    static async Task<IResult> TestCallAsync(
        CallerIdTestCallRequest request, ClaimsPrincipal user, CallerIdService service, CancellationToken ct)
    {
        // Empty or whitespace-only numbers are rejected before any tenant lookup.
        if (string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            return Results.BadRequest(new { error = "Telefon numarası zorunludur.", code = "PHONE_REQUIRED" });
        }
        var scope = AuthenticatedScope.From(user);
        // Runs the normal incoming-call path for this tenant; the optional arguments are left null
        // and the last one tags the call as "test".
        var result = await service.ProcessIncomingCallAsync(
            scope.TenantId, request.PhoneNumber,
            null, null, null, null, ct, null, "test");
        // Any outcome other than MasterOff is reported as the master being effectively enabled.
        return Results.Ok(new
        {
            outcome = result.Outcome.ToString(),
            effectiveMasterEnabled = result.Outcome != CallerIdService.Outcome.MasterOff,
            caller = result.Dto,
        });
    }

    static async Task<IResult> GetConfigAsync(
        ClaimsPrincipal user, CallerIdService service, CallerIdDeviceRepository devices,
        CallerIdDeviceHealthStore health, CidshowSidecarState landlineState,
        IInstallationIdentityService identity, TimeProvider clock,
        IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Uses the service's effective master value rather than the raw override.
        var masterEnabled = await service.IsMasterEnabledAsync(scope.TenantId, ct);
        // The connection is opened synchronously and disposed when the handler returns.
        using var conn = factory.Create();
        conn.Open();
        // Boolean columns are read as integer expressions from the dialect, so they map onto the
        // long properties of TerminalCallerIdRow.
        var notificationExpr = dialect.BoolAsInt("caller_id_notification_enabled");
        var autoOpenExpr = dialect.BoolAsInt("caller_id_popup_auto_open_enabled");
        // The row is chosen by tenant, branch and terminal from the claims; only the first row is
        // used.
        var rows = await conn.QueryListSafeAsync<TerminalCallerIdRow>(new(
            $"""
            SELECT {notificationExpr} AS "NotificationEnabled", caller_id_presentation_mode AS "PresentationMode",
                   {autoOpenExpr} AS "PopupAutoOpenEnabled"
              FROM pos_terminal_settings
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """,
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));
        // With no settings row, defaults apply: notifications on, POPUP mode, auto-open off.
        var row = rows.Count > 0 ? rows[0] : null;
        // Master kapalıyken terminale kritik cihaz uyarısı gönderilmez.
        IReadOnlyList<string> criticalWarnings = masterEnabled
            ? await CriticalDeviceWarningsAsync(scope.TenantId, devices, health, landlineState, identity, clock, ct)
            : [];
        return Results.Ok(new
        {
            masterEnabled,
            notificationEnabled = row is null || row.NotificationEnabled != 0,
            presentationMode = row?.PresentationMode ?? "POPUP",
            popupAutoOpen = row is not null && row.PopupAutoOpenEnabled != 0,
            criticalWarnings,
        });
    }

    /// <summary>
    /// Mapping target for the terminal settings query; the flags are long because the query returns
    /// the booleans as integers.
    /// </summary>
    private sealed class TerminalCallerIdRow
    {
        public long NotificationEnabled { get; set; }
        public string? PresentationMode { get; set; }
        public long PopupAutoOpenEnabled { get; set; }
    }

    /// <summary>Terminale gösterilecek kritik cihaz uyarı kodları (güncel raporlardan, sıralı ve tekil).</summary>
    private static async Task<IReadOnlyList<string>> CriticalDeviceWarningsAsync(
        string tenantId, CallerIdDeviceRepository devices, CallerIdDeviceHealthStore health,
        CidshowSidecarState landlineState, IInstallationIdentityService identity,
        TimeProvider clock, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // Ordinal SortedSet makes the result deduplicated and sorted, so a code raised by several
        // devices appears once.
        SortedSet<string> codes = new(StringComparer.Ordinal);

        // 1) Sabit hat USB cihazı: yalnız hat etkin ve bu kasaya bağlıysa değerlendirilir.
        var landline = await LoadLandlineContextAsync(tenantId, devices, landlineState, identity, ct);
        // The landline is only judged when it is enabled and bound to this installation; otherwise
        // it adds no codes.
        if (landline.Enabled && landline.IsThisInstallation)
        {
            // Health is looked up by the registered landline device id; with no registered device
            // it stays null.
            var landlineHealth = landline.Device is null
                ? null
                : health.GetLandline(landline.Device.DeviceId);
            if (landlineHealth is not null && now - landlineHealth.ReportedAt > KasaWarningFreshness)
            {
                // Bayat rapor yok sayılır.
                landlineHealth = null;
            }

            // Both flags are passed as true because the check above already established them; a
            // stale report has been replaced by null.
            foreach (var code in CallerIdLandlineDiagnostics.Evaluate(
                true, true, tenantId, landline.Snapshot, landlineHealth, now))
            {
                if (CallerIdLandlineDiagnostics.IsCritical(code))
                {
                    codes.Add(code);
                }
            }
        }

        // 2) Diğer etkin cihazlar: yalnız güncel sağlık raporu olanlar.
        foreach (var device in await devices.ListDevicesAsync(tenantId, ct))
        {
            // Landline devices were handled above, and inactive devices never contribute warnings.
            if (device.DeviceKind == "landline_usb" || !device.IsActive)
            {
                continue;
            }
            var rep = health.Get(device.Id);
            // A report sent 11 minutes ago is skipped; one sent 9 minutes ago is evaluated.
            if (rep is null || now - rep.ReportedAt > KasaWarningFreshness)
            {
                continue;
            }
            foreach (var code in CallerIdDeviceDiagnostics.Evaluate(device.AppVersion, rep))
            {
                // Non-critical codes are dropped; only critical ones reach the terminal.
                if (CallerIdDeviceDiagnostics.IsCritical(code))
                {
                    codes.Add(code);
                }
            }
        }
        // The copy keeps the set's ordinal order.
        return codes.ToList();
    }

    /// <summary>
    /// Shared landline view: the saved setting, whether it points at this installation, the sidecar
    /// snapshot, the derived supervisor state and the registered device.
    /// </summary>
    private sealed record LandlineContext(
        bool Enabled, string? RegisteredInstallationId, bool IsThisInstallation,
        CidshowSidecarSnapshot Snapshot, string SupervisorState,
        CallerIdDeviceRepository.LandlineDeviceInfo? Device);

    static async Task<IResult> GetLandlineAsync(
        ClaimsPrincipal user, CallerIdDeviceRepository devices,
        CallerIdDeviceHealthStore health, CidshowSidecarState landlineState,
        IInstallationIdentityService identity, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var body = await BuildLandlineViewAsync(scope.TenantId, devices, health, landlineState, identity, ct);
        return Results.Ok(body);
    }

    static async Task<IResult> SetLandlineAsync(
        CallerIdLandlineSettingRequest request, ClaimsPrincipal user,
        CallerIdDeviceRepository devices, CallerIdDeviceHealthStore health,
        CidshowSidecarState landlineState, IInstallationIdentityService identity, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        string? installationId = null;
        // An installation id is only needed when enabling; disabling stores null.
        if (request.Enabled)
        {
            installationId = await landlineState.GetInstallationIdAsync(identity, ct);
            if (installationId is null)
            {
                // Kurulum kimliği okunamıyorsa hattın hangi kasaya bağlanacağı belirsizdir.
                return Results.Json(new
                {
                    error = "Kasa kurulum kimliği şu an okunamıyor; birazdan yeniden deneyin.",
                    code = "INSTALLATION_IDENTITY_UNAVAILABLE",
                }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        }
        // Persists the switch, binding the landline to this installation when enabling.
        await devices.SetLandlineAsync(scope.TenantId, request.Enabled, installationId, scope.UserId, ct);

        // Signals the sidecar state that the setting changed, then returns the same view shape as
        // GET.
        landlineState.RequestReevaluation();
        var body = await BuildLandlineViewAsync(scope.TenantId, devices, health, landlineState, identity, ct);
        return Results.Ok(body);
    }

    /// <summary>Tenant'ın sabit hat ayarı, bu kasanın kimliği ve yerel CIDShow durumundan ortak bağlamı üretir.</summary>
    private static async Task<LandlineContext> LoadLandlineContextAsync(
        string tenantId, CallerIdDeviceRepository devices,
        CidshowSidecarState landlineState, IInstallationIdentityService identity, CancellationToken ct)
    {
        var setting = await devices.GetLandlineSettingAsync(tenantId, ct);
        var thisInstallationId = await landlineState.GetInstallationIdAsync(identity, ct);
        // Both ids must be present and match exactly (ordinal); a missing id on either side means
        // not this installation.
        var isThis = setting.InstallationId is not null
            && thisInstallationId is not null
            && string.Equals(setting.InstallationId, thisInstallationId, StringComparison.Ordinal);
        var snapshot = landlineState.Snapshot;
        // When disabled, an "unsupported" snapshot state is kept and anything else becomes
        // "disabled"; when enabled, the state comes from the diagnostics using the snapshot,
        // tenant and isThis.
        var state = !setting.Enabled
            ? snapshot.State == "unsupported" ? "unsupported" : "disabled"
            : CallerIdLandlineDiagnostics.EffectiveState(snapshot, tenantId, isThis);
        // The device is looked up whenever an installation is registered, even when it is another
        // installation.
        var device = setting.InstallationId is null
            ? null
            : await devices.GetLandlineDeviceAsync(tenantId, setting.InstallationId, ct);
        return new LandlineContext(setting.Enabled, setting.InstallationId, isThis, snapshot, state, device);
    }

    /// <summary>Sabit hat uçlarının (GET ve PUT) ortak yanıt modeli.</summary>
    private static async Task<object> BuildLandlineViewAsync(
        string tenantId, CallerIdDeviceRepository devices, CallerIdDeviceHealthStore health,
        CidshowSidecarState landlineState, IInstallationIdentityService identity, CancellationToken ct)
    {
        var (enabled, registeredId, isThis, snapshot, state, device) =
            await LoadLandlineContextAsync(tenantId, devices, landlineState, identity, ct);
        // Hardware details are only shown for this installation's device; for another installation
        // they are null.
        var health2 = device is null || !isThis ? null : health.GetLandline(device.DeviceId);
        // Exit code and restart count come from this machine's sidecar, so they are hidden (null
        // and 0) unless the landline is bound here.
        return new
        {
            enabled,
            registeredInstallationId = registeredId,
            isThisInstallation = isThis,
            supervisorState = state,
            lastExitCode = isThis ? snapshot.LastExitCode : null,
            restartCount = isThis ? snapshot.RestartCount : 0,
            deviceId = device?.DeviceId,
            hardwareConnected = health2?.HardwareConnected,
            hardwareModel = health2?.HardwareModel,
            hardwareSerial = health2?.HardwareSerial,
            lineSignals = health2?.LineSignals,
            dllVersion = health2?.DllVersion,
            agentReportedAt = health2?.ReportedAt.ToString("o") ?? device?.LastSeenAt,
            lastCallAt = device?.LastCallAt,
            lastCallLine = device is null || !isThis ? null : health.GetLandlineCallLine(device.DeviceId),
        };
    }

    /// <summary>Tenant'a gelen aramaları Server-Sent Events olarak yayınlar.</summary>
    static async Task StreamAsync(HttpContext http, ClaimsPrincipal user, CallerIdEventBus bus, CancellationToken ct)
    {
        // The tenant is fixed at connect time; only that tenant's events are delivered.
        var scope = AuthenticatedScope.From(user);
        var response = http.Response;
        response.Headers.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        // Tells a reverse proxy such as nginx not to buffer, so each event reaches the client at
        // once.
        response.Headers["X-Accel-Buffering"] = "no";
        // Subscribed before anything is written; the finally block always unsubscribes, whether
        // the stream ends normally, by cancellation or by error.
        var sub = bus.Subscribe(scope.TenantId);
        try
        {
            // A line starting with a colon is an SSE comment that clients ignore; flushing it
            // sends the headers and opens the stream immediately.
            await response.WriteAsync(": caller-id stream açık\n\n", ct);
            await response.Body.FlushAsync(ct);
            // Runs until the request is cancelled or the channel is completed.
            await foreach (var evt in sub.Channel.Reader.ReadAllAsync(ct))
            {
                var json = JsonSerializer.Serialize(evt, SseJson);
                // Each event is named caller.incoming with its JSON on one data line; the blank
                // line ends the event.
                await response.WriteAsync($"event: caller.incoming\ndata: {json}\n\n", ct);
                await response.Body.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // İstemci ayrıldı.
        }
        finally
        {
            bus.Unsubscribe(sub.Id);
        }
    }

    /// <summary>QR/pairing içinde terminalin ulaşması gereken Kasa adresi.</summary>
    static string ResolveLanHost(IConfiguration config)
    {
        // A configured host always wins, trimmed of surrounding spaces.
        var configured = config["CallerId:LanHost"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }
        try
        {
            // Collects IPv4 unicast addresses from interfaces that are up and not loopback.
            var ipv4 = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                             && ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .ToList();
            var preferred = ipv4.FirstOrDefault(IsPrivate) ?? ipv4.FirstOrDefault();
            return preferred ?? "127.0.0.1";
        }
        catch
        {
            // Any failure while reading interfaces falls back to loopback instead of failing the
            // request.
            return "127.0.0.1";
        }
    }

    static bool IsPrivate(string ip)
    {
        return ip.StartsWith("192.168.", StringComparison.Ordinal)
               || ip.StartsWith("10.", StringComparison.Ordinal)
               || (ip.StartsWith("172.", StringComparison.Ordinal)
                   && int.TryParse(ip.Split('.')[1], out var second)
                   && second is >= 16 and <= 31);
    }
}
