/*
 * Exposes the patron-facing API under /api/patron as a thin relay in which each route forwards to
 * a matching /internal/patron path through LocalCoreClient, tagged with the patron user id read
 * from the request items. Read routes pass only the path and the query string. Write routes first
 * read the JSON body and pass it on unchanged, and the invoice upload streams one form file as
 * multipart. Every reply goes through MapResult, which turns an unreachable store device into 503
 * and otherwise mirrors the upstream status and JSON body.
 */
using Drabeno.PatronGateway.Auth;
using System.Net.Http.Json;

namespace Drabeno.PatronGateway.Endpoints;

public static class PatronDataEndpoints
{
    /// <summary>
    /// Upper limit in bytes for an invoice upload; the check is strictly greater-than, so a file of
    /// exactly 15,000,000 bytes passes and one of 15,000,001 bytes gets 413.
    /// </summary>
    private const long MaxUploadBytes = 15_000_000;

    public static IEndpointRouteBuilder MapPatronDataEndpoints(this IEndpointRouteBuilder app)
    {
        // The session filter on the group runs before every route mapped below, including the ones
        // built in loops; routes that change data also carry the CSRF filter.
        var group = app.MapGroup("/api/patron")
            .AddEndpointFilter<PatronSessionRequiredFilter>();

        // QueryString includes its leading '?' or is empty, so /dashboard?from=1 forwards to
        // /internal/patron/dashboard?from=1 and a bare call forwards with no query.
        group.MapGet("/dashboard", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, $"/internal/patron/dashboard{http.Request.QueryString}", null, ct));

