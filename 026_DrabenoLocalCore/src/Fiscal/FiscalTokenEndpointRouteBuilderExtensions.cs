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

/// <summary>
/// Back-office endpoints for the Token fiscal terminal. Each status and refresh call builds a new
/// client, either the wired bridge or the wireless cloud.
/// </summary>
public static class FiscalTokenEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapFiscalTokenEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/fiscal-devices/token/status", StatusAsync)
           .RequireAuthorization("fiscal_device.manage");

        app.MapPost("/fiscal-devices/token/refresh", RefreshAsync)
           .RequireAuthorization("fiscal_device.manage");

        // Releasing a basket needs a separate recovery permission. Status and refresh need only
        // device management.
        app.MapPost("/fiscal-devices/token/baskets/{basketId}/abandon", AbandonAsync)
           .RequireAuthorization("sale.fiscal.recover");

        // ── Kablosuz (TÖKTEST/TÖKGERÇEK, bulut) ──────────────────────────
        app.MapGet("/fiscal-devices/token/wireless/status", WirelessStatusAsync)
           .RequireAuthorization("fiscal_device.manage");

        app.MapPost("/fiscal-devices/token/wireless/refresh", WirelessRefreshAsync)
           .RequireAuthorization("fiscal_device.manage");
        return app;
    }

    private static HttpTokenBridgeClient Client(IHttpClientFactory http, TokenBridgeSettings s)
        => new(http, s.ToConnectionOptions());

    private static async Task<IResult> StatusAsync(
        IHttpClientFactory http, TokenBridgeSettings settings, IDbConnectionFactory factory,
        Microsoft.Extensions.Configuration.IConfiguration config, CancellationToken ct)
    {
        var bridgeInstalled = TokenBridgeSupervisor.IsBridgeInstalled(config);
        var client = Client(http, settings);
        var health = await client.GetHealthAsync(ct);
        // An unreachable or unauthorised bridge still answers 200. The caller must read reachable
        // and errorCode from the body.
        if (!health.Ok)
        {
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

        // A device lookup failure does not fail the status. Its detail goes out in deviceDetail
        // with device = null.
        var device = await client.GetDeviceAsync(ct);
        var unresolved = await client.ListUnresolvedAsync(ct);
        // A failed unresolved-basket listing is treated as an empty list, so the response looks
        // the same as having no open baskets.
        var rows = unresolved.Ok ? unresolved.Value! : Array.Empty<Drabeno.TokenBridge.BasketRecord>();

        // BasketId olduğu gibi Token'a gider; yalnız operatöre gösterilecek satış NO
        // ayrı bir alan olarak eklenir.
        var saleNos = new Dictionary<string, string?>();
        // The database is opened only when there are baskets to label.
        if (rows.Count > 0)
        {
            using var conn = factory.Create();
            conn.Open();
            // Baskets without a sale id get no lookup and show saleNo = null. A sale id with no
            // matching row also yields null.
            foreach (var row in rows.Where(r => !string.IsNullOrEmpty(r.SaleId)))
            {
                saleNos[row.SaleId] = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT document_no FROM sales WHERE id=@Id", new { Id = row.SaleId }, cancellationToken: ct));
            }
        }

        // This relies on Value being set whenever Ok is true.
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
        var result = await Client(http, settings).RefreshDeviceAsync(ct);
        return result.Ok
            ? Results.Ok(new { ok = true, snapshot = result.Value })
            : Results.Ok(new { ok = false, errorCode = "TOKEN_BRIDGE_UNREACHABLE", message = "Token köprü servisine ulaşılamadı.", detail = result.Detail });
    }

    // ── Kablosuz (bulut) ──────────────────────────────────────

    private static TokenCloudClient? CloudClient(IHttpClientFactory http, TokenCloudSettings s, string terminalId)
    {
        // An invalid terminal id yields no client. Callers turn null into an error response or a
        // fallback.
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
        // These fields are repeated in every wireless response so the shape stays the same on each
        // early return.
        var common = new
        {
            configured = settings.IsConfigured,
            environment = settings.IsTestEnvironment ? "test" : "production",
            simulation = settings.IsTestEnvironment,
            allowTestEnvironment = settings.AllowTestEnvironment,
            quantityMode = settings.QuantityMode.ToString()
        };

        // Configuration is checked before the terminal id, so an unconfigured cloud reports
        // NOT_CONFIGURED even when the terminal id is also invalid.
        if (!settings.IsConfigured)
        {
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

        // A cloud auth failure gets its own code. Every other failure reuses the bridge's
        // unreachable code.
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
        // Same rule as the wired status: a failed listing reads as no open baskets.
        var rows = unresolved.Ok ? unresolved.Value! : Array.Empty<Drabeno.TokenBridge.BasketRecord>();

        var saleNos = new Dictionary<string, string?>();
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
        var client = CloudClient(http, settings, terminalId);
        // Here an invalid terminal id and missing configuration share the NOT_CONFIGURED code. The
        // client is built first because it is needed below.
        if (client is null || !settings.IsConfigured)
        {
            return Results.Ok(new { ok = false, errorCode = "TOKEN_CLOUD_NOT_CONFIGURED", message = "Kablosuz bağlantı yapılandırılmamış ya da terminal numarası geçersiz." });
        }
        var result = await client.RefreshDeviceAsync(ct);
        return result.Ok
            ? Results.Ok(new { ok = true, snapshot = result.Value })
            : Results.Ok(new { ok = false, errorCode = "TOKEN_BRIDGE_UNREACHABLE", message = "Token bulutuna ulaşılamadı.", detail = result.Detail });
    }

    /// <summary>
    /// Operatör kaydı: cihazda işlemin oluşmadığı onayı zorunludur. Fiş kanıtlı bir sepet
    /// bırakılamaz (TOKEN_BASKET_HAS_RECEIPT).
    ///
    /// Sepet bir satışa bağlıysa ve cihaz doğrulanmış iptal kanıtı döndürürse satış
    /// otomatik iptal edilir.
    /// </summary>
    private static async Task<IResult> AbandonAsync(
        string basketId, AbandonBasketRequest request, System.Security.Claims.ClaimsPrincipal user,
        IHttpClientFactory http, TokenBridgeSettings settings, TokenCloudSettings cloudSettings,
        FiscalCoordinator fiscal, SalesService sales, ILoggerFactory logs,
        string? terminalId, CancellationToken ct)
    {
        // The check runs before any device call, so an unconfirmed request never reaches the
        // bridge or cloud.
        if (!request.ConfirmedNotProcessedOnDevice)
        {
            return Results.BadRequest(new
            {
                errorCode = "TOKEN_ABANDON_NOT_CONFIRMED",
                message = "Cihaz ekranından işlemin OLUŞMADIĞI (fiş kesilmedi, kart çekilmedi) doğrulanmadan işlem bırakılamaz."
            });
        }

        var scope = AuthenticatedScope.From(user);
        // A null terminalId selects the wired bridge. A terminalId that fails validation also
        // falls back to the bridge client instead of returning an error, so the abandon request
        // then goes to the bridge.
        ITokenBridgeClient client = terminalId is null
            ? Client(http, settings)
            // Kablosuz sepet kablosuz terminalde; geçersiz terminalde köprüye düşülür.
            : CloudClient(http, cloudSettings, terminalId) ?? Client(http, settings);

        // The confirmation can be sent as a literal true because only confirmed requests get this
        // far.
        var result = await client.AbandonAsync(basketId, new AbandonRequest
        {
            ConfirmedNotProcessedOnDevice = true,
            Operator = scope.UserId
        }, ct);

        if (!result.Ok)
        {
            // The receipt case is checked before the generic 409 mapping so it always gets its own
            // recovery-screen message, whatever HTTP status came with it.
            if (result.ErrorCode == "TOKEN_BASKET_HAS_RECEIPT")
            {
                // Fiş kesilmiş olabilir: bırakılamaz, operatöre açık mesajla
                // kurtarma ekranı yönlendirmesi dönülür.
                logs.CreateLogger("TokenBridge").LogWarning(
                    "Token sepeti bırakma REDDEDİLDİ (fiş kanıtı var): basket={Basket} user={User} detail={Detail}",
                    basketId, scope.UserId, result.Detail);
                return Results.Conflict(new
                {
                    errorCode = "TOKEN_BASKET_HAS_RECEIPT",
                    message = "Bu işlemde fiş kesilmiş olabilir (cihaz fiş numarası/başarı bildirdi); işlem bırakılamaz. Cihaz ekranından/fişten doğrulayıp satışı kurtarma ekranından sonuçlandırın.",
                    detail = result.Detail
                });
            }
            // Any other 409 is reported as a refusal, with the client's detail as the message.
            // Every other failure becomes 502.
            return result.HttpStatus == 409
                ? Results.Conflict(new { errorCode = "TOKEN_ABANDON_REFUSED", message = result.Detail })
                : Results.Json(new { errorCode = "TOKEN_BRIDGE_UNREACHABLE", message = "Token köprü servisine ulaşılamadı.", detail = result.Detail }, statusCode: 502);
        }

        // A successful call can still carry no record. That is reported as not found rather than
        // released.
        var record = result.Value;
        if (record is null)
        {
            return Results.NotFound(new { errorCode = "TOKEN_BASKET_NOT_FOUND", message = "Sepet köprü kayıtlarında yok." });
        }

        // The basket is already released at this point. Any later failure in sale recovery or
        // voiding never undoes that, and the response still says basketReleased = true.
        var log = logs.CreateLogger("TokenBridge");
        log.LogWarning(
            "Token sepeti OPERATÖR tarafından bırakıldı: basket={Basket} sale={Sale} tx={Tx} user={User}",
            record.BasketId, record.SaleId, record.DeviceTransactionId, scope.UserId);

        // Cihaz doğrulanmış iptal kanıtı döndürürse satış tek çağrıda iptal edilir;
        // sonucu sepet yanıtına eklenir.
        string? status = null;
        string? message = null;
        var voided = false;
        string? voidError = null;
        // A basket with no linked sale skips recovery and voiding entirely.
        if (string.IsNullOrEmpty(record.SaleId))
        {
            return Results.Ok(new
            {
                basketReleased = true,
                basketId = record.BasketId,
                saleId = (string?)null,
                fiscalStatus = (string?)null,
                saleVoided = false,
                saleVoidError = (string?)null,
                message = "Sepet Token'dan silindi (bir Drabeno satışına bağlı değildi)."
            });
        }

        try
        {
            // If recovery throws, status and message stay null and the sale is left as it is. The
            // response then carries a null message.
            var outcome = await fiscal.RecoverAsync(record.SaleId, record.DeviceTransactionId, ct);
            status = outcome.FiscalStatus;
            message = outcome.UserMessage;
            // The sale is voided only when the device confirmed the cancellation. Otherwise only
            // the refreshed fiscal status is returned.
            if (outcome.DeviceConfirmedCancelled)
            {
                try
                {
                    // Önce yarım satış iptali (stok iadesi yok — hiç stoğa
                    // yansımamıştı); o yoksa tahsilatlı düz iptal (stok yan etkili).
                    var abandoned = await sales.AbandonUnfiscalizedSaleAsync(record.SaleId, ct);
                    if (!abandoned)
                    {
                        await sales.CancelSaleAsync(record.SaleId, scope.TenantId, scope.BranchId,
                            scope.TerminalId, scope.UserId, ct);
                    }
                    // This is set after either path succeeds. If AbandonUnfiscalizedSaleAsync
                    // returns false, the result of CancelSaleAsync decides.
                    voided = true;
                }
                catch (Exception voidEx)
                {
                    // A void failure is kept apart from a recovery failure, so the response shows
                    // saleVoided = false with the void error.
                    voidError = voidEx.Message;
                    log.LogWarning(voidEx, "Bırakılan Token sepeti için satış otomatik iptal edilemedi; elle iptal gerekir. sale={Sale}", record.SaleId);
                }
            }
        }
        catch (Exception e)
        {
            log.LogWarning(e, "Bırakılan Token sepeti sonrası satış durumu tazelenemedi; mutabakat devralacak. sale={Sale}", record.SaleId);
        }

        // Message precedence: the fixed success text if voided, otherwise the void error,
        // otherwise the recovery outcome's message.
        return Results.Ok(new
        {
            basketReleased = true,
            basketId = record.BasketId,
            saleId = record.SaleId,
            fiscalStatus = status,
            saleVoided = voided,
            saleVoidError = voidError,
            message = voided ? "Cihazda işlem oluşmadığı doğrulandı; satış geri alındı." : (voidError ?? message)
        });
    }

    /// <summary>
    /// The flag defaults to false when missing from the body, which is rejected as not confirmed.
    /// </summary>
    public sealed record AbandonBasketRequest(bool ConfirmedNotProcessedOnDevice);
}
