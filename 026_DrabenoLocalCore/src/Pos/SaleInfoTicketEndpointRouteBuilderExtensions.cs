/*
 * Exposes a POST endpoint, gated by the sale.create policy, that prints an informational sale
 * ticket through the print queue. Request lines become preparation-ticket items, and the notes and
 * optional discount block are normalized first. Tenant, branch, terminal and cashier name come
 * from the user's claims, not from the body. The queue outcome maps to three answers: ok false
 * when the result is null, ok true on success, or a 409 carrying the error code and user message.
 */
using System.Security.Claims;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Pos;

public static class SaleInfoTicketEndpointRouteBuilderExtensions
{
    public sealed record SaleInfoTicketLineRequest(
        string ProductId,
        string ProductName,
        long QuantityScaled,
        string Unit,
        long UnitPriceMinor,
        long LineTotalMinor,
        string? Note = null);

    public sealed record SaleInfoTicketProCariRequest(
        string RuleName,
        string LevelText,
        long DiscountMinor);

    public sealed record PrintSaleInfoTicketRequest(
        string CustomerName,
        IReadOnlyList<SaleInfoTicketLineRequest> Items,
        long GrandTotalMinor,
        SaleInfoTicketProCariRequest? ProCari = null,
        string? OrderNote = null);

    public static IEndpointRouteBuilder MapSaleInfoTicketEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost(
                "/pos/sales/print-info-ticket",
                PrintTicketAsync)
            .RequireAuthorization("sale.create");
        return app;
    }

    private static async Task<IResult> PrintTicketAsync(
        PrintSaleInfoTicketRequest request,
        ClaimsPrincipal user,
        PrintQueueService queue,
        CancellationToken ct)
    {
        // A null or empty Items list is rejected with 400 before any claims are read.
        if (request.Items is not { Count: > 0 })
        {
            return Results.BadRequest(new { error = "En az bir ürün satırı zorunludur." });
        }

        var scope = AuthenticatedScope.From(user);
        var cashierName = ClaimValue.Required(user, ClaimTypes.Name);
        var items = request.Items
            .Select((line, index) => new PreparationTicketItem(
                $"info-{index}",
                line.ProductId,
                line.ProductName,
                VariantName: null,
                Quantity: new QuantityScaled(line.QuantityScaled),
                UnitName: line.Unit,
                ItemNote: OrderNotes.Normalize(line.Note),
                Modifiers: Array.Empty<string>(),
                UnitPriceMinor: line.UnitPriceMinor,
                LineTotalMinor: line.LineTotalMinor))
            .ToList();

        var result = await queue.PrintSaleInfoTicketAsync(
            scope.TenantId,
            scope.BranchId,
            scope.TerminalId,
            request.CustomerName,
            cashierName,
            items,
            request.GrandTotalMinor,
            ct,
            proCari: request.ProCari is { DiscountMinor: > 0 } pc
                && !string.IsNullOrWhiteSpace(pc.RuleName)
                ? new ReceiptProCari(pc.RuleName.Trim(), pc.LevelText, new MoneyMinor(pc.DiscountMinor))
                : null,
            orderNote: OrderNotes.Normalize(request.OrderNote));

        // A null result still returns HTTP 200 with ok false, so callers must read the ok field
        // rather than rely on the status code.
        if (result is null)
        {
            return Results.Ok(new { ok = false, error = "Fiş yazıcısı yapılandırılmamış." });
        }

        if (result.IsSuccess)
        {
            return Results.Ok(new { ok = true });
        }

        return Results.Json(
            new { ok = false, code = result.Error.Code, userMessage = result.Error.UserMessage },
            statusCode: StatusCodes.Status409Conflict);
    }
}