        group.MapGet("/categories", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, "/internal/patron/categories", null, ct));
        group.MapGet("/suppliers", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, $"/internal/patron/suppliers{http.Request.QueryString}", null, ct));
        group.MapGet("/products", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, $"/internal/patron/products{http.Request.QueryString}", null, ct));
        group.MapGet("/products/{id}", async (string id, HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, $"/internal/patron/products/{id}", null, ct));
        group.MapGet("/capabilities", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, "/internal/patron/capabilities", null, ct));

        group.MapGet("/products/{id}/variants", async (string id, HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, $"/internal/patron/products/{id}/variants", null, ct));
        // The barcode is escaped so characters such as '/' or '?' stay inside one path segment;
        // ab/c is sent as ab%2Fc.
        group.MapGet("/products/by-barcode/{barcode}", async (string barcode, HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, $"/internal/patron/products/by-barcode/{Uri.EscapeDataString(barcode)}", null, ct));
        group.MapGet("/products/new-defaults", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, "/internal/patron/products/new-defaults", null, ct));
        group.MapGet("/products/central-lookup/{barcode}", async (string barcode, HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, $"/internal/patron/products/central-lookup/{Uri.EscapeDataString(barcode)}", null, ct));

        group.MapPost("/products", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
        {
            // The body is read as untyped JSON and forwarded as is, so the gateway does not check
            // its shape and the internal side decides what is accepted.
            var body = await http.Request.ReadFromJsonAsync<object>(ct);
            return await ProxyAsync(http, client, HttpMethod.Post, "/internal/patron/products", body, ct);
        }).AddEndpointFilter<CsrfEndpointFilter>();

        group.MapPatch("/products/{id}/price", async (string id, HttpContext http, LocalCoreClient client, CancellationToken ct) =>
        {
            var body = await http.Request.ReadFromJsonAsync<object>(ct);
            return await ProxyAsync(http, client, HttpMethod.Patch, $"/internal/patron/products/{id}/price", body, ct);
        }).AddEndpointFilter<CsrfEndpointFilter>();

        group.MapPost("/products/bulk-price-preview", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
        {
            var body = await http.Request.ReadFromJsonAsync<object>(ct);
            return await ProxyAsync(http, client, HttpMethod.Post, "/internal/patron/products/bulk-price-preview", body, ct);
        }).AddEndpointFilter<CsrfEndpointFilter>();

        group.MapPost("/products/bulk-price-apply", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
        {
            var body = await http.Request.ReadFromJsonAsync<object>(ct);
            return await ProxyAsync(http, client, HttpMethod.Post, "/internal/patron/products/bulk-price-apply", body, ct);
        }).AddEndpointFilter<CsrfEndpointFilter>();

        group.MapPost("/stock-entries", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
        {
            var body = await http.Request.ReadFromJsonAsync<object>(ct);
            return await ProxyAsync(http, client, HttpMethod.Post, "/internal/patron/stock-entries", body, ct);
        }).AddEndpointFilter<CsrfEndpointFilter>();

        group.MapGet("/stock-ai/config", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, "/internal/patron/stock-ai/config", null, ct));
        // Maps one POST route per conversation step; localPath is built inside the loop so each
        // lambda captures its own target, e.g. /stock-ai/confirm forwards to
        // /internal/patron/stock-ai/confirm.
        foreach (var step in new[] { "message", "select-product", "set-unit", "set-quantity", "set-pack-multiplier", "confirm", "cancel" })
        {
            var localPath = $"/internal/patron/stock-ai/{step}";
            group.MapPost($"/stock-ai/{step}", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            {
                var body = await http.Request.ReadFromJsonAsync<object>(ct);
                return await ProxyAsync(http, client, HttpMethod.Post, localPath, body, ct);
            }).AddEndpointFilter<CsrfEndpointFilter>();
        }

        group.MapGet("/invoice-import/config", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            await ProxyAsync(http, client, HttpMethod.Get, "/internal/patron/invoice-import/config", null, ct));
        group.MapPost("/invoice-import/upload", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
        {
            // Checked before ReadFormAsync, which throws on a non-form content type, so a JSON or
            // empty request gets a 400 NO_FILE reply instead.
            if (!http.Request.HasFormContentType)
            {
                return Results.Json(new { error = "Dosya bulunamadı.", code = "NO_FILE" }, statusCode: 400);
            }
            var form = await http.Request.ReadFormAsync(ct);
            // Prefers the form field named file and falls back to the first uploaded file of any
            // name.
            var file = form.Files["file"] ?? form.Files.FirstOrDefault();
            if (file == null || file.Length == 0)
            {
                return Results.Json(new { error = "Yüklenecek dosya bulunamadı.", code = "NO_FILE" }, statusCode: 400);
            }
            if (file.Length > MaxUploadBytes)
            {
                return Results.Json(new { error = "Dosya çok büyük.", code = "FILE_TOO_LARGE" }, statusCode: 413);
            }
            // Relies on the patron user id having been stored in the request items as a string
            // before the handler runs, the same as ProxyAsync.
            var userId = (string)http.Items["PatronUserId"]!;
            // The stream is disposed when the handler returns, so the upload must be fully sent
            // within the awaited SendMultipartAsync call.
            await using var stream = file.OpenReadStream();
            var result = await client.SendMultipartAsync(
                HttpMethod.Post,
                "/internal/patron/invoice-import/upload",
                userId,
                stream,
                file.FileName ?? "invoice",
                file.ContentType ?? "application/octet-stream",
                ct);
            return MapResult(result);
        }).AddEndpointFilter<CsrfEndpointFilter>();
        // Uses the same per-step pattern as the stock assistant; review/line keeps its slash,
        // giving the route /invoice-import/review/line.
        foreach (var step in new[] { "review/line", "commit", "cancel" })
        {
            var localPath = $"/internal/patron/invoice-import/{step}";
            group.MapPost($"/invoice-import/{step}", async (HttpContext http, LocalCoreClient client, CancellationToken ct) =>
            {
                var body = await http.Request.ReadFromJsonAsync<object>(ct);
                return await ProxyAsync(http, client, HttpMethod.Post, localPath, body, ct);
            }).AddEndpointFilter<CsrfEndpointFilter>();
        }

        return app;
    }

    /// <summary>
    /// Handles three outcomes: an unreachable device becomes 503 STORE_OFFLINE whatever StatusCode
    /// holds, a body is returned as JSON with the upstream status, and otherwise only the status is
    /// sent, so a bodiless 204 stays 204.
    /// </summary>
    private static IResult MapResult(LocalCoreClient.LocalCoreResult result)
    {
        if (!result.Reachable)
        {
            return Results.Json(new { error = "Mağaza cihazı şu anda çevrimdışı.", code = "STORE_OFFLINE" }, statusCode: 503);
        }
        if (result.Body != null)
        {
            return Results.Json(result.Body, statusCode: result.StatusCode);
        }
        return Results.StatusCode(result.StatusCode);
    }

    /// <summary>
    /// Shared by the GET and JSON routes: takes the patron user id from the request items and hands
    /// the method, path and optional body to LocalCoreClient, then maps the outcome with MapResult.
    /// </summary>
    private static async Task<IResult> ProxyAsync(HttpContext http, LocalCoreClient client, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var userId = (string)http.Items["PatronUserId"]!;
        var result = await client.SendAsync(method, path, userId, body, ct);
        return MapResult(result);
    }
}
