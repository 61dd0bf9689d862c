/*
 * Exposes HTTP endpoints that report and refresh a fiscal device's state. It reaches the device
 * two ways: through a local token bridge client, or through a cloud client chosen per request by a
 * terminal id. Each status handler follows the same order. It checks health first and returns
 * early on failure. It then reads the device snapshot and the list of unresolved baskets, and
 * finally looks up each basket's sale document number in the local sales table. Every outcome,
 * failures included, is returned as HTTP 200 with a reachable or ok flag and an error code, so
 * callers must inspect the body rather than the status code.
 */
using Dapper;
using Drabeno.Drivers.Fiscal.TokenXConnect;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;
using Drabeno.TokenBridge;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public static partial class FiscalTokenEndpointRouteBuilderExtensions
{
    /// <summary>
    /// All four routes mapped here require the same authorization policy. The builder is returned
    /// so registration calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapFiscalTokenEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/fiscal-devices/token/status", StatusAsync)
           .RequireAuthorization("fiscal_device.manage");

        app.MapPost("/fiscal-devices/token/refresh", RefreshAsync)
           .RequireAuthorization("fiscal_device.manage");

        // Satış akışına (FiscalCoordinator, SalesService) dayanan sepet bırakma rotası .2 parçasındadır.
        MapBasketRecoveryEndpoints(app);

        // ── Kablosuz (TÖKTEST/TÖKGERÇEK, bulut) ──────────────────────────
        app.MapGet("/fiscal-devices/token/wireless/status", WirelessStatusAsync)
           .RequireAuthorization("fiscal_device.manage");

        app.MapPost("/fiscal-devices/token/wireless/refresh", WirelessRefreshAsync)
           .RequireAuthorization("fiscal_device.manage");
        return app;
    }

    /// <summary>
    /// As a void partial method with no access modifier, it may legally have no body; if none
    /// exists, the C# compiler removes both this declaration and its call above.
    /// </summary>
    static partial void MapBasketRecoveryEndpoints(IEndpointRouteBuilder app);

    /// <summary>
    /// A new bridge client is built on every call, so no client instance or its state is shared
    /// between requests or handlers.
    /// </summary>
    private static HttpTokenBridgeClient Client(IHttpClientFactory http, TokenBridgeSettings s)
        => new(http, s.ToConnectionOptions(string.Empty, 15));

    private static async Task<IResult> StatusAsync(
        IHttpClientFactory http, TokenBridgeSettings settings, IDbConnectionFactory factory,
        Microsoft.Extensions.Configuration.IConfiguration config, CancellationToken ct)
    {
        // This is read from configuration before the health probe, so the installed flag appears
        // in both the failure and the success response.
        var bridgeInstalled = TokenBridgeSupervisor.IsBridgeInstalled(config);
        var client = Client(http, settings);
        var health = await client.GetHealthAsync(ct);
        if (!health.Ok)
        {
            // Unreachable is still reported as 200 OK. Only an Auth failure maps to
            // TOKEN_BRIDGE_AUTH; every other failure kind maps to TOKEN_BRIDGE_UNREACHABLE.
            return Results.Ok(new
            {
                reachable = false,
                bridgeInstalled,
                errorCode = health.Failure == BridgeFailure.Auth ? "TOKEN_BRIDGE_AUTH" : "TOKEN_BRIDGE_UNREACHABLE",
                message = health.Failure == BridgeFailure.Auth
                    ? "Token köprüsü bu uygulamayı yetkilendirmedi."
                    : "Token köprü servisi çalışmıyor. Uygulamayı yeniden başlatın; sürerse teknik servise başvurun.",
                detail = health.Detail,
                allowMock = settings.AllowMock,
                quantityMode = settings.QuantityMode.ToString()
            });
        }

        // These two calls run one after the other only once health succeeded. A failed device read
        // does not stop the response; its detail goes to deviceDetail and device becomes null.
        var device = await client.GetDeviceAsync(ct);
        var unresolved = await client.ListUnresolvedAsync(ct);
        // If listing fails, an empty array is used and its failure detail is dropped, so the
        // response shows reachable with no unresolved baskets.
        var rows = unresolved.Ok ? unresolved.Value! : Array.Empty<Drabeno.TokenBridge.BasketRecord>();

        // BasketId olduğu gibi Token'a gider; yalnız operatöre gösterilecek satış NO
        // ayrı bir alan olarak eklenir.
        var saleNos = new Dictionary<string, string?>();
        // A database connection is opened only when there are baskets to enrich. One query runs
        // per basket with a non-empty SaleId; two baskets with the same SaleId query twice and
        // write the same key. A sale id with no sales row yields null, and the entry's saleNo is
        // then null.
        if (rows.Count > 0)
        {
            using var conn = factory.Create();
            conn.Open();
            foreach (var row in rows.Where(r => !string.IsNullOrEmpty(r.SaleId)))
            {
                saleNos[row.SaleId] = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT document_no FROM sales WHERE id=@Id", new { Id = row.SaleId }, cancellationToken: ct));
            }
        }

        // The null-forgiving operator relies on health.Ok having been checked above, which
        // guarantees a value here.
        var bridgeHealth = health.Value!;
        return Results.Ok(new
        {
            reachable = true,
            bridgeInstalled,
            bridge = new
            {
                version = bridgeHealth.Version,
                mode = bridgeHealth.Mode,
                sdkPresent = bridgeHealth.SdkPresent,
                sdkVersion = bridgeHealth.SdkVersion,
                is64BitProcess = bridgeHealth.Is64BitProcess,
                startedUtc = bridgeHealth.StartedUtc
            },
            mockDriver = bridgeHealth.Mode == "mock",
            allowMock = settings.AllowMock,
            quantityMode = settings.QuantityMode.ToString(),
            device = device.Ok ? device.Value : null,
            deviceDetail = device.Ok ? null : device.Detail,
            unresolved = rows.Select(r => new
            {
                basketId = r.BasketId,
                saleId = r.SaleId,
                saleNo = string.IsNullOrEmpty(r.SaleId) ? null : saleNos.GetValueOrDefault(r.SaleId),
                deviceTransactionId = r.DeviceTransactionId,
                state = r.State.ToString(),
                reason = r.Reason,
                totalMinor = r.TotalMinor,
                createdUtc = r.CreatedUtc,
                bridgeRestartedSinceSend = r.BridgeRestartedSinceSend
            })
        });
    }

    private static async Task<IResult> RefreshAsync(
        IHttpClientFactory http, TokenBridgeSettings settings, CancellationToken ct)
    {
        // Unlike StatusAsync, every refresh failure, including an Auth failure, is reported as
        // TOKEN_BRIDGE_UNREACHABLE.
        var result = await Client(http, settings).RefreshDeviceAsync(ct);
        return result.Ok
            ? Results.Ok(new { ok = true, snapshot = result.Value })
            : Results.Ok(new { ok = false, errorCode = "TOKEN_BRIDGE_UNREACHABLE", message = "Token köprü servisine ulaşılamadı.", detail = result.Detail });
    }

    // ── Kablosuz (bulut) ──────────────────────────────────────

    private static TokenCloudClient? CloudClient(IHttpClientFactory http, TokenCloudSettings s, string terminalId)
    {
        // An invalid terminal id yields null instead of a client; callers turn that null into an
        // error response rather than contacting the cloud.
        if (!TokenCloudOptions.IsValidTerminalId(terminalId))
        {
            return null;
        }
        return new TokenCloudClient(http, s.ToCloudOptions(terminalId));
    }

    /// <summary>
    /// Kablosuz terminalin durumu. Geçersiz bir <paramref name="terminalId"/> için
    /// TOKEN_TERMINAL_UNKNOWN döner. Yanıt köprüyle aynı cihaz anlık görüntüsü şemasındadır.
    /// </summary>
    private static async Task<IResult> WirelessStatusAsync(
        string terminalId, IHttpClientFactory http, TokenCloudSettings settings,
        IDbConnectionFactory factory, CancellationToken ct)
    {
        // These settings-derived fields are copied into every response below, so all branches
        // share the same leading shape. Simulation simply mirrors the test-environment flag.
        var common = new
        {
            configured = settings.IsConfigured,
            environment = settings.IsTestEnvironment ? "test" : "production",
            simulation = settings.IsTestEnvironment,
            allowTestEnvironment = settings.AllowTestEnvironment,
            quantityMode = settings.QuantityMode.ToString()
        };

        // Configuration is checked before the terminal id. For example, an unconfigured setup with
        // a bad terminal id reports TOKEN_CLOUD_NOT_CONFIGURED, not TOKEN_TERMINAL_UNKNOWN.
        if (!settings.IsConfigured)
        {
            // The typed nulls and the empty array keep the same property names and types as the
            // success response, so clients can read one schema.
            return Results.Ok(new
            {
                common.configured, common.environment, common.simulation, common.allowTestEnvironment, common.quantityMode,
                reachable = false,
                errorCode = "TOKEN_CLOUD_NOT_CONFIGURED",
                message = "Token kablosuz bağlantısı yapılandırılmamış: adresler ve client-id/client-secret (Fiscal:Token:Cloud) girilmeli.",
                device = (object?)null, deviceDetail = (string?)null, unresolved = Array.Empty<object>()
            });
        }

        var client = CloudClient(http, settings, terminalId);
        if (client is null)
        {
            return Results.Ok(new
            {
                common.configured, common.environment, common.simulation, common.allowTestEnvironment, common.quantityMode,
                reachable = false,
                errorCode = "TOKEN_TERMINAL_UNKNOWN",
                message = "Terminal numarası (AV… / AT…) ya da cihazdaki QR değeri gerekli.",
                device = (object?)null, deviceDetail = (string?)null, unresolved = Array.Empty<object>()
            });
        }

        // An Auth failure becomes TOKEN_CLOUD_AUTH; any other failure reuses the bridge's
        // TOKEN_BRIDGE_UNREACHABLE code with a cloud-specific message.
        var health = await client.GetHealthAsync(ct);
        if (!health.Ok)
        {
            return Results.Ok(new
            {
                common.configured, common.environment, common.simulation, common.allowTestEnvironment, common.quantityMode,
                reachable = false,
                errorCode = health.Failure == BridgeFailure.Auth ? "TOKEN_CLOUD_AUTH" : "TOKEN_BRIDGE_UNREACHABLE",
                message = health.Failure == BridgeFailure.Auth
                    ? "Token bulutu kimlik bilgilerini reddetti (client-id / client-secret)."
                    : "Token bulutuna ulaşılamıyor. İnternet bağlantısını kontrol edin.",
                device = (object?)null, deviceDetail = health.Detail, unresolved = Array.Empty<object>()
            });
        }

        var device = await client.GetDeviceAsync(ct);
        var unresolved = await client.ListUnresolvedAsync(ct);
        // Same rule as the bridge path: a failed listing becomes an empty list and hides its
        // detail.
        var rows = unresolved.Ok ? unresolved.Value! : Array.Empty<Drabeno.TokenBridge.BasketRecord>();

        var saleNos = new Dictionary<string, string?>();
        if (rows.Count > 0)
        {
            // Same per-basket lookup as in StatusAsync; the connection exists only for the
            // duration of this block.
            using var conn = factory.Create();
            conn.Open();
            foreach (var row in rows.Where(r => !string.IsNullOrEmpty(r.SaleId)))
            {
                saleNos[row.SaleId] = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT document_no FROM sales WHERE id=@Id", new { Id = row.SaleId }, cancellationToken: ct));
            }
        }

        // errorCode and message are explicit nulls here so the success body has the same keys as
        // the error bodies. The bridgeRestartedSinceSend flag is always the literal false on this
        // cloud path, whatever the record holds.
        return Results.Ok(new
        {
            common.configured, common.environment, common.simulation, common.allowTestEnvironment, common.quantityMode,
            reachable = true,
            errorCode = (string?)null,
            message = (string?)null,
            device = device.Ok ? device.Value : null,
            deviceDetail = device.Ok ? null : device.Detail,
            unresolved = rows.Select(r => new
            {
                basketId = r.BasketId,
                saleId = r.SaleId,
                saleNo = string.IsNullOrEmpty(r.SaleId) ? null : saleNos.GetValueOrDefault(r.SaleId),
                deviceTransactionId = r.DeviceTransactionId,
                state = r.State.ToString(),
                reason = r.Reason,
                totalMinor = r.TotalMinor,
                createdUtc = r.CreatedUtc,
                bridgeRestartedSinceSend = false
            })
        });
    }

    private static async Task<IResult> WirelessRefreshAsync(
        string terminalId, IHttpClientFactory http, TokenCloudSettings settings, CancellationToken ct)
    {
        // The client is built before the configuration check. An invalid terminal id and a missing
        // configuration therefore produce one shared code here, unlike WirelessStatusAsync, which
        // separates them.
        var client = CloudClient(http, settings, terminalId);
        if (client is null || !settings.IsConfigured)
        {
            return Results.Ok(new { ok = false, errorCode = "TOKEN_CLOUD_NOT_CONFIGURED", message = "Kablosuz bağlantı yapılandırılmamış ya da terminal numarası geçersiz." });
        }
        // Any refresh failure, whatever its kind, is reported as TOKEN_BRIDGE_UNREACHABLE with the
        // cloud message.
        var result = await client.RefreshDeviceAsync(ct);
        return result.Ok
            ? Results.Ok(new { ok = true, snapshot = result.Value })
            : Results.Ok(new { ok = false, errorCode = "TOKEN_BRIDGE_UNREACHABLE", message = "Token bulutuna ulaşılamadı.", detail = result.Detail });
    }

    /// <summary>
    /// As a positional record, the flag binds from a JSON property of the same name; under ASP.NET
    /// Core's default web JSON settings the match is case-insensitive.
    /// </summary>
    public sealed record AbandonBasketRequest(bool ConfirmedNotProcessedOnDevice);
}
