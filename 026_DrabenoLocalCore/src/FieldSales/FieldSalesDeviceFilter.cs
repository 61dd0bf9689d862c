using System.Text.Json;
using Drabeno.LocalCore.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Drabeno.LocalCore.FieldSales;

/// <summary>
/// Saha satış uçlarında, istekteki <c>X-Field-Device-Id</c> başlığıyla bildirilen
/// saha cihaz kimliğini iptal listesine karşı kontrol eder.
///
/// Kimliği doğrulanmış bir istekte bildirilen cihaz iptal edilmişse istek
/// <c>{ message, code }</c> gövdesiyle 403 döner; aksi halde zincir devam eder.
/// </summary>
public sealed class FieldSalesDeviceFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var claimed = http.Request.Headers["X-Field-Device-Id"].ToString();

        // Başlık yoksa veya istek kimliği doğrulanmamışsa kontrol yapılmaz.
        if (string.IsNullOrWhiteSpace(claimed) || !(http.User.Identity?.IsAuthenticated ?? false))
        {
            return await next(context);
        }
        var queries = http.RequestServices.GetRequiredService<FieldSalesQueries>();
        // The trimmed header value is looked up, so surrounding spaces don't change which device
        // is checked. The scope comes from the authenticated user.
        var revoked = await queries.IsDeviceRevokedAsync(
            AuthenticatedScope.From(http.User), claimed.Trim(), http.RequestAborted);
        if (revoked)
        {
            // This ends the chain, so the endpoint never runs for a revoked device. Clients can
            // branch on the fixed code instead of the message.
            return Results.Json(new
            {
                message = "Bu cihazın saha satış erişimi iptal edildi. Yöneticinize başvurun.",
                code = "FIELD_SALES_DEVICE_REVOKED",
            }, statusCode: 403);
        }
        return await next(context);
    }
}
