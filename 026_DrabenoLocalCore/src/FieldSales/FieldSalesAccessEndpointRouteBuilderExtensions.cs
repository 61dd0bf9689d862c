/*
 * Serves the endpoints that report and change three boolean settings of the field sales listener:
 * whether it listens on the LAN, whether it uses TLS, and whether it is reachable remotely. Every
 * write handler follows the same sequence. It checks for a daily super admin session, writes one
 * key into the override JSON file through PersistKeyAsync, records an audit row with the old and
 * new values, and returns a fresh status from BuildStatus. BuildStatus combines current
 * configuration, the runtime values captured when the listener started, and the resolved bridge
 * target. Each write passes the requested value as an override, so the response shows it whatever
 * configuration currently returns.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Bridge;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Saha Satış LAN'ı + HTTPS'i + uzak erişimi — Teknik Servis tarafından açılan/kapatılan cihaz özelliği.
/// Ayarlar <c>fieldsales.override.json</c> dosyasının <c>FieldSales</c> bölümüne yazılır; boot bazlıdır,
/// yeni değer bir sonraki başlangıçta geçerli olur (bkz <c>RestartRequired</c>).
/// </summary>
public static class FieldSalesAccessEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Action names stored in audit_logs.action by AuditAsync. The LAN name is used by the master
    /// endpoint.
    /// </summary>
    public const string LanAuditAction = "field_sales_access.lan.update";
    public const string TlsAuditAction = "field_sales_access.tls.update";

    /// <summary>
    /// Uzak erişim (bulut bağlantısı ya da Patron tüneli üzerinden) açma/kapatma denetim aksiyonu.
    /// </summary>
    public const string RemoteAuditAction = "field_sales_access.remote.update";

    /// <summary>
    /// All four routes share the same authorization policy. The PUT handlers then also require a
    /// daily super admin session, checked inside each handler. Returns the same builder so calls
    /// can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapFieldSalesAccessEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/field-sales-access/status", GetStatusAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/field-sales-access/master", SetMasterAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/field-sales-access/tls", SetTlsAsync)
            .RequireAuthorization("system.diagnostics.view");
        app.MapPut("/field-sales-access/remote", SetRemoteAsync)
            .RequireAuthorization("system.diagnostics.view");

        return app;
    }

    private static async Task<IResult> GetStatusAsync(
        IConfiguration config,
        FieldSalesLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        // The remote target is resolved on every request, so RemoteAvailable and RemoteConnectUrl
        // reflect the bridge as it is now.
        var target = await remote.ResolveAsync(ct);
        var bridge = bridgeState.Snapshot();
        return TypedResults.Ok(BuildStatus(config, runtime, paths, target, bridge: bridge));
    }

    private static async Task<IResult> SetMasterAsync(
        FieldSalesAccessToggleRequest request,
        ClaimsPrincipal user,
        IConfiguration config,
        FieldSalesLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        // Rejected requests return 403 before anything is written or audited.
        if (!IsDailySuperAdmin(user))
            return TypedResults.Json(
                new { error = "Saha satış LAN erişimi yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir.", code = "DAILY_SUPER_ADMIN_REQUIRED" },
                statusCode: 403);

        // The default of false matches BuildStatus, so the audited old value agrees with what
        // status reported for a missing key.
        var previous = config.GetValue("FieldSales:LanEnabled", false);
        // The file is written before the audit row. If the write throws, no audit row is recorded.
        // If the audit throws, the file has already changed.
        await PersistKeyAsync(paths, "LanEnabled", request.Enabled, ct);
        await AuditAsync(factory, dialect, user, LanAuditAction,
            oldValue: new { lanEnabled = previous },
            newValue: new { lanEnabled = request.Enabled },
            clock, ct);
        var target = await remote.ResolveAsync(ct);
        var bridge = bridgeState.Snapshot();
        return TypedResults.Ok(BuildStatus(config, runtime, paths, target,
            configuredEnabledOverride: request.Enabled, bridge: bridge));
    }

    private static async Task<IResult> SetTlsAsync(
        FieldSalesAccessToggleRequest request,
        ClaimsPrincipal user,
        IConfiguration config,
        FieldSalesLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
            return TypedResults.Json(
                new { error = "Saha satış bağlantı modu yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir.", code = "DAILY_SUPER_ADMIN_REQUIRED" },
                statusCode: 403);

        // TLS defaults to true, so a missing key means TLS on, both here and in BuildStatus.
        var previous = config.GetValue("FieldSales:Tls:Enabled", true);
        await PersistKeyAsync(paths, "Tls:Enabled", request.Enabled, ct);
        await AuditAsync(factory, dialect, user, TlsAuditAction,
            oldValue: new { tlsEnabled = previous },
            newValue: new { tlsEnabled = request.Enabled },
            clock, ct);
        var target = await remote.ResolveAsync(ct);
        var bridge = bridgeState.Snapshot();
        return TypedResults.Ok(BuildStatus(config, runtime, paths, target,
            configuredTlsOverride: request.Enabled, bridge: bridge));
    }

    /// <summary>
    /// Açarken bulut bağlantısı ya da Patron tüneli yoksa <c>409</c> ile reddeder; kapatma her zaman serbest.
    /// Ayar <see cref="PersistKeyAsync"/> ile dosyaya yazılır.
    /// </summary>
    private static async Task<IResult> SetRemoteAsync(
        FieldSalesAccessToggleRequest request,
        ClaimsPrincipal user,
        IConfiguration config,
        FieldSalesLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteResolver remote,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        BridgeState bridgeState,
        CancellationToken ct)
    {
        if (!IsDailySuperAdmin(user))
            return TypedResults.Json(
                new { error = "Saha satış uzak erişimi yalnızca günlük yönetici şifresiyle açılmış oturumda değiştirilebilir.", code = "DAILY_SUPER_ADMIN_REQUIRED" },
                statusCode: 403);

        // Resolved before the check because enabling requires an available target. Disabling skips
        // the check and always proceeds.
        var target = await remote.ResolveAsync(ct);
        if (request.Enabled && !target.Available)
            return TypedResults.Json(
                new { error = "Saha satış uzak erişimi için bulut bağlantısı (firma adresi) ya da Patron tüneli gerekli (Teknik Servis → Bulut / Patron Uygulaması).", code = "PATRON_TUNNEL_REQUIRED" },
                statusCode: 409);

        var previous = FieldSalesSurface.IsRemoteEnabled(config);
        await PersistKeyAsync(paths, "RemoteEnabled", request.Enabled, ct);
        await AuditAsync(factory, dialect, user, RemoteAuditAction,
            oldValue: new { remoteEnabled = previous },
            newValue: new { remoteEnabled = request.Enabled },
            clock, ct);
        var bridge = bridgeState.Snapshot();
        return TypedResults.Ok(BuildStatus(config, runtime, paths, target,
            configuredRemoteOverride: request.Enabled, bridge: bridge));
    }

    private static FieldSalesAccessStatus BuildStatus(
        IConfiguration config,
        FieldSalesLanRuntimeInfo runtime,
        IAppDataPaths paths,
        BridgeRemoteTarget remoteTarget,
        bool? configuredEnabledOverride = null,
        bool? configuredTlsOverride = null,
        bool? configuredRemoteOverride = null,
        BridgeStatus? bridge = null)
    {
        // A non-null override wins over configuration; otherwise the same defaults as the handlers
        // apply.
        var configuredEnabled = configuredEnabledOverride ?? config.GetValue("FieldSales:LanEnabled", false);
        var configuredTlsEnabled = configuredTlsOverride ?? config.GetValue("FieldSales:Tls:Enabled", true);
        var configuredRemote = configuredRemoteOverride ?? FieldSalesSurface.IsRemoteEnabled(config);
        var host = ResolveLanHost(config);
        var httpUrl = $"{(runtime.TlsEnabled ? "https" : "http")}://{host}:{runtime.Port}/";
        var tlsUrl = $"{(configuredTlsEnabled ? "https" : "http")}://{host}:{runtime.Port}/";
        var bridgeUrl = remoteTarget.ConnectUrl("/saha");
        // A TLS difference only matters when the listener is enabled both in configuration and at
        // boot. With both enabled, boot TLS true and configured TLS false, this is true. With both
        // disabled, any TLS difference is ignored.
        var restartRequired = configuredEnabled != runtime.BootEnabled
            || (configuredEnabled && runtime.BootEnabled && configuredTlsEnabled != runtime.TlsEnabled);

        // The certificate fingerprint is read only while the listener is running with TLS;
        // otherwise it is null.
        return new FieldSalesAccessStatus(
            ConfiguredEnabled: configuredEnabled,
            ListeningNow: runtime.BootEnabled,
            RestartRequired: restartRequired,
            LanHost: host,
            LanPort: runtime.Port,
            TlsEnabled: runtime.TlsEnabled,
            ConfiguredTlsEnabled: configuredTlsEnabled,
            ConnectUrl: httpUrl,
            ConfiguredConnectUrl: tlsUrl,
            CertificateFingerprint: runtime.BootEnabled && runtime.TlsEnabled
                ? ReadFingerprint(paths)
                : null,
            RemoteEnabled: configuredRemote,
            RemoteAvailable: remoteTarget.Available,
            RemoteConnectUrl: bridgeUrl,
            Bridge: bridge,
            RemoteMode: remoteTarget.Mode);
    }

    /// <summary>
    /// Any failure while loading the certificate or computing its fingerprint yields null, so a
    /// certificate problem never fails the status response.
    /// </summary>
    private static string? ReadFingerprint(IAppDataPaths paths)
    {
        try
        {
            var certificate = WaiterTlsCertificate.LoadOrCreate(Path.Combine(paths.DataDirectory, "field-sales-tls"));
            return WaiterTlsCertificate.Fingerprint(certificate);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both conditions must hold: the amr claim equals daily_admin, and at least one role claim is
    /// SUPER_ADMIN.
    /// </summary>
    private static bool IsDailySuperAdmin(ClaimsPrincipal user) =>
        user.FindFirstValue("amr") == "daily_admin"
        && user.FindAll("role").Any(x => x.Value == "SUPER_ADMIN");

    /// <summary>
    /// Read-modify-write of the whole override file, so other keys already in it are kept. A colon
    /// in the key addresses a nested object.
    /// </summary>
    private static async Task PersistKeyAsync(IAppDataPaths paths, string key, bool value, CancellationToken ct)
    {
        Directory.CreateDirectory(paths.ConfigDirectory);
        var overridePath = Path.Combine(paths.ConfigDirectory, "fieldsales.override.json");

        JsonObject root;
        try
        {
            // A missing file, or a root that is not a JSON object, starts from an empty object.
            root = File.Exists(overridePath)
                ? (JsonNode.Parse(await File.ReadAllTextAsync(overridePath, ct)) as JsonObject ?? [])
                : [];
        }
        catch (JsonException)
        {
            // Malformed JSON is discarded and replaced, so any earlier content of the file is lost
            // on the next write.
            root = [];
        }

        // A FieldSales value that is not an object is replaced by an empty one.
        var section = root["FieldSales"] as JsonObject;
        if (section is null)
        {
            section = [];
            root["FieldSales"] = section;
        }

        // "Tls:Enabled" -> section["Tls"]["Enabled"]
        var parts = key.Split(':');
        // Walks every segment except the last and creates missing intermediate objects. An
        // intermediate value that is not an object is overwritten. For a single-segment key such
        // as RemoteEnabled the loop does not run.
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (section[parts[i]] is not JsonObject child)
            {
                child = [];
                section[parts[i]] = child;
            }
            section = child;
        }
        // The last segment receives the value, replacing whatever was there.
        section[parts[^1]] = value;

        // The file is rewritten indented, in full.
        await File.WriteAllTextAsync(overridePath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
    }

    private static async Task AuditAsync(
        IDbConnectionFactory factory, SqlDialect dialect, ClaimsPrincipal user, string action,
        object oldValue, object newValue, TimeProvider clock, CancellationToken ct)
    {
        // Tenant, branch, terminal and user ids come from the caller's claims. The terminal id
        // also serves as the entity id.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // On Postgres the serialized JSON text is cast to jsonb. Other dialects receive the text
        // parameter as it is.
        var oldJson = dialect == SqlDialect.Postgres ? "CAST(@OldValue AS jsonb)" : "@OldValue";
        var newJson = dialect == SqlDialect.Postgres ? "CAST(@NewValue AS jsonb)" : "@NewValue";

        using var conn = factory.Create();
        conn.Open();
        // Only the two fixed cast fragments are interpolated into the SQL; every value is passed
        // as a Dapper parameter. The id is a ULID generated from the same timestamp stored in
        // created_at.
        await conn.ExecuteAsync(new CommandDefinition($"""
            INSERT INTO audit_logs
             (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id,
              old_value, new_value, created_at)
            VALUES
             (@Id, @TenantId, @BranchId, @TerminalId, @UserId, @Action, @EntityType, @EntityId,
              {oldJson}, {newJson}, @Now)
            """, new
        {
            Id = Ulid.NewUlid(now),
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            scope.UserId,
            Action = action,
            EntityType = "FieldSalesAccess",
            EntityId = scope.TerminalId,
            OldValue = JsonSerializer.Serialize(oldValue),
            NewValue = JsonSerializer.Serialize(newValue),
            Now = now
        }, cancellationToken: ct));
    }

    /// <summary>
    /// Yapılandırılmış LAN adresi (FieldSales, Waiter, CallerId sırasıyla) yoksa ilk özel IPv4 adresi,
    /// o da yoksa ilk IPv4 adresi; hiçbiri yoksa <c>127.0.0.1</c>.
    /// </summary>
    private static string ResolveLanHost(IConfiguration config)
    {
        // The ?? chain stops at the first non-null value. A whitespace-only FieldSales:LanHost
        // therefore stops the chain, and the check below sends it to interface detection rather
        // than to the Waiter or CallerId value.
        var configured = config["FieldSales:LanHost"]
            ?? config["Waiter:LanHost"]
            ?? config["CallerId:LanHost"];
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Trim();

        try
        {
            // Only interfaces that are up and not loopback are considered, and only their
            // non-loopback IPv4 addresses.
            var addresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                             && ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .ToList();

            return addresses.FirstOrDefault(IsPrivate) ?? addresses.FirstOrDefault() ?? "127.0.0.1";
        }
        catch
        {
            // Any failure while enumerating interfaces falls back to loopback.
            return "127.0.0.1";
        }
    }

    private static bool IsPrivate(string ip) =>
        ip.StartsWith("192.168.", StringComparison.Ordinal)
        || ip.StartsWith("10.", StringComparison.Ordinal)
        || (ip.StartsWith("172.", StringComparison.Ordinal)
            && int.TryParse(ip.Split('.')[1], out var second) && second is >= 16 and <= 31);
}
