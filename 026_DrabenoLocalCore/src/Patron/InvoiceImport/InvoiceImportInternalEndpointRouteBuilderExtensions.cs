/*
 * Serves the invoice stock-entry internal API under one route group, and every request first
 * passes PatronServiceAuthFilter. Apart from /config, each handler checks the feature gate,
 * resolves the patron scope from the request, and then calls the matching InvoiceImportService
 * method with that scope. A failed service result carries an InvoiceImportError, which Error turns
 * into a JSON body with a status chosen from its code. A successful result returns the service's
 * payload as 200. Only upload reads and checks a multipart file, doing so before scope resolution
 * and buffering the file in memory for the service.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Faturadan Stok Girişi — /internal/patron uç noktaları (PatronServiceAuthFilter). Her uçta
/// InvoiceImportOptions kapısı uygulanır.
/// </summary>
public static class InvoiceImportInternalEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapInvoiceImportInternalEndpoints(this IEndpointRouteBuilder app)
    {
        // AllowAnonymous lets requests past the authorization policy layer, so the endpoint filter
        // added next is what screens callers on these routes.
        var group = app.MapGroup("/internal/patron/invoice-import")
            .AllowAnonymous()
            .AddEndpointFilter<PatronServiceAuthFilter>();

        // /config skips the gate, so a client can learn that the feature is off instead of getting
        // a 404. PdfEnabled and PhotoEnabled report true only when Enabled is also true.
        group.MapGet("/config", (InvoiceImportOptions options) =>
            Results.Ok(new InvoiceImportConfig(
                Enabled: options.Enabled,
                XmlEnabled: options.Enabled,
                PdfEnabled: options.Enabled && options.PdfLlmEnabled,
                PhotoEnabled: options.Enabled && options.PhotoVisionEnabled)));

        // The gate is not a group filter, so upload, line edit, commit and cancel each repeat the
        // gate and scope checks themselves.
        group.MapPost("/upload", UploadAsync);
        group.MapPost("/review/line", UpdateLineAsync);
        group.MapPost("/commit", CommitAsync);
        group.MapPost("/cancel", CancelAsync);
        return app;
    }

    // Disabled → NotFound zarfı; etkin ise null (devam).
    private static IResult Gate(InvoiceImportOptions options) =>
        options.Enabled
            ? null!
            : Results.NotFound(new { message = "Faturadan Stok Girişi bu kurulumda etkin değil.", code = "INVOICE_IMPORT_DISABLED" });

    private static IResult Error(InvoiceImportError e)
    {
        // Only the five listed codes get a specific status; any other code, such as NO_FILE from
        // UploadAsync, falls through to 400.
        var status = e.Code switch
        {
            "STAGING_NOT_FOUND" or "LINE_NOT_FOUND" => StatusCodes.Status404NotFound,
            "STAGING_ALREADY_USED" => StatusCodes.Status409Conflict,
            "UNSUPPORTED_FILE" => StatusCodes.Status415UnsupportedMediaType,
            "FILE_TOO_LARGE" => StatusCodes.Status413PayloadTooLarge,
            _ => StatusCodes.Status400BadRequest,
        };
        return Results.Json(new { message = e.Message, code = e.Code }, statusCode: status);
    }

    /// <summary>Multipart upload → kapsam çözümlemesi → çıkarım → InvoiceImportReview.</summary>
    private static async Task<IResult> UploadAsync(
        HttpContext http,
        InvoiceImportService service,
        InvoiceImportOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        // Gate yields null when Enabled is true and otherwise a 404 with code
        // INVOICE_IMPORT_DISABLED. Checking it first means a disabled install never reads the
        // upload form.
        var gate = Gate(options);
        if (gate is not null)
        {
            return gate;
        }

        // ReadFormAsync would throw on a non-form content type, so that case is answered as
        // NO_FILE instead.
        if (!http.Request.HasFormContentType)
        {
            return Error(new InvoiceImportError("NO_FILE", "Dosya bulunamadı (multipart/form-data bekleniyor)."));
        }

        var form = await http.Request.ReadFormAsync(ct);
        // A part named "file" is preferred; otherwise the first uploaded part is taken, so a
        // client may use any field name.
        var file = form.Files["file"] ?? form.Files.FirstOrDefault();
        if (file is null || file.Length == 0)
        {
            return Error(new InvoiceImportError("NO_FILE", "Yüklenecek dosya bulunamadı."));
        }

        // With the default MaxUploadBytes of 10_000_000, a 10_000_001-byte file is refused here
        // with 413 through Error, before any scope lookup.
        if (file.Length > options.MaxUploadBytes)
        {
            return Error(new InvoiceImportError("FILE_TOO_LARGE", "Dosya çok büyük (en fazla 10 MB)."));
        }

        // Scope resolution comes after the cheap file checks, so malformed uploads are refused
        // without calling the installation service.
        var resolution = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null)
        {
            return resolution.Error;
        }

        // The whole file is copied into a byte array, bounded by the size check above, and both
        // streams are disposed when the method returns.
        await using var stream = file.OpenReadStream();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms, ct);
        // A missing content type or file name falls back to a generic binary type or "invoice", so
        // the service always receives non-null values.
        var source = new InvoiceSource(ms.ToArray(), file.ContentType ?? "application/octet-stream", file.FileName ?? "invoice");

        var result = await service.UploadAsync(resolution.Scope, resolution.PatronUserId, source, ct);
        return result.Error is not null ? Error(result.Error) : Results.Ok(result.Review);
    }

    /// <summary>Tek satır düzeltme.</summary>
    private static async Task<IResult> UpdateLineAsync(
        InvoiceImportUpdateLineRequest request,
        HttpContext http,
        InvoiceImportService service,
        InvoiceImportOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null)
        {
            return gate;
        }

        var resolution = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null)
        {
            return resolution.Error;
        }

        // Only the scope goes to the service here; unlike upload, no patron user id is passed.
        var result = await service.UpdateLineAsync(resolution.Scope, request, ct);
        return result.Error is not null ? Error(result.Error) : Results.Ok(result.Line);
    }

    /// <summary>Onay + uygulama.</summary>
    private static async Task<IResult> CommitAsync(
        InvoiceImportCommitRequest request,
        HttpContext http,
        InvoiceImportService service,
        InvoiceImportOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null)
        {
            return gate;
        }

        var resolution = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null)
        {
            return resolution.Error;
        }

        var outcome = await service.CommitAsync(resolution.Scope, request, ct);
        return outcome.Error is not null ? Error(outcome.Error) : Results.Ok(outcome.Result);
    }

    /// <summary>İptal.</summary>
    private static async Task<IResult> CancelAsync(
        InvoiceImportCancelRequest request,
        HttpContext http,
        InvoiceImportService service,
        InvoiceImportOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null)
        {
            return gate;
        }

        var resolution = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (resolution.Error is not null)
        {
            return resolution.Error;
        }

        // The result of CancelAsync is not inspected, so the reply is removed = true whenever
        // scope resolution succeeds.
        await service.CancelAsync(resolution.Scope, request.StagingId, ct);
        return Results.Ok(new { removed = true });
    }
}
