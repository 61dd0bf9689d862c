/*
 * Adds the authenticated user's name-identifier claim as UserId to Serilog's request summary and
 * to every log line written while the rest of the pipeline runs. Anonymous requests, and ones
 * without that claim, pass through unchanged.
 */
using Serilog;
using Serilog.Context;

namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>
/// Kimliği doğrulanmış kullanıcının kimliğini istek özetine (<see cref="IDiagnosticContext"/>) ve
/// istek boyunca yazılan günlük satırlarına <c>UserId</c> olarak ekler.
/// </summary>
public sealed class UserLogContextMiddleware
{
    private readonly RequestDelegate _next;

    public UserLogContextMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, IDiagnosticContext diagnostics)
    {
        var userId = context.User.Identity?.IsAuthenticated == true
            ? context.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
            : null;

        if (string.IsNullOrEmpty(userId))
        {
            await _next(context);
            return;
        }

        // Passing false stores the value as a plain scalar instead of destructuring it.
        diagnostics.Set("UserId", userId, false);
        using (LogContext.PushProperty("UserId", userId))
        {
            await _next(context);
        }
    }
}
