/*
 * Exposes four HTTP endpoints under /sales/{saleId}/einvoice that let a tenant operator read a
 * sale's e-document state, ask for a resend, download the document file and request cancellation.
 * Each handler takes the tenant from the caller's claims through AuthenticatedScope, so a document
 * is looked up only within that tenant. Read, resend and cancel hand off to SaleEInvoiceService
 * and turn its outcome enum into an HTTP status with a JSON body. The file download instead reads
 * the document row and calls the vendor API itself, after checking the service's CanDownload rule.
 */
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.EInvoice.HizliEConnect;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Tenant operatörü satışın e-Belge (e-Fatura/e-Arşiv) durumunu okur, yeniden gönderir, dosyasını alır ve iptal eder.
/// </summary>
/// <remarks>
/// Okuma, yeniden gönderim ve dosya <see cref="ReadPolicy"/> ister; iptal <c>sale.refund</c> ister.
/// </remarks>
public static class SaleEInvoiceEndpoints
{
    /// <summary>Okuma/işlem izni.</summary>
    public const string ReadPolicy = "sale-einvoice-read";

    /// <summary>
    /// Extension method that returns the same builder so callers can chain it. Three routes share
    /// ReadPolicy, while cancel needs the separate "sale.refund" policy.
    /// </summary>
    public static IEndpointRouteBuilder MapSaleEInvoiceEndpoints(this IEndpointRouteBuilder app)
    {
        // The {saleId} route segment binds by name to the saleId parameter of each handler below.
        var group = app.MapGroup("/sales/{saleId}/einvoice");

        group.MapGet("", GetAsync)
            .RequireAuthorization(ReadPolicy)
            .Produces<SaleEInvoiceResponse>();

        group.MapPost("/resend", ResendAsync)
            .RequireAuthorization(ReadPolicy)
            .Produces<SaleEInvoiceResponse>();

        group.MapGet("/file", FileAsync)
            .RequireAuthorization(ReadPolicy)
            .Produces(200, contentType: "application/pdf", additionalContentTypes: "text/html");

        group.MapPost("/cancel", CancelAsync)
            .RequireAuthorization("sale.refund")
            .Produces<SaleEInvoiceResponse>();

        return app;
    }

    // ---- GET ------------------------------------------------------------------

    private static async Task<IResult> GetAsync(
        string saleId, ClaimsPrincipal user, SaleEInvoiceService service, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        SaleEInvoiceResponse? response = await service.GetResponseAsync(scope.TenantId, saleId, ct);
        // A null response means this tenant has no document row for the sale, so the shared 404
        // body is returned.
        return response is null ? NotFoundResult : Results.Ok(response);
    }

    // ---- POST resend ----------------------------------------------------------

    private static async Task<IResult> ResendAsync(
        string saleId, ClaimsPrincipal user, SaleEInvoiceService service, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        (SaleEInvoiceActionOutcome outcome, SaleEInvoiceResponse? response) =
            await service.ResendAsync(scope.TenantId, saleId, ct);

        // Any outcome other than Ok or NotFound, in practice NotAllowed, becomes a 409 with one
        // fixed resend message.
        return outcome switch
        {
            SaleEInvoiceActionOutcome.Ok => Results.Ok(response),
            SaleEInvoiceActionOutcome.NotFound => NotFoundResult,
            _ => Error(409, "EINVOICE_RESEND_NOT_ALLOWED",
                "Bu e-Belge yeniden gönderilemez (yalnız hatalı ya da gönderilememiş belge yeniden gönderilir)."),
        };
    }

    // ---- POST cancel ----------------------------------------------------------

    private static async Task<IResult> CancelAsync(
        string saleId, SaleEInvoiceCancelRequest request, ClaimsPrincipal user,
        SaleEInvoiceService service, CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        (SaleEInvoiceActionOutcome outcome, SaleEInvoiceResponse? response) =
            await service.RequestCancelAsync(scope.TenantId, saleId, request?.Reason, ct);

        // ReasonRequired is the only 400 because it is an input problem; NotSupported (not
        // e-Arşiv) and the default NotAllowed are 409 state conflicts.
        return outcome switch
        {
            SaleEInvoiceActionOutcome.Ok => Results.Ok(response),
            SaleEInvoiceActionOutcome.NotFound => NotFoundResult,
            SaleEInvoiceActionOutcome.NotSupported => Error(409, "EINVOICE_CANCEL_NOT_SUPPORTED",
                "e-Fatura API ile iptal edilemez: alıcı iade faturası düzenlemeli ya da GİB portalı/itiraz süreci işletilmeli."),
            SaleEInvoiceActionOutcome.ReasonRequired => Error(400, "EINVOICE_CANCEL_REASON_REQUIRED",
                "İptal nedeni zorunludur."),
            _ => Error(409, "EINVOICE_CANCEL_NOT_ALLOWED", "Bu durumdaki e-Belge iptal edilemez."),
        };
    }

