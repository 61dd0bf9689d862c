/*
 * Registers the internal HTTP endpoints for an AI-assisted stock-entry conversation under
 * /internal/patron/stock-ai. Every POST handler follows the same sequence: Gate checks that the
 * feature is enabled, then the caller's patron scope is resolved from the request, then the
 * matching StockAiConversationService step runs with the conversation id from the body. The
 * service's returned turn is sent back as 200 OK. Only the config endpoint skips the gate, so it
 * answers even when the feature is off.
 */
using System.Threading;
using System.Threading.Tasks;
using Drabeno.Patron.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>AI Hızlı Stok Girişi endpoint'leri</summary>
public static class StockAiInternalEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Returns the same builder it was given, so the call can be chained with other endpoint
    /// mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapStockAiInternalEndpoints(this IEndpointRouteBuilder app)
    {
        // AllowAnonymous removes the authorization-policy requirement for the whole group, so the
        // access check rests on PatronServiceAuthFilter, which is added to every endpoint in the
        // group.
        var group = app.MapGroup("/internal/patron/stock-ai")
            .AllowAnonymous()
            .AddEndpointFilter<PatronServiceAuthFilter>();

        // This endpoint does not call Gate, so it returns the Enabled flag and the Model name
        // whether or not the feature is enabled.
        group.MapGet("/config", (StockAiOptions options) => Results.Ok(new { options.Enabled, options.Model }));

        // Each POST step below receives a JSON body carrying the ConversationId that ties it to an
        // ongoing conversation.
        group.MapPost("/message", MessageAsync);
        group.MapPost("/select-product", SelectProductAsync);
        group.MapPost("/set-unit", SetUnitAsync);
        group.MapPost("/set-quantity", SetQuantityAsync);
        group.MapPost("/set-pack-multiplier", SetPackMultiplierAsync);
        group.MapPost("/confirm", ConfirmAsync);
        group.MapPost("/cancel", CancelAsync);

        return app;
    }

    /// <summary>
    /// A null result means "continue"; callers return any non-null result at once. When the feature
    /// is disabled they get 404 with code STOCK_AI_DISABLED rather than 403, so the routes appear
    /// absent.
    /// </summary>
    private static IResult Gate(StockAiOptions options)
        => options.Enabled
            ? null
            : Results.NotFound(new { error = "AI Hızlı Stok Girişi bu kurulumda etkin değil.", code = "STOCK_AI_DISABLED" });

    private static async Task<IResult> MessageAsync(
        StockAiMessageRequest request,
        HttpContext http,
        StockAiConversationService service,
        StockAiOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        // The gate runs before input validation, so on a disabled installation even an empty
        // message gets 404, not 400.
        var gate = Gate(options);
        if (gate is not null) return gate;
        // Whitespace-only text such as "   " is rejected here with 400 EMPTY_MESSAGE, before any
        // scope lookup or service call.
        if (string.IsNullOrWhiteSpace(request.Text))
            return Results.BadRequest(new { error = "Mesaj boş olamaz.", code = "EMPTY_MESSAGE" });

        // When the helper reports an Error, that result is returned unchanged. Otherwise Scope is
        // treated as present, hence the null-forgiving operator below.
        var res = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (res.Error is not null) return res.Error;
        // The scope, patron user id, conversation id and text are forwarded unchanged; the turn
        // the service builds becomes the response body.
        var turn = await service.HandleMessageAsync(res.Scope!, res.PatronUserId, request.ConversationId, request.Text, ct);
        return Results.Ok(turn);
    }

    private static async Task<IResult> SelectProductAsync(
        StockAiSelectProductRequest request,
        HttpContext http,
        StockAiConversationService service,
        StockAiOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null) return gate;
        var res = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (res.Error is not null) return res.Error;
        // ProductId from the body selects the product for this conversation's stock entry.
        var turn = await service.SelectProductAsync(res.Scope!, res.PatronUserId, request.ConversationId, request.ProductId, ct);
        return Results.Ok(turn);
    }

    private static async Task<IResult> SetUnitAsync(
        StockAiSetUnitRequest request,
        HttpContext http,
        StockAiConversationService service,
        StockAiOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null) return gate;
        var res = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (res.Error is not null) return res.Error;
        // UnitCode is passed through without validation here; the service handles whatever code it
        // receives.
        var turn = await service.SetUnitAsync(res.Scope!, res.PatronUserId, request.ConversationId, request.UnitCode, ct);
        return Results.Ok(turn);
    }

    private static async Task<IResult> SetQuantityAsync(
        StockAiSetQuantityRequest request,
        HttpContext http,
        StockAiConversationService service,
        StockAiOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null) return gate;
        var res = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (res.Error is not null) return res.Error;
        // Quantity goes to the service as sent; no range check is done at this layer.
        var turn = await service.SetQuantityAsync(res.Scope!, res.PatronUserId, request.ConversationId, request.Quantity, ct);
        return Results.Ok(turn);
    }

    private static async Task<IResult> SetPackMultiplierAsync(
        StockAiSetPackMultiplierRequest request,
        HttpContext http,
        StockAiConversationService service,
        StockAiOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null) return gate;
        var res = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (res.Error is not null) return res.Error;
        // PersistToProduct is forwarded along with the multiplier, so the service decides whether
        // the multiplier applies beyond this conversation.
        var turn = await service.SetPackMultiplierAsync(
            res.Scope!, res.PatronUserId, request.ConversationId, request.Multiplier, request.PersistToProduct, ct);
        return Results.Ok(turn);
    }

    private static async Task<IResult> ConfirmAsync(
        StockAiConfirmRequest request,
        HttpContext http,
        StockAiConversationService service,
        StockAiOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null) return gate;
        var res = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (res.Error is not null) return res.Error;
        // Confirm takes only the conversation id; everything it acts on comes from the state built
        // by the earlier steps.
        var turn = await service.ConfirmAsync(res.Scope!, res.PatronUserId, request.ConversationId, ct);
        return Results.Ok(turn);
    }

    private static async Task<IResult> CancelAsync(
        StockAiCancelRequest request,
        HttpContext http,
        StockAiConversationService service,
        StockAiOptions options,
        IPatronInstallationService installations,
        CancellationToken ct)
    {
        var gate = Gate(options);
        if (gate is not null) return gate;
        var res = await PatronInternalEndpointRouteBuilderExtensions.ResolvePatronScopeAsync(http, installations, ct);
        if (res.Error is not null) return res.Error;
        // Unlike the other steps, cancel passes only the scope and conversation id, not the patron
        // user id.
        var turn = await service.CancelAsync(res.Scope!, request.ConversationId, ct);
        return Results.Ok(turn);
    }
}
