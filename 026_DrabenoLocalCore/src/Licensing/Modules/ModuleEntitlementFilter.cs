/*
 * Gates an endpoint on module licensing. It resolves `IModuleEntitlementService` per request,
 * tries each normalized key in order and stops at the first allowed one. On denial it audits
 * through `ILicensePolicyService` and returns a 403 JSON body; otherwise it runs the rest of the
 * pipeline.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.Licensing.Modules;

/// <summary>endpointe modül lisansı uygular; anahtarlardan biri lisanslıysa geçer, değilse 403 döner.</summary>
public sealed class ModuleEntitlementFilter : IEndpointFilter
{
    /// <summary>
    /// Holds the normalized keys, never empty: the single-key constructor stores one entry and the
    /// array constructor rejects null or empty input.
    /// </summary>
    private readonly string[] _moduleKeys;

    public ModuleEntitlementFilter(string moduleKey)
    {
        _moduleKeys = new[] { ModuleKeys.Normalize(moduleKey) };
    }

    public ModuleEntitlementFilter(params string[] moduleKeys)
    {
        if (moduleKeys == null || moduleKeys.Length == 0)
            throw new ArgumentException("En az bir modül anahtarı gerekir.", nameof(moduleKeys));
        _moduleKeys = moduleKeys.Select(ModuleKeys.Normalize).ToArray();
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var entitlements = http.RequestServices.GetRequiredService<IModuleEntitlementService>();
        // `result` is non-null after the loop because `_moduleKeys` holds at least one key, which
        // makes the null-forgiving check below hold.
        ModuleAccessResult? result = null;
        foreach (var key in _moduleKeys)
        {
            result = await entitlements.EvaluateAsync(key, http.RequestAborted);
            if (result.IsAllowed)
                break;
        }
        if (!result!.IsAllowed)
        {
            var audit = http.RequestServices.GetRequiredService<ILicensePolicyService>();
            // The audit names the first configured key, but the response carries the last
            // evaluated result. For keys ["kds","garson"] that are both denied, the audit records
            // "kds" and the body reports "garson".
            await audit.AuditModuleDenialAsync(_moduleKeys[0], http, result.ReasonCode, http.RequestAborted);
            return Results.Json(
                new
                {
                    errorKey = result.ReasonCode,
                    moduleKey = result.ModuleKey,
                    message = result.UserMessage
                },
                statusCode: StatusCodes.Status403Forbidden);
        }
        // The endpoint handler runs only once some key was allowed.
        return await next(context);
    }
}
