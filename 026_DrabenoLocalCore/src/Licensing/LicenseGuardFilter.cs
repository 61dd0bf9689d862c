/*
 * Serves as an endpoint filter bound to one license permission. On each request it asks the
 * license policy service whether that permission is allowed, and runs the endpoint only if it is.
 * Otherwise it records the denial and writes a JSON body describing the refusal with the status
 * code the check result supplies.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Lisansa bağlı uç noktaları korur: izin lisansta kapalıysa işleyici çalışmaz, red denetim
/// kaydına yazılır ve <see cref="LicensePolicyCheckResult.HttpStatus"/> (403) döner.
/// </summary>
public sealed class LicenseGuardFilter : IEndpointFilter
{
    /// <summary>
    /// Fixed per filter instance, so each guarded endpoint gets its own filter.
    /// </summary>
    private readonly LicensePermission _permission;

    public LicenseGuardFilter(LicensePermission permission)
    {
        _permission = permission;
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        // Resolved per request from the request's services, not held in a field.
        var policy = http.RequestServices.GetRequiredService<ILicensePolicyService>();
        var result = await policy.CheckAsync(_permission, http.RequestAborted);
        if (result.IsAllowed)
            return await next(context);

        // The denial is recorded before the response is built, and the call shares the request's
        // abort token.
        await policy.AuditDenialAsync(_permission, http, result, http.RequestAborted);
        // Enum values are sent as their names, and the handler's result is never produced.
        return Results.Json(
            new
            {
                reasonCode = result.ReasonCode,
                status = result.Status.ToString(),
                permission = _permission.ToString(),
                userMessage = result.UserMessage
            },
            statusCode: result.HttpStatus);
    }
}
