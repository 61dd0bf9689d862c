using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Server-side operational gate. Session-pausing outcomes return 423 with
/// the operational lock response shape. The allowlist stays reachable so
/// the renewal/export UI works while paused.
/// </summary>
public sealed class LicenseOperationalGateMiddleware
{
    // Allowlist: health, license, auth, setup,
    // patron installation helpers, maintenance-update trigger.
    private static readonly string[] Allowlist =
    {
        "/health",
        "/license",
        "/auth",
        "/setup",
        "/technical/patron/installation",
        "/diagnostics/maintenance-update"
    };

    // Fiscal-recovery exception: these prefixes bypass the gate but
    // ONLY for a user who authenticated as the daily system owner
    // (amr=daily_admin).
    private static readonly string[] FiscalSetupPaths =
    {
        "/fiscal-devices",
        "/technical/fiscal-integration-settings"
    };

    private readonly RequestDelegate _next;

    public LicenseOperationalGateMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, ILicensePolicyService policy)
    {
        // A null path becomes "/", which matches no allowlist entry, so it still goes through the
        // policy check.
        var path = context.Request.Path.Value ?? "/";
        // Checked before the policy call, so allowlisted requests never load or rebuild the cached
        // license evaluation.
        if (IsAllowlisted(path))
        {
            await _next(context);
            return;
        }

        var state = await policy.GetOperationalStateAsync(context.RequestAborted);
        if (state.IsOperational)
        {
            await _next(context);
            return;
        }

        // Fiscal-recovery exception.
        if (state.ReasonCode == "LICENSE_FISCAL_DEVICE_REQUIRED"
            && StartsWithAny(path, FiscalSetupPaths)
            && IsDailySuperAdmin(context.User))
        {
            await _next(context);
            return;
        }

        // The status code must be set before the body is written, because writing the JSON starts
        // the response.
        context.Response.StatusCode = StatusCodes.Status423Locked;
        await context.Response.WriteAsJsonAsync(new
        {
            reasonCode = state.ReasonCode,
            status = state.BlockReason.ToString(),
            userMessage = state.UserMessage,
            requiresOnlineValidation = state.RequiresOnlineValidation
        }, context.RequestAborted);
    }

    private static bool IsAllowlisted(string path) =>
        StartsWithAny(path, Allowlist);

    private static bool StartsWithAny(string path, string[] prefixes)
    {
        foreach (var p in prefixes)
        {
            // Plain case-insensitive prefix match with no segment boundary: "/LICENSE/x" and
            // "/healthcheck" both match "/license" and "/health".
            if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Both checks must pass: the first amr claim must equal "daily_admin" exactly, and some role
    /// claim must be SUPER_ADMIN. Both comparisons are ordinal and case-sensitive.
    /// </summary>
    internal static bool IsDailySuperAdmin(System.Security.Claims.ClaimsPrincipal user)
    {
        var amr = user.FindFirst("amr")?.Value;
        if (amr != "daily_admin")
        {
            return false;
        }

        return user.FindAll("role").Any(c => c.Value == "SUPER_ADMIN");
    }
}
