/*
 * Exposes four loyalty redemption routes, all behind the "loyalty.redeem" authorization policy.
 * Each handler reads the caller's scope from the claims principal, hands the request to
 * LoyaltyRedemptionService and returns its result as 200 OK. Prepare and active pass only the
 * tenant id, while reserve and cancel pass the whole scope. Run turns a LoyaltyRedeemException
 * into a JSON error; other exceptions propagate to the pipeline.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Loyalty;

public static class LoyaltyRedeemEndpoints
{
    public static IEndpointRouteBuilder MapLoyaltyRedeemEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/loyalty/redeem/prepare", PrepareAsync).RequireAuthorization("loyalty.redeem");
        app.MapPost("/loyalty/redeem/reserve", ReserveAsync).RequireAuthorization("loyalty.redeem");
        app.MapPost("/loyalty/redeem/cancel", CancelAsync).RequireAuthorization("loyalty.redeem");
        app.MapGet("/loyalty/redeem/active", ActiveAsync).RequireAuthorization("loyalty.redeem");
        return app;
    }

    private static Task<IResult> PrepareAsync(
        LoyaltyRedeemPrepareRequest request,
        ClaimsPrincipal user,
        LoyaltyRedemptionService service,
        CancellationToken ct) => Run(async () =>
    {
        // The service gets only TenantId here, unlike ReserveAsync, which receives the full
        // AuthenticatedScope.
        LoyaltyRedeemPreparation preparation = await service.PrepareAsync(AuthenticatedScope.From(user).TenantId, request, ct);
        return Results.Ok(preparation);
    });

    private static Task<IResult> ReserveAsync(
        LoyaltyRedeemReserveRequest request,
        ClaimsPrincipal user,
        LoyaltyRedemptionService service,
        CancellationToken ct) => Run(async () =>
    {
        LoyaltyRedemptionView view = await service.ReserveAsync(AuthenticatedScope.From(user), request, ct);
        return Results.Ok(view);
    });

    private static Task<IResult> CancelAsync(
        LoyaltyRedeemCancelRequest request,
        ClaimsPrincipal user,
        LoyaltyRedemptionService service,
        CancellationToken ct) => Run(async () =>
    {
        bool cancelled = await service.CancelAsync(AuthenticatedScope.From(user), request, ct);
        // The boolean is wrapped in an anonymous object, so the body is a JSON object with a
        // cancelled field rather than a bare true or false.
        return Results.Ok(new { cancelled });
    });

    private static Task<IResult> ActiveAsync(
        string? saleId,
        string? checkId,
        ClaimsPrincipal user,
        LoyaltyRedemptionService service,
        CancellationToken ct) => Run(async () =>
    {
        LoyaltyRedemptionView? view = await service.GetActiveAsync(AuthenticatedScope.From(user).TenantId, saleId, checkId, ct);
        // A null view still yields 200 OK, with the view field set to null.
        return Results.Ok(new { view });
    });

    private static async Task<IResult> Run(Func<Task<IResult>> action)
    {
        try
        {
            return await action();
        }
        catch (LoyaltyRedeemException ex)
        {
            // The error body carries the exception's message and code, and the status comes from
            // ex.HttpStatus instead of a fixed value.
            return Results.Json(new { message = ex.Message, code = ex.Code }, statusCode: ex.HttpStatus);
        }
    }
}
