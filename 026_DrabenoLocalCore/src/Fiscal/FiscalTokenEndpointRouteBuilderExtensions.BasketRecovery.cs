/*
 * Lets an operator abandon a Token basket, behind a recovery permission. The request must confirm
 * that nothing happened on the device. The handler then picks the cloud client for a wireless
 * terminal or the local bridge client otherwise, and asks it to release the basket. Bridge
 * refusals are mapped to 409, 502 or 404 responses. Once the basket is released, a linked sale has
 * its fiscal state refreshed, and it is voided only if the device confirms the cancellation.
 * Failures in that step are logged and reported in the body; they never undo the release, which is
 * always answered with 200.
 */
using Drabeno.Drivers.Fiscal.TokenXConnect;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Sales;
using Drabeno.TokenBridge;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

public static partial class FiscalTokenEndpointRouteBuilderExtensions
{
    static partial void MapBasketRecoveryEndpoints(IEndpointRouteBuilder app)
    {
        // terminalId is not part of the route template, so minimal API binding reads it from the
        // query string.
        app.MapPost("/fiscal-devices/token/baskets/{basketId}/abandon", AbandonAsync)
           .RequireAuthorization("sale.fiscal.recover");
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
        // An unconfirmed request gets a 400 before any bridge call is made.
        if (!request.ConfirmedNotProcessedOnDevice)
        {
            return Results.BadRequest(new
            {
                errorCode = "TOKEN_ABANDON_NOT_CONFIRMED",
                message = "Cihaz ekranından işlemin OLUŞMADIĞI (fiş kesilmedi, kart çekilmedi) doğrulanmadan işlem bırakılamaz."
            });
        }

        var scope = AuthenticatedScope.From(user);
        // If CloudClient returns null for the given terminal, the local bridge client is used
        // instead.
        ITokenBridgeClient client = terminalId is null
            ? Client(http, settings)
            // Kablosuz sepet kablosuz terminalde; geçersiz terminalde köprüye düşülür.
            : CloudClient(http, cloudSettings, terminalId) ?? (ITokenBridgeClient)Client(http, settings);

        // The confirmation is forwarded together with the operator's user id, so the bridge can
        // record who released the basket.
        var result = await client.AbandonAsync(basketId, new AbandonRequest
        {
            ConfirmedNotProcessedOnDevice = true,
            Operator = scope.UserId
        }, ct);

        if (!result.Ok)
        {
            // Evidence of a receipt blocks the release; the operator is sent to sale recovery
            // instead.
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
            // Any other 409 means the bridge refused and its detail is shown; every other failure
            // is treated as the bridge being unreachable (502).
            return result.HttpStatus == 409
                ? Results.Conflict(new { errorCode = "TOKEN_ABANDON_REFUSED", message = result.Detail })
                : Results.Json(new { errorCode = "TOKEN_BRIDGE_UNREACHABLE", message = "Token köprü servisine ulaşılamadı.", detail = result.Detail }, statusCode: 502);
        }

        var record = result.Value;
        // A successful call with no record means the basket is unknown to the bridge.
        if (record is null)
        {
            return Results.NotFound(new { errorCode = "TOKEN_BASKET_NOT_FOUND", message = "Sepet köprü kayıtlarında yok." });
        }

        var log = logs.CreateLogger("TokenBridge");
        log.LogWarning(
            "Token sepeti OPERATÖR tarafından bırakıldı: basket={Basket} sale={Sale} tx={Tx} user={User}",
            record.BasketId, record.SaleId, record.DeviceTransactionId, scope.UserId);

        // Cihaz doğrulanmış iptal kanıtı döndürürse satış tek çağrıda iptal edilir;
        // sonucu sepet yanıtına eklenir.
        string? status = null;
        string? message = null;
        var voided = false;
        // These defaults stay null or false if recovery fails or the device does not confirm the
        // cancellation.
        string? voidError = null;
        // A basket with no sale is released without calling RecoverAsync or SalesService.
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

        // If RecoverAsync throws, status and message stay null and the response still reports the
        // basket as released.
        try
        {
            var outcome = await fiscal.RecoverAsync(record.SaleId, record.DeviceTransactionId, ct);
            status = outcome.FiscalStatus;
            message = outcome.UserMessage;
            // Voiding is attempted only with device-confirmed cancellation; without it the sale is
            // left for reconciliation.
            if (outcome.DeviceConfirmedCancelled)
            {
                try
                {
                    // Önce yarım satış iptali (stok iadesi yok — hiç stoğa
                    // yansımamıştı); o yoksa tahsilatlı düz iptal (stok yan etkili).
                    var abandoned = await sales.AbandonUnfiscalizedSaleAsync(record.SaleId, ct);
                    // A false result means the half-finished sale path did not apply, so the
                    // regular cancel runs, with its stock side effects.
                    if (!abandoned)
                    {
                        await sales.CancelSaleAsync(record.SaleId, scope.TenantId, scope.BranchId,
                            scope.TerminalId, scope.UserId, ct);
                    }
                    // voided is set only after one of the two calls has completed without
                    // throwing.
                    voided = true;
                }
                catch (Exception voidEx)
                {
                    // The exception text is returned to the operator, and the sale is left for
                    // manual cancellation.
                    voidError = voidEx.Message;
                    log.LogWarning(voidEx, "Bırakılan Token sepeti için satış otomatik iptal edilemedi; elle iptal gerekir. sale={Sale}", record.SaleId);
                }
            }
        }
        catch (Exception e)
        {
            log.LogWarning(e, "Bırakılan Token sepeti sonrası satış durumu tazelenemedi; mutabakat devralacak. sale={Sale}", record.SaleId);
        }

        // The message comes from the first of these that applies: the fixed text when voided, then
        // the void error, then the recovery message, which may be null.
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
}
