/*
 * Rejects a request with a 403 and a CSRF_INVALID JSON body unless PatronAuthCookies confirms that
 * the CSRF cookie and header match; otherwise the endpoint runs.
 */
namespace Drabeno.PatronGateway.Auth;

/// <summary>
/// Mutating (POST/PUT/PATCH/DELETE) patron endpoint'leri için double-submit cookie CSRF doğrulaması.
/// Cookie ve X-CSRF-Token header'ı eşleşmelidir.
/// </summary>
public sealed class CsrfEndpointFilter : IEndpointFilter
{
    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        // Resolved from the request's service provider on each call, so the filter holds no state
        // of its own.
        var cookies = context.HttpContext.RequestServices.GetRequiredService<PatronAuthCookies>();
        if (!cookies.ValidateCsrf(context.HttpContext.Request))
        {
            return ValueTask.FromResult<object?>(
                Results.Json(new { error = "CSRF doğrulaması başarısız.", errorCode = "CSRF_INVALID" }, statusCode: StatusCodes.Status403Forbidden));
        }

        return next(context);
    }
}
