/*
 * Registers the back-office catalog HTTP API (products, categories, warehouses, stock movements
 * and counts, prices, product images, and Excel import/export) on the given route builder and
 * returns the same builder. Every route requires a named authorization policy. Read routes use
 * product.view. Routes that change data add a LicenseGuardFilter for the matching
 * LicensePermission. Some routes also run QrMenuPublishTriggerFilter, and one requires a licensed
 * module. The handlers are the static methods named in each Map call, declared elsewhere in this
 * partial class.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Claims;
using ClosedXML.Excel;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Catalog.ImageMatching;
using Drabeno.LocalCore.CentralCatalog;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Purchasing;
using Drabeno.LocalCore.Scale;
using Drabeno.LocalCore.Scale.PriceLabel;
using Drabeno.LocalCore.Security;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Drabeno.LocalCore.Admin;

namespace Drabeno.LocalCore;

public static partial class CatalogEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Extension method meant to be called once while building the endpoint pipeline. Calling it
    /// twice would register every route twice and cause ambiguous-match errors at request time.
    /// </summary>
    public static IEndpointRouteBuilder MapCatalogEndpoints(this IEndpointRouteBuilder app)
    {
        // Authorization middleware checks the product.view policy before the handler runs. A user
        // who fails it is rejected and never reaches GetProductsAsync.
        app.MapGet("/backoffice/products", GetProductsAsync)
            .RequireAuthorization("product.view");

        // In ASP.NET Core routing a literal segment outranks a parameter segment. A GET to
        // /backoffice/products/next-scale-plu therefore reaches GetNextScalePluAsync instead of
        // binding "next-scale-plu" as the {id} of GetProductAsync, whatever order the routes are
        // mapped in.
        app.MapGet("/backoffice/products/next-scale-plu", GetNextScalePluAsync)
            .RequireAuthorization("product.view");

        app.MapGet("/backoffice/products/{id}", GetProductAsync)
            .RequireAuthorization("product.view");

        app.MapGet("/catalog/lookup", GetCentralCatalogLookupAsync)
            .RequireAuthorization("product.view");

        app.MapGet("/backoffice/categories", GetCategoriesAsync)
            .RequireAuthorization("product.view");

        app.MapGet("/backoffice/warehouses", GetWarehousesAsync)
            .RequireAuthorization("product.view");

        app.MapGet("/backoffice/stock-movements", GetStockMovementsAsync)
            .RequireAuthorization("product.view");

        // Write routes stack two gates. The product.manage policy is checked first, then the
        // LicenseGuardFilter with ModifyProducts runs as an endpoint filter and can stop the
        // request before the handler.
        app.MapPost("/backoffice/products", CreateProductAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/products/aggregate", CreateAggregateProductAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        // Endpoint filters run in the order they are added. The license guard therefore wraps
        // QrMenuPublishTriggerFilter, and a request the license blocks never reaches the publish
        // trigger or UpdateProductAsync.
        app.MapPut("/backoffice/products/{id}", UpdateProductAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts))
            .AddEndpointFilter<Restaurant.QrMenuPublishTriggerFilter>();

        app.MapDelete("/backoffice/products/{id}", DeleteProductAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        // Preflight is its own POST so a client can inspect a bulk VAT change before committing it
        // with the apply route below. Produces only adds response metadata for API description and
        // does not change behaviour.
        app.MapPost("/backoffice/products/vat/bulk/preflight", PreflightBulkVatAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts))
            .Produces<BulkProductVatPreflightResponse>();

        // Declares two possible response bodies: BulkProductVatApplyResponse for the default
        // status, and BulkProductVatBlockedResponse for HTTP 409 Conflict. Clients need to handle
        // both shapes.
        app.MapPost("/backoffice/products/vat/bulk", ApplyBulkVatAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts))
            .AddEndpointFilter<Restaurant.QrMenuPublishTriggerFilter>()
            .Produces<BulkProductVatApplyResponse>()
            .Produces<BulkProductVatBlockedResponse>(StatusCodes.Status409Conflict);

        app.MapPost("/backoffice/categories", CreateCategoryAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPut("/backoffice/categories/{id}", UpdateCategoryAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapDelete("/backoffice/categories/{id}", DeleteCategoryAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/categories/find-or-create", FindOrCreateCategoryAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/categories/reorder", ReorderCategoriesAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/categories/{id}/deactivate", DeactivateCategoryAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapPost("/backoffice/categories/{id}/reactivate", ReactivateCategoryAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        // Stock routes use a different policy (stock.adjust) and license permission (ModifyStock)
        // from product routes. Product rights alone do not allow stock changes.
        app.MapPost("/backoffice/stock-movements", CreateStockMovementAsync)
            .RequireAuthorization("stock.adjust")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock));

        // Besides the policy and license filter, RequireModule adds a third condition: the module
        // "stok_sayim" must be available before stock counts can be created.
        app.MapPost("/backoffice/stock-counts", CreateStockCountAsync)
            .RequireAuthorization("stock.adjust")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyStock))
            .RequireModule("stok_sayim");

        // Price routes need product.price.change and ModifyPrices rather than product.manage, so
        // price editing can be granted separately from product editing.
        app.MapPost("/backoffice/prices/bulk", UpdatePricesInBulkAsync)
            .RequireAuthorization("product.price.change")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyPrices))
            .AddEndpointFilter<Restaurant.QrMenuPublishTriggerFilter>();

        app.MapPost("/backoffice/prices/branch", SetBranchPriceAsync)
            .RequireAuthorization("product.price.change")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyPrices))
            .AddEndpointFilter<Restaurant.QrMenuPublishTriggerFilter>();

        app.MapPost("/backoffice/products/{id}/image", UploadProductImageAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapDelete("/backoffice/products/{id}/image", ClearProductImageAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        // Image files are served through an authorized route keyed by {fileName}, not as static
        // files. Reading one needs product.view.
        app.MapGet("/backoffice/products/images/{fileName}", GetProductImageAsync)
            .RequireAuthorization("product.view");

        // The import template is a read with only product.view. Export also needs the ExportData
        // license permission, and import needs the same product.manage and ModifyProducts gates as
        // other product writes.
        app.MapGet("/backoffice/products/import-template", DownloadProductImportTemplateAsync)
            .RequireAuthorization("product.view");

        app.MapPost("/backoffice/products/import", ImportProductsAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ModifyProducts));

        app.MapGet("/backoffice/products/export", ExportProductsAsync)
            .RequireAuthorization("product.view")
            .AddEndpointFilter(new LicenseGuardFilter(LicensePermission.ExportData));

        // Returning the builder lets the caller chain further Map calls.
        return app;
    }
}
