/*
 * Exposes the sale-label HTTP endpoints: per-sale reprint and job status, scanner lookup by label
 * code, test print and preview, and reading and saving the branch's company info. Each handler
 * builds an AuthenticatedScope from the caller's claims, and its tenant and branch select the data
 * in the service or store. Handlers turn service results into HTTP statuses. Reprint, status and
 * lookup need "sale.create". Reading company info needs "product.view". Test, preview and saving
 * company info need "product.manage".
 */
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Sales;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Security.Claims;

namespace Drabeno.LocalCore.Labels.SaleLabels;

public static class SaleLabelEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapSaleLabelEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/sales/{saleId}/sale-labels/reprint", ReprintAsync).RequireAuthorization("sale.create");
        app.MapGet("/sales/{saleId}/sale-labels", GetStatusAsync).RequireAuthorization("sale.create");
        app.MapGet("/sale-labels/lookup", LookupAsync).RequireAuthorization("sale.create");
        app.MapPost("/pos/sale-labels/test", TestPrintAsync).RequireAuthorization("product.manage");
        app.MapPost("/pos/sale-labels/preview", PreviewAsync).RequireAuthorization("product.manage");
        app.MapGet("/pos/sale-labels/company-info", GetCompanyInfoAsync).RequireAuthorization("product.view");
        app.MapPut("/pos/sale-labels/company-info", SaveCompanyInfoAsync).RequireAuthorization("product.manage");
        return app;
    }

    private static async Task<IResult> GetCompanyInfoAsync(
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Company info is keyed by tenant and branch, so two branches of one tenant each read
        // their own record.
        var info = await SaleLabelCompanyInfoStore.LoadAsync(conn, scope.TenantId, scope.BranchId, ct);
        return Results.Ok(info);
    }

    private static async Task<IResult> SaveCompanyInfoAsync(
        SaveSaleLabelCompanyInfoRequest request,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The stored record is loaded first so that Apply gets both it and the request. When Apply
        // returns a null info, its code and message become the 400 body and nothing is saved.
        var existing = await SaleLabelCompanyInfoStore.LoadAsync(conn, scope.TenantId, scope.BranchId, ct);
        var (info, code, message) = SaleLabelCompanyInfoStore.Apply(existing, request);
        if (info is null)
            return Results.BadRequest(new { error = message, code });
        // The save time comes from the injected TimeProvider. The response returns the applied
        // info, not a fresh read from the store.
        await SaleLabelCompanyInfoStore.SaveAsync(
            conn, scope.TenantId, scope.BranchId, info, clock.GetUtcNow(), ct);
        return Results.Ok(info);
    }

    private static async Task<IResult> ReprintAsync(
        string saleId,
        ClaimsPrincipal user,
        SaleLabelService service,
        CancellationToken ct)
    {
        var result = await service.ReprintAsync(AuthenticatedScope.From(user), saleId, ct);
        // On success only JobId and LabelCount are exposed, not the rest of the result.
        if (result.Ok)
            return Results.Ok(new { result.JobId, result.LabelCount });
        // Two failure codes get their own status: SALE_NOT_FOUND gives 404 and SALE_LABEL_PRINTING
        // gives 409. Every other code, including an unknown one, falls to 400 with the same
        // error/code body shape.
        return result.Code switch
        {
            "SALE_NOT_FOUND" => Results.NotFound(new { error = result.Message, code = result.Code }),
            "SALE_LABEL_PRINTING" => Results.Conflict(new { error = result.Message, code = result.Code }),
            _ => Results.BadRequest(new { error = result.Message, code = result.Code })
        };
    }

    private static async Task<IResult> GetStatusAsync(
        string saleId,
        ClaimsPrincipal user,
        SaleLabelService service,
        CancellationToken ct)
    {
        var status = await service.GetStatusAsync(AuthenticatedScope.From(user), saleId, ct);
        // A null status means no label job exists for this sale in the caller's scope. It gets its
        // own code, SALE_LABEL_JOB_NOT_FOUND, separate from SALE_NOT_FOUND.
        return status is null
            ? Results.NotFound(new { error = "Bu satış için etiket işi yok.", code = "SALE_LABEL_JOB_NOT_FOUND" })
            : Results.Ok(status);
    }

    /// <summary>
    /// A6/A8: scanner lookup by label code. Digit-only scanner input —
    /// case/space/dash normalized in the parser; wrong-branch sale is a
    /// plain not-found.
    /// </summary>
    private static async Task<IResult> LookupAsync(
        string code,
        ClaimsPrincipal user,
        ReturnsService returns,
        SaleLabelService service,
        CancellationToken ct)
    {
        // The code is parsed before any database work. A code that does not parse returns 400 at
        // once and never reaches the sale or job lookups.
        if (!SaleLabelCode.TryParse(code, out var saleId))
            return Results.BadRequest(new { error = "Geçerli bir satış etiketi kodu değil.", code = "INVALID_SALE_LABEL_CODE" });

        var scope = AuthenticatedScope.From(user);
        try
        {
            // The sale is fetched first, so if it throws, the job status is never queried. The job
            // status can still be null, which leaves labelJob null in the response.
            var sale = await returns.GetSaleAsync(saleId, scope, ct);
            var status = await service.GetStatusAsync(scope, saleId, ct);
            return Results.Ok(new { sale, labelJob = status });
        }
        catch (ReturnValidationException)
        {
            // Every ReturnValidationException from the sale fetch maps to this one 404, whatever
            // its cause. Other exceptions are not caught here.
            return Results.NotFound(new
            {
                error = "Bu etiketin satışı bu şubede bulunamadı.",
                code = "SALE_NOT_FOUND"
            });
        }
    }

    private static async Task<IResult> TestPrintAsync(
        SaleLabelTestPrintRequest request,
        ClaimsPrincipal user,
        SaleLabelService service,
        CancellationToken ct)
    {
        var (ok, code, message) = await service.TestPrintAsync(AuthenticatedScope.From(user), request, ct);
        // On success the body is only ok=true. On failure the service's code and message become a
        // 400.
        return ok
            ? Results.Ok(new { ok = true })
            : Results.BadRequest(new { error = message, code });
    }

    private static async Task<IResult> PreviewAsync(
        SaleLabelTestPrintRequest request,
        ClaimsPrincipal user,
        SaleLabelService service,
        CancellationToken ct)
    {
        var preview = await service.RenderPreviewAsync(AuthenticatedScope.From(user), request, ct);
        // The handler treats a null preview as rendering being unavailable and answers 501, not
        // 404.
        return preview is null
            ? Results.Problem("Etiket ön izlemesi yalnızca Windows'ta üretilebilir.", statusCode: StatusCodes.Status501NotImplemented)
            : Results.Ok(preview);
    }
}
