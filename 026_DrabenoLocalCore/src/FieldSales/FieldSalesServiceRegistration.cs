/*
 * Registers the field sales services in the builder's container as singletons, so each resolves to
 * one shared instance for the container's lifetime, which means any state they keep is shared
 * across requests and must tolerate concurrent use.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.FieldSales;

public static class FieldSalesServiceRegistration
{
    public static WebApplicationBuilder AddFieldSalesModule(this WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<FieldSalesAuditService>();
        builder.Services.AddSingleton<FieldSalesOrderService>();
        builder.Services.AddSingleton<FieldSalesQueries>();
        builder.Services.AddSingleton<FieldSalesRouteService>();
        builder.Services.AddSingleton<FieldSalesConversionService>();
        builder.Services.AddSingleton<FieldSalesAdminService>();
        builder.Services.AddSingleton<FieldSalesCollectionService>();
        builder.Services.AddSingleton<FieldSalesReturnService>();
        builder.Services.AddSingleton<FieldSalesPricingService>();
        builder.Services.AddSingleton<FieldSalesReportQueries>();
        // Returns the same builder so the registration can be chained with other setup calls.
        return builder;
    }
}
