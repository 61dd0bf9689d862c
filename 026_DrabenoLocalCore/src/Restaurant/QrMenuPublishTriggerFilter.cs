/*
 * Runs after each endpoint it decorates and, when the handler's outcome counts as success, records
 * a publish request for the caller's tenant and branch, then raises the publish signal. The
 * handler's result is returned unchanged. The database write is best effort: cancellation is
 * swallowed and other exceptions are logged as warnings.
 */
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Menü-yayın tetikleyici filtresi. QR ile ilgili başarılı bir mutasyon tamamlandıktan sonra:
/// (1) iş kuyruğuna bir yayın isteği yazar (asıl tetikleyici), (2) <see cref="QrMenuPublishSignal"/>
/// sinyalini tetikler.
/// </summary>
public sealed class QrMenuPublishTriggerFilter : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var result = await next(context);

        var statusCode = (result as IStatusCodeHttpResult)?.StatusCode;
        // A null result counts as success, but a non-null result with no status code does not: for
        // example, 204 passes, while 404 or a bare object is skipped.
        var mutationSucceeded = statusCode is >= StatusCodes.Status200OK and < StatusCodes.Status300MultipleChoices
            || result is null;

        if (mutationSucceeded)
        {
            var http = context.HttpContext;
            var tenant = http.User.FindFirst("tenant_id")?.Value;
            var branch = http.User.FindFirst("branch_id")?.Value;

            // Without both claims there is nothing to mark, so only the signal below fires.
            if (!string.IsNullOrEmpty(tenant) && !string.IsNullOrEmpty(branch))
            {
                var factory = http.RequestServices.GetService<IDbConnectionFactory>();
                if (factory is not null)
                {
                    try
                    {
                        using var conn = factory.Create();
                        conn.Open();
                        // Falls back to the system clock when no TimeProvider is registered.
                        var timeProvider = http.RequestServices.GetService<TimeProvider>() ?? TimeProvider.System;
                        await QrMenuPublishRequests.MarkDirtyAsync(
                            conn, null, tenant, branch, timeProvider.GetUtcNow(), http.RequestAborted);
                    }
                    catch (OperationCanceledException)
                    {
                        // İstemci düştü; kalp atışı telafi eder.
                    }
                    catch (Exception ex)
                    {
                        var logger = http.RequestServices
                            .GetService<ILoggerFactory>()
                            ?.CreateLogger<QrMenuPublishTriggerFilter>();
                        logger?.LogWarning(ex, "QR menü yayın bayrağı yazılamadı; kalp atışı yayınlayacak.");
                    }
                }
            }

            // Raised for every successful mutation, even when the claims were missing or the write
            // failed.
            http.RequestServices.GetService<QrMenuPublishSignal>()?.Raise();
        }

        return result;
    }
}
