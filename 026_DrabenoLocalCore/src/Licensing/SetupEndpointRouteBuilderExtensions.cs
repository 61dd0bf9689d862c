/*
 * Registers three anonymous setup routes, each delegating to ILicenseActivationService: a status
 * read, activation of a new installation, and joining an existing tenant. Activation and join
 * errors arrive as InvalidOperationException and are returned as JSON bodies carrying the message.
 * Both POST responses report RestartRequired as false.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Licensing;

public static class SetupEndpointRouteBuilderExtensions
{
    public static WebApplication MapSetupEndpoints(this WebApplication app)
    {
        // Henüz kurulmamış bir cihaz için kimlik doğrulama yok; kurulum uç noktaları anonimdir.
        app.MapGet(
                "/setup/status",
                async (ILicenseActivationService activation, CancellationToken ct) =>
                {
                    // The status object from the service is returned unchanged as the 200 body.
                    var status = await activation.GetStatusAsync(ct);
                    return Results.Ok(status);
                })
           .AllowAnonymous();

        app.MapPost(
                "/setup/activate",
                async ([FromBody] ActivationRequest request, ILicenseActivationService activation, CancellationToken ct) =>
                {
                    try
                    {
                        var result = await activation.ActivateAsync(request, ct);
                        // Only selected result fields are projected into the response, not the
                        // whole result object.
                        return Results.Ok(
                            new
                            {
                                result.TenantId,
                                result.BranchId,
                                result.TerminalId,
                                result.AdminUserId,
                                RestartRequired = false
                            });
                    }

                    catch (InvalidOperationException ex)
                    {
                        // Ör. "zaten etkinleştirilmiş" → 409, diğer hatalar → 400.
                        var conflict = ex.Message.Contains("zaten etkinleştirilmiş", StringComparison.Ordinal);
                        // The status code depends on a substring of the exception message, so
                        // rewording that message in the service turns a 409 into a 400.
                        return Results.Json(new { error = ex.Message }, statusCode: conflict ? 409 : 400);
                    }
                })
           .AllowAnonymous();

        app.MapPost(
                "/setup/join-terminal",
                async ([FromBody] JoinTerminalRequest request, ILicenseActivationService activation, CancellationToken ct) =>
                {
                    try
                    {
                        var result = await activation.JoinExistingTenantAsync(request, ct);
                        return Results.Ok(new
                        {
                            result.TenantId, result.BranchId, result.TerminalId, result.Code, result.AlreadyJoined, RestartRequired = false
                        });
                    }

                    catch (InvalidOperationException ex)
                    {
                        // Unlike activate, every InvalidOperationException here becomes 400, and
                        // other exception types escape the handler.
                        return Results.Json(new { error = ex.Message }, statusCode: 400);
                    }
                })
           .AllowAnonymous();

        // Returns the same app so registration calls can be chained.
        return app;
    }
}
