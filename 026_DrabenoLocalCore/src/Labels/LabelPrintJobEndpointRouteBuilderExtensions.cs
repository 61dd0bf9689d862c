/*
 * Exposes authorized back-office HTTP endpoints to list, fetch, create, cancel and retry label
 * print jobs. Each handler builds an AuthenticatedScope from the caller's claims and passes the
 * work to LabelPrintJobService. The handlers keep no state and only turn the service's results
 * into status codes and JSON bodies: 404 for a missing item, 409 when cancel or retry is refused,
 * and 400 for other creation errors.
 */
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Labels;

public static class LabelPrintJobEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Every route requires an authenticated user, and the same builder is returned so more
    /// mappings can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapLabelPrintJobEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/label-print-jobs", ListAsync)
            .RequireAuthorization();
        app.MapGet("/backoffice/label-print-jobs/{id}", GetAsync)
            .RequireAuthorization();
        app.MapPost("/backoffice/label-print-jobs", CreateAsync)
            .RequireAuthorization();
        app.MapPost("/backoffice/label-print-jobs/{id}/cancel", CancelAsync)
            .RequireAuthorization();
        app.MapPost("/backoffice/label-print-jobs/{id}/retry-failed", RetryFailedAsync)
            .RequireAuthorization();

        return app;
    }

    private static async Task<IResult> ListAsync(
        ClaimsPrincipal user,
        LabelPrintJobService service,
        CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        // The list is wrapped as an object with a jobs property instead of being returned as a
        // bare array.
        IReadOnlyList<object> jobs = await service.ListJobsAsync(scope, ct);
        return Results.Ok(new { jobs });
    }

    private static async Task<IResult> GetAsync(
        string id,
        ClaimsPrincipal user,
        LabelPrintJobService service,
        CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        object? job = await service.GetJobAsync(scope, id, ct);
        // A null from the service becomes 404, with a fixed code alongside the message.
        return job is null
            ? Results.NotFound(new { error = "Baskı işi bulunamadı.", code = "LABEL_PRINT_JOB_NOT_FOUND" })
            : Results.Ok(job);
    }

    private static async Task<IResult> CreateAsync(
        CreateLabelPrintJobRequest request,
        HttpContext http,
        LabelPrintJobService service,
        CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(http.User);
        // The header is read raw and unchecked; if it was sent more than once, StringValues joins
        // the values into one comma-separated key.
        string idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
        (string JobId, bool Deduplicated, string? Error, string? ErrorCode) result =
            await service.CreateJobAsync(scope, request, idempotencyKey, ct);

        // Failure is decided by Error alone, and a null ErrorCode falls through to 400.
        if (result.Error is not null)
        {
            // Only these three codes, which name a missing template or printer, map to 404; every
            // other code becomes 400.
            return result.ErrorCode is "LABEL_TEMPLATE_NOT_FOUND"
                or "LABEL_PRINTER_NOT_FOUND"
                or "RECEIPT_PRINTER_NOT_FOUND"
                ? Results.NotFound(new { error = result.Error, code = result.ErrorCode })
                : Results.BadRequest(new { error = result.Error, code = result.ErrorCode });
        }

        // On success the job id is returned with the service's Deduplicated flag unchanged.
        return Results.Ok(new { jobId = result.JobId, deduplicated = result.Deduplicated });
    }

    private static async Task<IResult> CancelAsync(
        string id,
        ClaimsPrincipal user,
        LabelPrintJobService service,
        CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        // A false result covers both a missing job and one the service refuses to cancel; both
        // give the same 409.
        bool cancelled = await service.CancelJobAsync(scope, id, ct);
        return cancelled
            ? Results.Ok(new { success = true })
            : Results.Conflict(new
            {
                error = "İş bulunamadı veya artık iptal edilemez (yalnızca 'Bekliyor' durumundaki işler iptal edilebilir).",
                code = "CANNOT_CANCEL",
            });
    }

    private static async Task<IResult> RetryFailedAsync(
        string id,
        ClaimsPrincipal user,
        LabelPrintJobService service,
        CancellationToken ct)
    {
        AuthenticatedScope scope = AuthenticatedScope.From(user);
        // As with cancel, false always becomes 409, even when the id itself does not exist.
        bool retried = await service.RetryFailedAsync(scope, id, ct);
        return retried
            ? Results.Ok(new { success = true })
            : Results.Conflict(new { error = "Yeniden denenecek hatalı öğe bulunamadı.", code = "NOTHING_TO_RETRY" });
    }
}