    // ---- GET file -------------------------------------------------------------

    /// <summary>
    /// e-Belge dosyasını sağlayıcıdan PDF ya da HTML olarak alır; tarayıcıda açılsın diye <c>inline</c> döner.
    /// </summary>
    private static async Task<IResult> FileAsync(
        string saleId, string type, HttpContext http, ClaimsPrincipal user,
        SaleEInvoiceDocumentStore docs, IHizliEConnectApi api,
        ILoggerFactory loggers, CancellationToken ct)
    {
        // Normalises the type query value, so " pdf " or "Html" are accepted. A missing value
        // stays null and fails the check below.
        string? tur = type?.Trim().ToUpperInvariant();
        if (tur is not ("PDF" or "HTML"))
        {
            return Error(400, "EINVOICE_FILE_TYPE_INVALID", "Dosya türü PDF ya da HTML olmalı.");
        }

        AuthenticatedScope scope = AuthenticatedScope.From(user);
        SaleEInvoiceDocumentRow? doc = await docs.GetAsync(scope.TenantId, saleId, ct);
        if (doc is null) return NotFoundResult;
        // Checked before any vendor call, so documents that were never sent cost no request to the
        // provider.
        if (!SaleEInvoiceService.CanDownload(doc))
        {
            return Error(409, "EINVOICE_FILE_NOT_READY", "e-Belge henüz satıcıya iletilmedi; dosya alınamaz.");
        }

        // Operasyon seçimi satırın uygulama tipine bağlı.
        EConnectCall<DocumentContent> call = await api.GetDocumentFileAsync(
            scope.TenantId, EInvoiceKinds.ListAppType(doc.AppType), doc.Uuid, tur, ct);

        // Success needs both a transport-level Ok and the vendor's IsSucceeded flag. An empty or
        // missing DocumentFile falls through to the error path below.
        if (call.Ok && call.Value is { IsSucceeded: true } content)
        {
            byte[]? bytes = content.DocumentFile;
            if (bytes is { Length: > 0 })
            {
                var extension = tur == "PDF" ? "pdf" : "html";
                // Falls back to the UUID when InvoiceId is blank. For example, an empty InvoiceId
                // with type PDF gives "<uuid>.pdf".
                var fileName = (string.IsNullOrWhiteSpace(doc.InvoiceId) ? doc.Uuid : doc.InvoiceId) + "." + extension;
                // Tarayıcı dosyayı inline açsın.
                http.Response.Headers.ContentDisposition = $"inline; filename=\"{fileName}\"";
                return Results.Bytes(bytes, contentType: tur == "PDF" ? "application/pdf" : "text/html; charset=utf-8");
            }
        }

        loggers.CreateLogger("EInvoice")
            .LogWarning("e-Belge dosyası alınamadı ({Outcome}). sale={SaleId}", call.Outcome, saleId);
        // Splits failures into two kinds. If the call did not succeed and its outcome is neither
        // Rejected nor Failed, the vendor was unreachable and the result is 503. A Rejected or
        // Failed outcome, or an Ok call without a usable file, ends as 502.
        if (call.Outcome is not (EConnectCallOutcome.Rejected or EConnectCallOutcome.Failed) && !call.Ok)
        {
            return Error(503, "EINVOICE_VENDOR_UNAVAILABLE",
                "e-Belge sağlayıcısına ulaşılamadı; biraz sonra tekrar deneyin.");
        }

        // Sağlayıcıdan gelen serbest metin maskelenir.
        string? vendorMessage = EInvoiceRedaction.Mask(call.Message ?? call.Value?.Message);
        // The masked vendor text is appended after a colon only when it is non-empty; otherwise
        // the message ends with a period.
        return Error(502, "EINVOICE_VENDOR_REJECTED",
            "e-Belge sağlayıcısı dosyayı vermedi" + (vendorMessage is { Length: > 0 } ? ": " + vendorMessage : "."));
    }

    // ---- helpers --------------------------------------------------------------

    private static readonly IResult NotFoundResult = Error(404, "EINVOICE_DOCUMENT_NOT_FOUND", "Bu satışın e-Belgesi yok.");

    /// <summary>
    /// Every error body has the shape { error, message }, with error carrying the machine-readable
    /// code.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message }, statusCode: status);
}
