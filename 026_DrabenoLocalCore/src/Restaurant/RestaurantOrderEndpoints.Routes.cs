/*
 * Registers every restaurant check HTTP route on the endpoint route builder. Each route is bound
 * to a handler method of this partial class and to a named authorization policy. Most routes
 * require "restaurant.check.manage". Closing, partial sale, declared settlement and post-close
 * payment correction require "restaurant.check.close". Loyalty redemption and adjustments require
 * "discount.apply". The method is meant to be called once while the application's endpoints are
 * being set up.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.CallerDisplay;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Labels.PreparationLabels;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.TerminalModes;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Extension method on IEndpointRouteBuilder. It adds every mapping to the same builder and
    /// returns it, so the call can be chained with other Map calls. Calling it twice on one builder
    /// would register each route twice, and requests would then hit an ambiguous match.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantOrderEndpoints(this IEndpointRouteBuilder app)
    {
        // Each string passed to RequireAuthorization is a policy name, not a role or claim. The
        // policy must be registered with the authorization services under exactly this name.
        // Renaming one here without renaming the registration leaves the route unusable.
        app.MapPost("/restaurant/checks", OpenCheckAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/checks", ListOpenChecksAsync)
            .RequireAuthorization("restaurant.check.manage");
        // The {id} segment has no route constraint, so any text reaches the handler, which must
        // validate it itself. Because literal segments outrank parameters in ASP.NET Core routing,
        // GET "/restaurant/checks/closed" goes to ListClosedChecksAsync and not here.
        app.MapGet("/restaurant/checks/{id}", GetCheckAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/lines", AddLineAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Line edits use PATCH at the line's own path. Void, price and course changes are separate
        // POST sub-routes. This lets each action keep its own handler, though all of them
        // currently share the manage policy.
        app.MapPatch("/restaurant/checks/{id}/lines/{lineId}", UpdateLineAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/lines/{lineId}/void", VoidLineAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/lines/{lineId}/price", SetLinePriceAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/lines/{lineId}/course", SetLineCourseAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/send-to-kitchen", SendToKitchenAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/discard-draft", DiscardDraftAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/parked-sales/merge", MergeParkedSaleAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/close-empty", CloseEmptyAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/payments", AddPaymentAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/payments/{paymentId}/cancel", CancelPaymentAsync)
            .RequireAuthorization("restaurant.check.manage");
        // From here the settlement-finishing routes move to the stricter close policy. close-empty
        // above stays on the manage policy even though it also ends a check.
        app.MapPost("/restaurant/checks/{id}/close", CloseCheckAsync)
            .RequireAuthorization("restaurant.check.close");
        app.MapPost("/restaurant/checks/{id}/partial-sale", CreatePartialSaleAsync)
            .RequireAuthorization("restaurant.check.close");
        app.MapPost("/restaurant/checks/{id}/settle-declared", SettleDeclaredAsync)
            .RequireAuthorization("restaurant.check.close");
        // Read-only preview + delivery reversal for the settlement drawer.
        // GET stays read-only; the POST performs the reversal.
        app.MapGet("/restaurant/checks/{id}/delivery-refund", GetDeliveryRefundAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Shares its path with the GET above. The two are told apart only by HTTP method, so the
        // read-only preview and the mutating reversal must keep different verbs.
        app.MapPost("/restaurant/checks/{id}/delivery-refund", DeliveryRefundAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Post-close correction of delivery payment on a check.
        app.MapPost("/restaurant/checks/{id}/payment-correction",
                DeliveryPaymentCorrectionAsync)
            .RequireAuthorization("restaurant.check.close");
        app.MapPost("/restaurant/checks/{id}/supplement", DeliverySupplementAsync)
            .RequireAuthorization("restaurant.check.manage");
        // The change feed and the table list live outside the checks path, so they never collide
        // with the {id} routes.
        app.MapGet("/restaurant/changes", ListChangesAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/tables", ListTablesAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/fulfillment-status", UpdateFulfillmentStatusAsync)
            .RequireAuthorization("restaurant.check.manage");
        // In "/restaurant/checks/fulfillment-status/bulk" the literal third segment outranks {id},
        // so bulk requests never reach the per-check handler. Produces only adds response-type
        // metadata for endpoint descriptions; it does not shape the response.
        app.MapPost("/restaurant/checks/fulfillment-status/bulk", BulkUpdateFulfillmentStatusAsync)
            .RequireAuthorization("restaurant.check.manage")
            .Produces<BulkFulfillmentStatusResponse>();
        app.MapPost("/restaurant/checks/{id}/transfer-table", TransferTableAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Merge/unmerge use the SAME exact grant names as table-transfer.
        app.MapPost("/restaurant/checks/{id}/merge", MergeCheckAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/unmerge", UnmergeAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/tip", SetTipAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPut("/restaurant/checks/{id}/note", SetNoteAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPut("/restaurant/checks/{id}/delivery-zone", SetDeliveryZoneAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Loyalty redemption is gated by the discount policy, not the check policy. A user who can
        // manage checks cannot redeem points without also holding discount.apply.
        app.MapPost("/restaurant/checks/{id}/loyalty-redeem", RedeemLoyaltyAsync)
            .RequireAuthorization("discount.apply");
        app.MapPost("/restaurant/checks/{id}/assign-courier", AssignCourierAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Split by item: detach selected lines into a sibling check. Same
        // table-transfer grant as tip/merge.
        app.MapPost("/restaurant/checks/{id}/transfer-lines", TransferLinesAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Read-only list of couriers for the assign picker. Deliberately a
        // RESTAURANT permission (check.manage), NOT admin.
        app.MapGet("/restaurant/couriers", ListCouriersAsync)
            .RequireAuthorization("restaurant.check.manage");

        // Adding and cancelling adjustments both use discount.apply, so whoever may apply a
        // discount may also cancel one.
        app.MapPost("/restaurant/checks/{id}/adjustments", AddAdjustmentAsync)
            .RequireAuthorization("discount.apply");
        app.MapPost("/restaurant/checks/{id}/adjustments/{adjId}/cancel", CancelAdjustmentAsync)
            .RequireAuthorization("discount.apply");
        // Send the customer's account ticket to the printer on demand.
        app.MapPost("/restaurant/checks/{id}/print-account-ticket", PrintAccountTicketAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/cancel", CancelCheckAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Registered after "{id}", but routing precedence, not registration order, decides the
        // match. Moving these lines does not change which handler serves "closed".
        app.MapGet("/restaurant/checks/closed", ListClosedChecksAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapGet("/restaurant/checks/{id}/reopen-options", GetReopenOptionsAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Reopen and continue are separate POST routes with their own handlers. reopen-options
        // above is the GET that a client can call before choosing one of them.
        app.MapPost("/restaurant/checks/{id}/reopen", ReopenCheckAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPost("/restaurant/checks/{id}/continue", ContinueCheckAsync)
            .RequireAuthorization("restaurant.check.manage");
        // Returning the same builder instance keeps the fluent pattern of the built-in Map
        // extensions.
        return app;
    }
}
