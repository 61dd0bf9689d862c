/*
 * Maps two catalog routes: a POST that normalizes the requested mode, sends it with optional
 * minutes and the caller's scope to ProductSoldOutService, and turns the outcome into 400, 404 or
 * 200; and a GET that wraps the service's list in a data envelope.
 */
using System.Security.Claims;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Catalog;

public sealed record SetProductSoldOutRequest(string Mode, int? Minutes);

/// <summary>Ürünü QR menüden geçici satışa kapatan/açan endpoint'ler.</summary>
public static class ProductSoldOutEndpoints
{
    public static IEndpointRouteBuilder MapProductSoldOutEndpoints(this IEndpointRouteBuilder app)
    {
        // The publish-trigger filter is attached to this POST route only, so reads through the GET
        // route below never run it.
        app.MapPost("/catalog/products/{id}/sold-out", SetAsync)
            .RequireAuthorization("product.sold_out")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();

        app.MapGet("/catalog/sold-out", ListAsync)
            .RequireAuthorization("product.view");

        return app;
    }

    private static async Task<IResult> SetAsync(
        string id,
        SetProductSoldOutRequest request,
        ClaimsPrincipal user,
        ProductSoldOutService svc,
        CancellationToken ct)
    {
        SoldOutResult? result;
        try
        {
            result = await svc.SetAsync(
                AuthenticatedScope.From(user),
                id,
                request.Mode?.Trim().ToLowerInvariant() ?? "",
                request.Minutes,
                ct);
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException maps to 400 with this fixed code; other exceptions propagate.
            return Results.BadRequest(new { error = ex.Message, code = "SOLD_OUT_MODE_INVALID" });
        }

        // A null result from the service means no matching product was found.
        return result is null
            ? Results.NotFound(new { error = "Ürün bulunamadı." })
            : Results.Ok(result);
    }

    private static async Task<IResult> ListAsync(
        ClaimsPrincipal user,
        ProductSoldOutService svc,
        CancellationToken ct)
    {
        var products = await svc.ListAsync(AuthenticatedScope.From(user), ct);
        return Results.Ok(new { data = products });
    }
}

public sealed record SoldOutProduct(
    string ProductId,
    string Name,
    DateTimeOffset SoldOutUntil,
    bool Indefinite,
    IReadOnlyList<SoldOutPlatformIssue> PlatformIssues);

public sealed record SoldOutPlatformIssue(string ProviderCode, string Message);
