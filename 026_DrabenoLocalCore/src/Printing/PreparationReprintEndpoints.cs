/*
 * Accepts a reprint request for a sale's preparation output, sends it to both the label service
 * and the receipt print queue, and returns the jobs each of them created.
 */
namespace Drabeno.LocalCore.Printing;

using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;

/// <summary>
/// A null PrinterProfileId is passed unchanged to both services.
/// </summary>
public sealed record ReprintPreparationRequest(string SaleId, string? PrinterProfileId);

public static class PreparationReprintEndpointExtensions
{
    public static IEndpointRouteBuilder MapPreparationReprintEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/printing/preparation/reprint", ReprintAsync).RequireAuthorization("printer.manage");
        return app;
    }

    private static async Task<IResult> ReprintAsync(ReprintPreparationRequest request, HttpContext http, PrintQueueService queue, Drabeno.LocalCore.Labels.PreparationLabels.PreparationLabelService labels, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.SaleId)) return Results.BadRequest(new { error = "Satış kimliği zorunludur." });
        var scope = AuthenticatedScope.From(http.User);
        // Labels are queued first and outside the try, so their errors propagate. An
        // InvalidOperationException on the receipt side still returns 200 with empty receiptJobs
        // when label jobs were queued; it becomes a 400 carrying its message only when no label
        // job exists.
        var labelJobs = await labels.ReprintForSaleAsync(scope, request.SaleId, request.PrinterProfileId, ct);
        try
        {
            var receiptJobs = await queue.ReprintPreparationAsync(scope.TenantId, scope.BranchId, scope.TerminalId, request.SaleId, request.PrinterProfileId, scope.UserId, ct);
            return Results.Ok(new { receiptJobs, labelJobs });
        }
        catch (InvalidOperationException ex)
        {
            if (labelJobs.Count > 0) return Results.Ok(new { receiptJobs = Array.Empty<PrintJobSummary>(), labelJobs });
            return Results.BadRequest(new { error = ex.Message });
        }
    }
}
