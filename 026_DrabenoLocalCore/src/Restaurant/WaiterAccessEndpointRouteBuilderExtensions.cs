/*
 * Maps the endpoints that read and change how waiter tablets reach the register: LAN on or off,
 * plain HTTP or HTTPS, remote access on or off, and which remote path (tunnel or cloud) is used.
 * Every PUT handler first requires a daily super-admin session. It then checks its preconditions
 * and writes the new value into waiter.override.json through PersistWaiterKeyAsync. Next it
 * inserts an audit row holding the old and new value, and finally answers with BuildStatus. Each
 * handler passes its requested value to BuildStatus as an override, so the reply shows the new
 * setting whether or not the configuration has reloaded the file yet.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Text.Json.Nodes;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Bridge;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Garson iPad erişim yönetimi — <c>system.diagnostics.view</c> yetkisi.
///
/// <para>
/// Garson LAN'ı (<c>/garson</c>) ayrı bir gönderim yoludur. <b>Açık ağ</b> düz HTTP,
/// <b>Şifreli bağlantı</b> HTTPS ile çalışır. Uzak erişim (tünel / firma adresi)
/// ayrıca açılıp kapatılır. Ayarlar <c>config/waiter.override.json</c>'a yazılır.
/// </para>
/// </summary>
public static class WaiterAccessEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Audit action names, each written to audit_logs.action by exactly one PUT handler.
    /// </summary>
    public const string MasterAuditAction = "waiter_access.master.update";
    public const string TlsAuditAction = "waiter_access.tls.update";
    public const string RemoteAuditAction = "waiter_access.remote.update";
    public const string RemotePathAuditAction = "waiter_access.remote_path.update";

    /// <summary>
    /// All five routes share the same authorization policy, but only the GET is fully covered by
    /// it. Each PUT also checks for a daily super-admin session in the handler, so the policy alone
    /// is not enough to change anything.
    /// </summary>
    public static IEndpointRouteBuilder MapWaiterAccessEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/waiter-access/status", GetStatus)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/waiter-access/master", SetMaster)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/waiter-access/tls", SetTlsAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/waiter-access/remote", SetRemoteAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/waiter-access/remote-path", SetRemotePathAsync)
            .RequireAuthorization("system.diagnostics.view");
        return app;
    }

    private static async Task<IResult> GetStatus(
        IConfiguration config,
        WaiterLanRuntimeInfo runtime,
        BridgeRemoteResolver remote,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        // The tunnel and cloud routes are resolved fresh on every call, so the reported remote
        // availability reflects the current state rather than the state at startup.
        var routes = await remote.ResolveRoutesAsync(ct);
        return Results.Ok(BuildStatus(config, runtime, routes, bridge: bridgeState.Snapshot()));
    }

    private static async Task<IResult> SetMaster(
        WaiterAccessMasterRequest request,
        ClaimsPrincipal user,
        IConfiguration config,
        WaiterLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        // The check runs before anything is read or written, so a rejected caller leaves both the
        // override file and the audit log untouched.
        if (!IsDailySuperAdmin(user))
        {
            return Results.Json(
                new
                {
                    message = "Garson ağ erişimi yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
                    code = "DAILY_SUPER_ADMIN_REQUIRED",
                },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // The old value is read before the file is written and becomes the audit "old" value; a
        // missing key counts as false.
        var previous = config.GetValue("Waiter:LanEnabled", false);
        // The file is written before the audit insert, so if the insert throws, the new setting is
        // already stored without an audit row.
        await PersistWaiterKeyAsync(paths, "LanEnabled", request.Enabled, ct);

        var now = clock.GetUtcNow();
        var scope = AuthenticatedScope.From(user);
        // A connection is created and opened for this single insert and disposed when the using
        // block ends.
        using (var conn = factory.Create())
        {
            conn.Open();
            await InsertAuditAsync(
                conn,
                dialect,
                scope,
                MasterAuditAction,
                new { enabled = previous },
                new { enabled = request.Enabled },
                now,
                ct);
        }

        var routes = await remote.ResolveRoutesAsync(ct);
        // The requested value overrides Waiter:LanEnabled in the reply, so configuredEnabled and
        // requiresRestart are computed from the new setting.
        return Results.Ok(BuildStatus(config, runtime, routes, configuredEnabledOverride: request.Enabled, bridge: bridgeState.Snapshot()));
    }

    private static async Task<IResult> SetRemoteAsync(
        WaiterAccessRemoteRequest request,
        ClaimsPrincipal user,
        IConfiguration config,
        WaiterLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return Results.Json(
                new
                {
                    message = "Garson uzak erişimi yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
                    code = "DAILY_SUPER_ADMIN_REQUIRED",
                },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // Routes are resolved first because turning remote access on is refused when the currently
        // configured remote path has no usable route. Turning it off is never blocked by this
        // check.
        var routes = await remote.ResolveRoutesAsync(ct);
        var target = routes.ForWaiter(WaiterSurface.RemotePath(config));
        if (request.Enabled && !target.Available)
        {
            return Results.Json(
                new
                {
                    message = "Garson uzak erişimi için bulut bağlantısı (firma adresi) ya da Patron tüneli gerekli (Teknik Servis → Bulut / Patron Uygulaması).",
                    code = "PATRON_TUNNEL_REQUIRED",
                },
                statusCode: StatusCodes.Status409Conflict);
        }

        // The audit "old" value comes from the configuration as loaded, read before the new value
        // is persisted.
        var previous = WaiterSurface.IsRemoteEnabled(config);
        await PersistWaiterKeyAsync(paths, "RemoteEnabled", request.Enabled, ct);

        var now = clock.GetUtcNow();
        var scope = AuthenticatedScope.From(user);
        using (var conn = factory.Create())
        {
            conn.Open();
            await InsertAuditAsync(
                conn,
                dialect,
                scope,
                RemoteAuditAction,
                new { enabled = previous },
                new { enabled = request.Enabled },
                now,
                ct);
        }

        // The same routes resolved for the availability check are reused in the reply instead of
        // being resolved a second time.
        var snapshot = bridgeState.Snapshot();
        return Results.Ok(BuildStatus(
            config,
            runtime,
            routes,
            configuredRemoteOverride: request.Enabled,
            bridge: snapshot));
    }

    /// <summary>Garson uzak erişim yolunu (tünel / firma adresi) değiştirir.</summary>
    private static async Task<IResult> SetRemotePathAsync(
        WaiterAccessRemotePathRequest request,
        ClaimsPrincipal user,
        IConfiguration config,
        WaiterLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        IWaiterCloudProbe probe,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return Results.Json(
                new
                {
                    message = "Garson bağlantı yolu yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
                    code = "DAILY_SUPER_ADMIN_REQUIRED",
                },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // Normalize returns null for input it does not accept, which ends the request with 400
        // before any route lookup or write.
        var path = WaiterRemotePath.Normalize(request.Path);
        if (path is null)
        {
            return Results.Json(
                new { message = "Geçersiz bağlantı yolu.", code = "INVALID_REMOTE_PATH" },
                statusCode: StatusCodes.Status400BadRequest);
        }

        var routes = await remote.ResolveRoutesAsync(ct);
        // The tunnel path is accepted only while a tunnel base URL is resolved; otherwise the
        // request returns 409 and nothing is stored.
        if (path == "tunnel" && routes.TunnelBaseUrl is null)
        {
            return Results.Json(
                new
                {
                    message = "Patron tüneli etkin değil. Önce tüneli kurun ya da yeniden açın.",
                    code = "TUNNEL_NOT_ACTIVE",
                },
                statusCode: StatusCodes.Status409Conflict);
        }

        // The cloud path must pass three checks in order: a cloud base URL exists, the bridge is
        // connected, and the probe reaches the register through that URL. The probe runs only when
        // the first two checks pass, and any failure returns 409 without changing the stored path.
        if (path == "cloud")
        {
            if (routes.CloudBaseUrl is null)
            {
                return Results.Json(
                    new
                    {
                        message = "Firma adresi ya da bulut bağlantısı yok. Önce firma adresini atayın.",
                        code = "CLOUD_PATH_UNAVAILABLE",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            if (!bridgeState.IsConnected)
            {
                return Results.Json(
                    new
                    {
                        message = "Köprü bağlı değil. Önce \"İkisi açık\" seçin, köprü bağlanınca yeniden deneyin.",
                        code = "BRIDGE_NOT_CONNECTED",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }

            // The probe's error text is placed inside the user-facing message, so the admin sees
            // why the cloud address could not reach the register.
            var (probeOk, probeError) = await probe.ProbeAsync(routes.CloudBaseUrl, ct);
            if (!probeOk)
            {
                return Results.Json(
                    new
                    {
                        message = "Firma adresinden kasaya ulaşılamadı (" + probeError + "). Tünel açık bırakıldı.",
                        code = "CLOUD_PROBE_FAILED",
                    },
                    statusCode: StatusCodes.Status409Conflict);
            }
        }

        // A normalized path other than "tunnel" or "cloud" skips every route check above and goes
        // straight to persistence.
        var previous = WaiterSurface.RemotePath(config);
        // The path is stored as a JSON string through JsonNode's implicit conversion; the boolean
        // handlers store JSON booleans the same way.
        await PersistWaiterKeyAsync(paths, "RemotePath", path, ct);

        var now = clock.GetUtcNow();
        var scope = AuthenticatedScope.From(user);
        using (var conn = factory.Create())
        {
            conn.Open();
            await InsertAuditAsync(
                conn,
                dialect,
                scope,
                RemotePathAuditAction,
                new { value = previous },
                new { value = path },
                now,
                ct);
        }

        var snapshot = bridgeState.Snapshot();
        return Results.Ok(BuildStatus(
            config, runtime, routes, configuredRemotePathOverride: path, bridge: snapshot));
    }

    private static async Task<IResult> SetTlsAsync(
        WaiterAccessTlsRequest request,
        ClaimsPrincipal user,
        IConfiguration config,
        WaiterLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
        {
            return Results.Json(
                new
                {
                    message = "Garson bağlantı modu yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir. Lütfen günlük yönetici şifresiyle giriş yapın.",
                    code = "DAILY_SUPER_ADMIN_REQUIRED",
                },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // Old TLS value for the audit row, taken from the loaded configuration and defaulting to
        // true.
        var previous = ConfiguredTlsEnabled(config);
        await PersistWaiterKeyAsync(paths, "Tls:Enabled", request.Enabled, ct);

        var now = clock.GetUtcNow();
        var scope = AuthenticatedScope.From(user);
        using (var conn = factory.Create())
        {
            conn.Open();
            await InsertAuditAsync(
                conn,
                dialect,
                scope,
                TlsAuditAction,
                new { tlsEnabled = previous },
                new { tlsEnabled = request.Enabled },
                now,
                ct);
        }

        // Routes are resolved after the write, only for the reply; the TLS change does not affect
        // the remote targets.
        var routes = await remote.ResolveRoutesAsync(ct);
        return Results.Ok(BuildStatus(
            config,
            runtime,
            routes,
            configuredTlsOverride: request.Enabled,
            bridge: bridgeState.Snapshot()));
    }

    /// <summary>Durum görünümü: yapılandırılan ayarlar ile çalışan durumu karşılaştırır.</summary>
    private static WaiterAccessStatus BuildStatus(
        IConfiguration config,
        WaiterLanRuntimeInfo runtime,
        BridgeRemoteRoutes routes,
        bool? configuredEnabledOverride = null,
        bool? configuredTlsOverride = null,
        bool? configuredRemoteOverride = null,
        string? configuredRemotePathOverride = null,
        BridgeStatus? bridge = null)
    {
        // The remote path override is applied before the target lookup, so remoteTarget and
        // remoteUrl describe the newly chosen path rather than the stored one.
        var remotePath = configuredRemotePathOverride ?? WaiterSurface.RemotePath(config);
        var remoteTarget = routes.ForWaiter(remotePath);
        var configuredEnabled = configuredEnabledOverride
            ?? config.GetValue("Waiter:LanEnabled", false);
        var configuredTls = configuredTlsOverride ?? ConfiguredTlsEnabled(config);
        var configuredRemote = configuredRemoteOverride ?? WaiterSurface.IsRemoteEnabled(config);
        var remoteUrl = remoteTarget.ConnectUrl("/garson");
        // Host selection is shared by both URLs below, so only the scheme differs between them.
        var host = ResolveLanHost(config, runtime.Port);
        var url = $"{(runtime.TlsEnabled ? "https" : "http")}://{host}:{runtime.Port}/";
        var configuredUrl = $"{(configuredTls ? "https" : "http")}://{host}:{runtime.Port}/";
        // A restart is needed when the LAN on/off setting differs from boot. A TLS difference
        // matters only when the LAN is on both at boot and in the configuration. For example,
        // configured on with boot off gives true; both on with configured TLS false and runtime
        // TLS true gives true; both off gives false whatever the TLS values are.
        var requiresRestart = configuredEnabled != runtime.BootEnabled
            || (configuredEnabled && runtime.BootEnabled && configuredTls != runtime.TlsEnabled);
        // The direct tunnel and cloud links are built from the raw base URLs with "/garson/"
        // appended, and each is null when its route is not resolved, independent of which path is
        // selected.
        return new WaiterAccessStatus(
            configuredEnabled,
            runtime.BootEnabled,
            requiresRestart,
            host,
            runtime.Port,
            runtime.TlsEnabled,
            configuredTls,
            url,
            configuredUrl,
            configuredRemote,
            remoteTarget.Available,
            remoteUrl,
            bridge,
            remoteTarget.Mode,
            remotePath,
            routes.TunnelBaseUrl is null ? null : routes.TunnelBaseUrl + "/garson/",
            routes.CloudBaseUrl is null ? null : routes.CloudBaseUrl + "/garson/");
    }

    /// <summary>
    /// A missing Waiter:Tls:Enabled key means HTTPS, matching the default used for the audit's old
    /// value.
    /// </summary>
    private static bool ConfiguredTlsEnabled(IConfiguration config)
        => config.GetValue("Waiter:Tls:Enabled", true);

    /// <summary>
    /// Günlük yönetici oturumu (<c>SUPER_ADMIN</c> rolü + <c>amr</c> = <c>daily_admin</c>).
    /// </summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user)
        => user.FindFirstValue("amr") == "daily_admin"
            && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    /// <summary>
    /// <paramref name="key"/> değerini <c>config/waiter.override.json</c>'a <c>Waiter</c>
    /// altında yazar. <c>"Tls:Enabled"</c> gibi iç içe anahtarlar
    /// <c>{ "Waiter": { "Tls": { "Enabled": ... } } }</c> olarak yazılır.
    /// </summary>
    private static async Task PersistWaiterKeyAsync(
        IAppDataPaths paths,
        string key,
        JsonNode value,
        CancellationToken ct)
    {
        // The config directory is created first, so both the existence check and the final write
        // have a folder to work in.
        Directory.CreateDirectory(paths.ConfigDirectory);
        var overridePath = Path.Combine(paths.ConfigDirectory, "waiter.override.json");

        JsonObject root;
        // An existing file is read as a whole; content that is not a JSON object, or text that
        // fails to parse, is replaced by an empty object. Any other keys that were in the file are
        // then lost on the write below.
        if (File.Exists(overridePath))
        {
            try
            {
                var text = await File.ReadAllTextAsync(overridePath, ct);
                root = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                root = new JsonObject();
            }
        }
        else
        {
            root = new JsonObject();
        }

        // A missing or non-object Waiter section is replaced by a new empty object before the key
        // is written into it.
        var waiter = root["Waiter"] as JsonObject;
        if (waiter is null)
        {
            waiter = new JsonObject();
            root["Waiter"] = waiter;
        }

        // The key is split on ':' to walk or create nested objects. For "Tls:Enabled" the loop
        // runs once, making Waiter.Tls an object, and "Enabled" is set inside it; for "LanEnabled"
        // the loop does not run. An intermediate value that is not an object is overwritten with
        // an empty object.
        var segments = key.Split(':');
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (waiter[segments[i]] is not JsonObject child)
            {
                child = new JsonObject();
                waiter[segments[i]] = child;
            }

            waiter = child;
        }

        // Only the final segment is assigned, so sibling keys already under the same parent object
        // are kept.
        waiter[segments[^1]] = value;

        // The whole document is serialized indented and written over the file in one call.
        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(overridePath, json, ct);
    }

    private static Task InsertAuditAsync(
        System.Data.IDbConnection conn,
        SqlDialect dialect,
        AuthenticatedScope scope,
        string action,
        object? oldValue,
        object? newValue,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // The anonymous objects become small JSON documents; for example new { enabled = false }
        // becomes {"enabled":false}.
        var oldJson = JsonSerializer.Serialize(oldValue);
        var newJson = JsonSerializer.Serialize(newValue);

        // old_value/new_value PG'de jsonb; SQLite'ta serbest metin
        var oldParam = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        // Only these two fixed fragments are interpolated into the SQL text; every actual value
        // goes in as a Dapper parameter.
        var newParam = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";

        // The row id is a ULID built from the same timestamp stored in created_at. The entity id
        // is the caller's terminal id, so each change is logged against the terminal that made it.
        return conn.ExecuteAsync(new CommandDefinition(
            $"""
             INSERT INTO audit_logs
              (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
               old_value, new_value, created_at)
             VALUES
              (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
               {oldParam}, {newParam}, @Now)
             """,
            new
            {
                Id = Ulid.NewUlid(now),
                TenantId = scope.TenantId,
                BranchId = scope.BranchId,
                TerminalId = scope.TerminalId,
                UserId = scope.UserId,
                Action = action,
                EntityType = "WaiterAccess",
                EntityId = scope.TerminalId,
                OldValue = oldJson,
                NewValue = newJson,
                Now = now,
            },
            cancellationToken: ct));
    }

    /// <summary>
    /// Önce <c>Waiter:LanHost</c>, yoksa <c>CallerId:LanHost</c>, o da yoksa ilk private IPv4.
    /// </summary>
    internal static string ResolveLanHost(IConfiguration config, int port)
    {
        // When Waiter:LanHost is present, CallerId:LanHost is never consulted, even if the Waiter
        // value is blank; a blank value falls through to the interface scan.
        var configured = config["Waiter:LanHost"] ?? config["CallerId:LanHost"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        try
        {
            // Only interfaces that are up and not loopback are considered, and only their IPv4
            // unicast addresses are collected.
            var ips = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                             && ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .ToList();

            // A private address is preferred; otherwise the first collected IPv4 address is used,
            // and with none at all the loopback address is returned.
            return ips.FirstOrDefault(IsPrivate) ?? ips.FirstOrDefault() ?? "127.0.0.1";
        }
        catch
        {
            // Any exception while listing interfaces also falls back to the loopback address, so
            // status requests do not fail because of network enumeration.
            return "127.0.0.1";
        }
    }

    private static bool IsPrivate(string ip)
        => ip.StartsWith("192.168.", StringComparison.Ordinal)
            || ip.StartsWith("10.", StringComparison.Ordinal)
            || (ip.StartsWith("172.", StringComparison.Ordinal)
                && int.TryParse(ip.Split('.')[1], out var second)
                && second is >= 16 and <= 31);
}
