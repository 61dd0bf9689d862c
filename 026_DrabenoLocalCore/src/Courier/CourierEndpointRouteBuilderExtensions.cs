/*
 * Registers the courier HTTP routes and binds each one to a thin handler. Every handler turns the
 * caller's ClaimsPrincipal into an AuthenticatedScope and passes the work to
 * CourierDispatchService, CourierAccountService or CourierSettlementService. Mutating calls get
 * back a CourierDispatchResult, and ToHttp writes it as JSON with the status code the service
 * picked, so these handlers never choose success or error codes themselves. Read handlers answer
 * 404 when the service returns null, and they wrap lists in an items object. Dispatch state
 * changes share TransitionAsync, with each route fixing its target state. Account and settlement
 * writes share AccountAsync.
 */
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Licensing.Modules;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Courier;

/// HTTP yüzeyi — /couriers, /courier-settings, /courier-dispatches,
/// /courier-account, /courier-settlements ve /courier-reports.
/// Yetkiler:
///   courier.dispatch.view listeleme/detay · courier.dispatch.assign
///   oluşturma/çıkış · courier.dispatch.complete teslim/başarısız/iade/tahsilat ·
///   courier.dispatch.reassign iptal/yeniden atama · courier.manage kurye
///   master CRUD ve ayarlar.
public static class CourierEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Each route gets one authorization policy by name, and the two report routes also get a
    /// module gate. The same builder is returned so the call can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapCourierEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/couriers", ListCouriersAsync)
            .RequireAuthorization("courier.dispatch.view");
        app.MapPost("/couriers", CreateCourierAsync)
            .RequireAuthorization("courier.manage");
        // The {id} route segment binds to the string id parameter by name and is passed on
        // unparsed.
        app.MapPut("/couriers/{id}", UpdateCourierAsync)
            .RequireAuthorization("courier.manage");
        // Deactivate and activate both reach SetCourierActiveAsync. They differ only in the bool
        // they pass.
        app.MapPost("/couriers/{id}/deactivate", DeactivateCourierAsync)
            .RequireAuthorization("courier.manage");
        app.MapPost("/couriers/{id}/activate", ActivateCourierAsync)
            .RequireAuthorization("courier.manage");
        // Reading settings needs only the view permission, while changing them needs
        // courier.manage.
        app.MapGet("/courier-settings", GetSettingsAsync)
            .RequireAuthorization("courier.dispatch.view");
        app.MapPut("/courier-settings", UpdateSettingsAsync)
            .RequireAuthorization("courier.manage");

        // Creating a dispatch needs courier.dispatch.assign, the same permission as the depart
        // transition below.
        app.MapPost("/courier-dispatches", CreateDispatchAsync)
            .RequireAuthorization("courier.dispatch.assign");
        app.MapGet("/courier-dispatches", ListDispatchesAsync)
            .RequireAuthorization("courier.dispatch.view");
        app.MapGet("/courier-dispatches/{id}", GetDispatchAsync)
            .RequireAuthorization("courier.dispatch.view");
        app.MapPost("/courier-dispatches/{id}/reassign", ReassignAsync)
            .RequireAuthorization("courier.dispatch.reassign");
        // The target state is fixed inside the lambda, so a client picks the transition by path
        // and cannot send an arbitrary state. The strings must match what
        // CourierDispatchService.TransitionAsync accepts.
        app.MapPost("/courier-dispatches/{id}/depart", (string id,
                CourierDispatchTransitionRequest r, System.Security.Claims.ClaimsPrincipal u,
                CourierDispatchService s, CancellationToken ct) => TransitionAsync(id, "Out", r, u, s, ct))
            .RequireAuthorization("courier.dispatch.assign");
        app.MapPost("/courier-dispatches/{id}/deliver", (string id,
                CourierDispatchTransitionRequest r, System.Security.Claims.ClaimsPrincipal u,
                CourierDispatchService s, CancellationToken ct) => TransitionAsync(id, "Delivered", r, u, s, ct))
            .RequireAuthorization("courier.dispatch.complete");
        // Fail shares courier.dispatch.complete with deliver and return, so one permission covers
        // every closing outcome except cancel.
        app.MapPost("/courier-dispatches/{id}/fail", (string id,
                CourierDispatchTransitionRequest r, System.Security.Claims.ClaimsPrincipal u,
                CourierDispatchService s, CancellationToken ct) => TransitionAsync(id, "Failed", r, u, s, ct))
            .RequireAuthorization("courier.dispatch.complete");
        app.MapPost("/courier-dispatches/{id}/return", (string id,
                CourierDispatchTransitionRequest r, System.Security.Claims.ClaimsPrincipal u,
                CourierDispatchService s, CancellationToken ct) => TransitionAsync(id, "Returned", r, u, s, ct))
            .RequireAuthorization("courier.dispatch.complete");
        // Cancel is grouped with reassign under courier.dispatch.reassign rather than with the
        // completion transitions.
        app.MapPost("/courier-dispatches/{id}/cancel", (string id,
                CourierDispatchTransitionRequest r, System.Security.Claims.ClaimsPrincipal u,
                CourierDispatchService s, CancellationToken ct) => TransitionAsync(id, "Cancelled", r, u, s, ct))
            .RequireAuthorization("courier.dispatch.reassign");
        // Collecting payment is routed per dispatch id but handled by CourierAccountService, not
        // the dispatch service.
        app.MapPost("/courier-dispatches/{id}/collect-payment", CollectPaymentAsync)
            .RequireAuthorization("courier.dispatch.complete");

        // Kurye bakiyesi ve hesap kapama.
        app.MapPost("/courier-account/advances", (CourierAccountEntryRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierAccountService s, CancellationToken ct) =>
                AccountAsync(() => s.AdvanceAsync(r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.adjustment.create");
        // Like advances, the lambda only builds the service call, and AccountAsync awaits it and
        // maps the result.
        app.MapPost("/courier-account/advance-returns", (CourierAccountEntryRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierAccountService s, CancellationToken ct) =>
                AccountAsync(() => s.AdvanceReturnAsync(r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.adjustment.create");
        app.MapPost("/courier-account/adjustments", (CourierAccountEntryRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierAccountService s, CancellationToken ct) =>
                AccountAsync(() => s.AdjustAsync(r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.adjustment.create");
        // Write-offs use their own courier.shortage.writeoff policy, so holding adjustment.create
        // alone does not allow them.
        app.MapPost("/courier-account/write-offs", (CourierAccountEntryRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierAccountService s, CancellationToken ct) =>
                AccountAsync(() => s.WriteOffAsync(r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.shortage.writeoff");
        // Reversal targets one ledger entry by its id and takes a separate request type from the
        // other account entries.
        app.MapPost("/courier-account/entries/{id}/reverse", (string id, ReverseCourierEntryRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierAccountService s, CancellationToken ct) =>
                AccountAsync(() => s.ReverseAsync(id, r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.adjustment.create");
        // Shortage payments need courier.settlement.receive instead of courier.adjustment.create,
        // which puts them with settlement intake.
        app.MapPost("/courier-account/shortage-payments", (CourierAccountEntryRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierAccountService s, CancellationToken ct) =>
                AccountAsync(() => s.ShortagePaymentAsync(r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.settlement.receive");
        // The balance is read per courier through {courierId}. The optional limit query parameter
        // reaches the handler with a default of 100.
        app.MapGet("/courier-account/{courierId}", GetAccountAsync)
            .RequireAuthorization("courier.settlement.view");
        app.MapPost("/courier-settlements", (CreateCourierSettlementRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierSettlementService s, CancellationToken ct) =>
                AccountAsync(() => s.CreateAsync(r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.settlement.receive");
        // Receiving and creating a settlement both need courier.settlement.receive, but cancelling
        // one needs courier.settlement.close.
        app.MapPost("/courier-settlements/{id}/receive", (string id, ReceiveCourierSettlementRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierSettlementService s, CancellationToken ct) =>
                AccountAsync(() => s.ReceiveAsync(id, r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.settlement.receive");
        app.MapPost("/courier-settlements/{id}/cancel", (string id, CancelCourierSettlementRequest r,
                System.Security.Claims.ClaimsPrincipal u, CourierSettlementService s, CancellationToken ct) =>
                AccountAsync(() => s.CancelAsync(id, r, AuthenticatedScope.From(u), ct)))
            .RequireAuthorization("courier.settlement.close");
        app.MapGet("/courier-settlements", ListSettlementsAsync)
            .RequireAuthorization("courier.settlement.view");
        app.MapGet("/courier-settlements/{id}", GetSettlementAsync)
            .RequireAuthorization("courier.settlement.view");
        // Modül kapısı rapora özgü (outstanding/summary): mutabakat kendi
        // temel ekranı olarak modülsüz de erişilebilir kalır.
        app.MapGet("/courier-reports/outstanding", OutstandingAsync)
            .RequireAuthorization("courier.settlement.view")
            .RequireModule("rapor_gelismis");
        // The summary needs the same module as outstanding, while the settlement list and detail
        // above stay open without it.
        app.MapGet("/courier-reports/summary", SummaryAsync)
            .RequireAuthorization("courier.settlement.view")
            .RequireModule("rapor_gelismis");
        // The builder is returned unchanged so callers can keep mapping routes.
        return app;
    }

    /// <summary>
    /// Works like the AccountAsync lambdas but is a named method because it also binds the dispatch
    /// id from the route.
    /// </summary>
    private static async Task<IResult> CollectPaymentAsync(string id, CollectCourierPaymentRequest request,
        System.Security.Claims.ClaimsPrincipal user, CourierAccountService service, CancellationToken ct)
    {
        var result = await service.CollectPaymentAsync(id, request, AuthenticatedScope.From(user), ct);
        return ToHttp(result);
    }

    /// <summary>
    /// The service call arrives as a delegate so every account and settlement lambda shares one
    /// await-and-map step. The delegate runs exactly once, and any exception it throws propagates
    /// unchanged.
    /// </summary>
    private static async Task<IResult> AccountAsync(Func<Task<CourierDispatchResult>> action)
    {
        var result = await action();
        return ToHttp(result);
    }

    /// <summary>
    /// The limit default of 100 applies only when the query omits it. No clamping happens here, so
    /// any bound is up to the service.
    /// </summary>
    private static async Task<IResult> GetAccountAsync(string courierId,
        System.Security.Claims.ClaimsPrincipal user, CourierAccountService service, CancellationToken ct,
        int limit = 100)
    {
        var scope = AuthenticatedScope.From(user);
        var result = await service.GetAccountAsync(courierId, limit, scope, ct);
        // A null result means the courier was not found in the caller's scope, and it becomes a
        // 404 with code NOT_FOUND.
        return result is null
            ? Results.NotFound(new { message = "Kurye bulunamadı.", code = "NOT_FOUND" })
            : Results.Ok(result);
    }

    /// <summary>
    /// Unlike ListDispatchesAsync, none of these filters are checked here. status, courierId and
    /// the date strings go to the service as sent.
    /// </summary>
    private static async Task<IResult> ListSettlementsAsync(
        System.Security.Claims.ClaimsPrincipal user, CourierSettlementService service,
        CancellationToken ct, string? status = null, string? courierId = null,
        string? from = null, string? to = null, int limit = 100)
    {
        var scope = AuthenticatedScope.From(user);
        var rows = await service.ListAsync(status, courierId, from, to, limit, scope, ct);
        return Results.Ok(new { items = rows });
    }

    private static async Task<IResult> GetSettlementAsync(string id,
        System.Security.Claims.ClaimsPrincipal user, CourierSettlementService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var result = await service.GetAsync(id, scope, ct);
        return result is null
            ? Results.NotFound(new { message = "Hesap kapaması bulunamadı.", code = "NOT_FOUND" })
            : Results.Ok(result);
    }

    /// <summary>
    /// Both dates are optional. An empty from falls back to the branch's business day, and an empty
    /// to falls back to from, so an empty query gives a one-day report.
    /// </summary>
    private static async Task<IResult> SummaryAsync(
        System.Security.Claims.ClaimsPrincipal user, CourierAccountService service,
        IDbConnectionFactory factory, CancellationToken ct, string? from = null, string? to = null)
    {
        // Tarih boşsa şubenin iş günü esas olur.
        var businessDay = await BusinessDay.ForBranchAsync(
            factory, AuthenticatedScope.From(user).BranchId, DateTimeOffset.UtcNow, ct);
        // The business day is looked up before from is checked, so the lookup runs even when both
        // dates are given.
        from = string.IsNullOrWhiteSpace(from) ? businessDay : from;
        // This runs after from has been defaulted, so when only from is given the range covers
        // that single day.
        to = string.IsNullOrWhiteSpace(to) ? from : to;
        // The check runs after defaulting, so the business-day string must also be in yyyy-MM-dd
        // form. Parsed values are thrown away and the original strings go on. Nothing checks here
        // that from comes before to.
        if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", out _) ||
            !DateOnly.TryParseExact(to, "yyyy-MM-dd", out _))
        {
            return Results.BadRequest(new { message = "'from'/'to' yyyy-MM-dd olmalı.", code = "FILTER_INVALID" });
        }
        var scope = AuthenticatedScope.From(user);
        // Both values were assigned non-empty strings above, and the null-forgiving operators only
        // quiet the compiler.
        var rows = await service.SummaryReportAsync(from!, to!, scope, ct);
        // The resolved from and to are echoed back, so a client that sent no dates learns which
        // business day was used.
        return Results.Ok(new { from, to, items = rows });
    }

    /// <summary>
    /// Takes no filters. The outstanding report is scoped only by the caller's AuthenticatedScope.
    /// </summary>
    private static async Task<IResult> OutstandingAsync(
        System.Security.Claims.ClaimsPrincipal user, CourierAccountService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var rows = await service.OutstandingReportAsync(scope, ct);
        return Results.Ok(new { items = rows });
    }

    // --- Kurye master ---

    private static async Task<IResult> ListCouriersAsync(
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service,
        CancellationToken ct, bool includeInactive = false)
    {
        // Inactive couriers are left out unless the includeInactive query flag is true.
        var scope = AuthenticatedScope.From(user);
        var rows = await service.ListCouriersAsync(scope, includeInactive, ct);
        return Results.Ok(new { items = rows });
    }

    private static async Task<IResult> CreateCourierAsync(UpsertCourierRequest request,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Create and update share UpsertCourierRequest. Only update takes the id from the route.
        return ToHttp(await service.CreateCourierAsync(request, scope, ct));
    }

    private static async Task<IResult> UpdateCourierAsync(string id, UpsertCourierRequest request,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return ToHttp(await service.UpdateCourierAsync(id, request, scope, ct));
    }

    private static async Task<IResult> DeactivateCourierAsync(string id,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return ToHttp(await service.SetCourierActiveAsync(id, false, scope, ct));
    }

    private static async Task<IResult> ActivateCourierAsync(string id,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return ToHttp(await service.SetCourierActiveAsync(id, true, scope, ct));
    }

    private static async Task<IResult> GetSettingsAsync(
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The settings response has only the dispatchEnabled flag.
        var enabled = await service.IsDispatchEnabledAsync(scope, ct);
        return Results.Ok(new { dispatchEnabled = enabled });
    }

    private static async Task<IResult> UpdateSettingsAsync(UpdateCourierSettingsRequest request,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The response echoes the requested value rather than reading it back, so it shows what
        // was asked for once the call returns without throwing.
        await service.SetDispatchEnabledAsync(scope, request.DispatchEnabled, ct);
        return Results.Ok(new { dispatchEnabled = request.DispatchEnabled });
    }

    private static async Task<IResult> CreateDispatchAsync(CreateCourierDispatchRequest request,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return ToHttp(await service.CreateDispatchAsync(request, scope, ct));
    }

    /// <summary>
    /// The limit defaults to 200 here, unlike the 100 used by the account and settlement lists.
    /// </summary>
    private static async Task<IResult> ListDispatchesAsync(
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service,
        CancellationToken ct, string? status = null, string? courierId = null,
        string? sourceType = null, string? from = null, string? to = null, int limit = 200)
    {
        // status and sourceType are checked only when present, so a missing filter means no
        // filtering, while an unknown value gets a 400 FILTER_INVALID before any data access.
        // courierId and the date strings are not checked here.
        if (status is not null && !DeliveryStatuses.IsValid(status))
            return Results.BadRequest(new { message = "'status' geçersiz.", code = "FILTER_INVALID" });
        if (sourceType is not null && !CourierSourceTypes.IsValid(sourceType))
            return Results.BadRequest(new { message = "'sourceType' geçersiz.", code = "FILTER_INVALID" });
        var scope = AuthenticatedScope.From(user);
        // The loose query values are bundled into the service's DispatchFilter record in the order
        // shown.
        var rows = await service.ListDispatchesAsync(
            new CourierDispatchService.DispatchFilter(status, courierId, sourceType, from, to, limit), scope, ct);
        return Results.Ok(new { items = rows });
    }

    private static async Task<IResult> GetDispatchAsync(string id,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var result = await service.GetDispatchAsync(id, scope, ct);
        // A null result means no dispatch with this id in the caller's scope, and it becomes a
        // 404.
        return result is null
            ? Results.NotFound(new { message = "Zimmet bulunamadı.", code = "NOT_FOUND" })
            : Results.Ok(result);
    }

    private static async Task<IResult> ReassignAsync(string id, ReassignCourierDispatchRequest request,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return ToHttp(await service.ReassignAsync(id, request, scope, ct));
    }

    /// <summary>
    /// One handler serves depart, deliver, fail, return and cancel. Rules on which transitions are
    /// allowed, and the status code for a refused one, come from the service result.
    /// </summary>
    private static async Task<IResult> TransitionAsync(string id, string target, CourierDispatchTransitionRequest request,
        System.Security.Claims.ClaimsPrincipal user, CourierDispatchService service, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        return ToHttp(await service.TransitionAsync(id, target, request, scope, ct));
    }

    /// <summary>
    /// The service sets both the body and the status code, so success and error responses go out
    /// through this same JSON path.
    /// </summary>
    private static IResult ToHttp(CourierDispatchResult result)
        => Results.Json(result.Body, statusCode: result.StatusCode);
}
