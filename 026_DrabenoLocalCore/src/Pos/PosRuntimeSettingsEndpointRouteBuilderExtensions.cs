/*
 * Serves one authorized GET that gathers everything a POS terminal needs for its runtime setup
 * into a single JSON response. The handler opens one connection and awaits each settings loader on
 * it in turn. Wherever a loader accepts a transaction, it is passed null. Scale settings come from
 * an injected store instead of the database connection. Only the two manual-weigh flags from the
 * scale settings are exposed in the response.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.DeviceSdk.Scale;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Catalog.Campaigns;
using Drabeno.LocalCore.CustomerDisplay;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.DayEnd;
using Drabeno.LocalCore.Industry;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Technical;
using Drabeno.LocalCore.Tenancy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Pos;

/// <summary>
/// Terminalin POS arayüzü tam kurulumu için tek okuma.
/// </summary>
public static class PosRuntimeSettingsEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapPosRuntimeSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization rejects unauthenticated callers before the handler runs, so the
        // principal handed to AuthenticatedScope.From is authenticated.
        app.MapGet("/pos/runtime-settings", GetAsync).RequireAuthorization();
        return app;
    }

    /// <summary>
    /// Minimal API binding supplies the ClaimsPrincipal from the request, the services from
    /// dependency injection, and the token that fires when the request is aborted.
    /// </summary>
    private static async Task<IResult> GetAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        IScaleSettingsStore scaleSettings,
        TenantCapabilityCache capabilities,
        TimeProvider clock,
        CancellationToken ct)
    {
        // The tenant, branch and terminal ids in the scope select which rows each loader reads.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        // The connection is opened once so that every loader below reuses it. The loaders are
        // awaited one at a time because a single connection should not run commands concurrently.
        conn.Open();
        var terminal = await PosTerminalSettingsEndpointRouteBuilderExtensions.LoadAsync(
            conn,
            scope,
            ct,
            capabilities: capabilities);
        var barcodeProfiles = await BarcodeProfileEndpointRouteBuilderExtensions.LoadRuntimeAsync(
            conn,
            scope.TenantId,
            ct);
        var restaurant = await TenantEndpointRouteBuilderExtensions.LoadRestaurantSettingsAsync(
            conn,
            dialect,
            scope.TenantId,
            scope.BranchId,
            ct);
        var industry = await TenantEndpointRouteBuilderExtensions.LoadIndustryAsync(conn, dialect, scope.TenantId, ct);
        var customerDisplay = await CustomerDisplayEndpointRouteBuilderExtensions.LoadSettingsResponseAsync(
            conn,
            scope,
            ct);
        // This call does not use the connection or the scope, so it returns the same scale
        // settings for every caller.
        var scale = await scaleSettings.GetAsync(ct);
        var sales = await ParkedSaleEndpointRouteBuilderExtensions.LoadBranchSettingsAsync(
            conn,
            dialect,
            scope.TenantId,
            scope.BranchId,
            ct);
        // The business-day and day-end settings are keyed by branch only. Day-end also takes the
        // current UTC time from the TimeProvider, so its result depends on the clock.
        var businessDay = await BusinessDayCutoffEndpoints.LoadAsync(conn, null, dialect, scope.BranchId, ct);
        var dayEnd = await DayEndSettingsStore.LoadRuntimeAsync(
            conn,
            dialect,
            scope.BranchId,
            clock.GetUtcNow(),
            ct);
        var paymentMethods = await PaymentMethodAvailability.LoadAsync(conn, null, dialect, scope.TenantId, ct);
        var paymentMethodOptions = await PaymentMethodAvailability.LoadPosOptionsAsync(
            conn,
            null,
            dialect,
            scope.TenantId,
            ct);
        var priceCampaignsEnabled = await PriceCampaignStore.IsEnabledAsync(conn, null, scope.TenantId, ct);
        // The anonymous object is serialized to JSON, and its property names become the response
        // keys read by the client.
        return Results.Ok(new
        {
            terminal,
            barcodes = barcodeProfiles,
            restaurant,
            industry,
            customerDisplay,
            scale = new
            {
                scale.AllowManualWeighEntry,
                scale.AllowManualWeighOnScaleFault
            },
            sales,
            paymentMethods,
            paymentMethodOptions,
            businessDay,
            dayEnd,
            priceCampaigns = new
            {
                enabled = priceCampaignsEnabled
            }
        });
    }
}
