/*
 * Gates remote field sales traffic by reading an opt-in config flag that is off when absent,
 * filtering request paths against a case-insensitive allowlist, and mapping the remote prefix to a
 * relative path.
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.FieldSales;

public static class FieldSalesSurface
{
    public const string RemoteHeaderName = "X-Drabeno-FieldSales-Remote";

    public const string RemotePathPrefix = "/saha";

    public static bool IsRemoteEnabled(IConfiguration config)
        => config.GetValue("FieldSales:RemoteEnabled", defaultValue: false);

    public static bool IsAllowedApiPath(string path)
    {
        // Only the field-sales subtree matches by prefix; the trailing slash rejects paths like
        // "/field-sales-x".
        return path.Equals("/auth/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/auth/me", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/auth/refresh", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/field-sales", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/field-sales/", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/health/live", StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryGetRemoteRelativePath(string path, out string relative)
    {
        relative = string.Empty;
        // The bare prefix succeeds with an empty relative path.
        if (path.Equals(RemotePathPrefix, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!path.StartsWith("/saha/", StringComparison.OrdinalIgnoreCase))
            return false;
        // "/saha/orders/5" skips six characters, yielding "orders/5" without a leading slash.
        relative = path.Substring(RemotePathPrefix.Length + 1);
        return true;
    }
}
