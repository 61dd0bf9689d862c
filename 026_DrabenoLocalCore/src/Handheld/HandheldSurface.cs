/*
 * Sorts handheld request paths into three groups: public paths, session-only fiscal paths, and
 * shell paths under "/el". It also decides whether a session may use a session-only path. Fixed
 * path lists are matched by exact equality, ignoring case. Sale and fiscal-transaction paths are
 * matched by anchored regexes that capture the record id. AuthorizeSessionOnlyAsync requires three
 * claims; device-scoped paths then pass on the claims alone, while captured ids are checked in the
 * database against the caller's tenant and terminal.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Handheld;

/// <summary>
/// Handheld cihazinin erisebildigi API yuzeyi: acik yollar, oturumla sinirli yollar ve kabuk yollari.
/// </summary>
public static class HandheldSurface
{
    public const string ShellPathPrefix = "/el";

    /// <summary>
    /// Equality only, so "/handheld/pair/x" is not public.
    /// </summary>
    private static readonly string[] PublicPaths = new[]
    {
        "/handheld/pair",
        "/handheld/auth/login",
        "/handheld/login-users",
        "/handheld/heartbeat"
    };

    private static readonly string[] DeviceScopedFiscalPaths = new[]
    {
        "/fiscal-devices/preflight",
        "/fiscal-devices/preflight/resolve-cash-refund",
        "/fiscal-devices/cancel-active",
        "/fiscal-devices/optimize",
        "/fiscal-devices/resolve-stuck"
    };

    /// <summary>
    /// Id is 1-64 letters, digits, underscores or hyphens; "/sales/A1/fiscal/retry" captures "A1",
    /// while "/sales/A1/fiscalx" does not match.
    /// </summary>
    private static readonly Regex SaleFiscalPath = new(
        "^/sales/(?<id>[A-Za-z0-9_-]{1,64})/fiscal(/.*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// These ids may also contain '#' and run to 80 characters; any slash-led suffix after the id
    /// is accepted.
    /// </summary>
    private static readonly Regex FiscalTransactionPath = new(
        "^/fiscal-transactions/(?<id>[A-Za-z0-9_#-]{1,80})(/.*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsPublicApiPath(string path) =>
        PublicPaths.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase));

    public static bool IsSessionOnlyApiPath(string path) =>
        DeviceScopedFiscalPaths.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase))
        || SaleFiscalPath.IsMatch(path)
        || FiscalTransactionPath.IsMatch(path);

    public static bool TryGetShellRelativePath(string path, out string relative)
    {
        // Relative is empty both for the bare prefix and on failure, so only the return value
        // tells them apart.
        relative = string.Empty;
        if (path.Equals(ShellPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The trailing slash keeps paths like "/else" from counting as shell paths.
        if (!path.StartsWith(ShellPathPrefix + "/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // "/el/menu/a" yields "menu/a"; "/el/" yields an empty string and still returns true.
        relative = path.Substring(ShellPathPrefix.Length + 1);
        return true;
    }

    /// <summary>
    /// Istegin handheld'in kendi terminaline ve kiracisina ait bir satis veya fis kaydi
    /// hakkinda olup olmadigini dogrular.
    /// </summary>
    public static async Task<bool> AuthorizeSessionOnlyAsync(HttpContext context, string path, CancellationToken ct)
    {
        var user = context.User;
        var handheldDeviceId = user.FindFirst("handheld_device_id")?.Value;
        var terminalId = user.FindFirst("terminal_id")?.Value;
        var tenantId = user.FindFirst("tenant_id")?.Value;
        // All three claims must be present, though handheld_device_id is only checked for presence
        // and never queried.
        if (string.IsNullOrEmpty(handheldDeviceId) || string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(tenantId))
        {
            return false;
        }

        // Device-scoped fiscal paths have no record id, so valid claims are enough.
        if (DeviceScopedFiscalPaths.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A connection is opened only for paths that need a record check.
        var factory = context.RequestServices.GetRequiredService<IDbConnectionFactory>();
        using var conn = factory.Create();
        conn.Open();

        var saleMatch = SaleFiscalPath.Match(path);
        if (saleMatch.Success)
        {
            // The sale must match both the claim's tenant and terminal; an unknown id or another
            // terminal's sale counts 0 and is denied.
            var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM sales WHERE id=@Id AND tenant_id=@TenantId AND terminal_id=@TerminalId",
                new
                {
                    Id = saleMatch.Groups["id"].Value,
                    TenantId = tenantId,
                    TerminalId = terminalId
                }, cancellationToken: ct));
            return count > 0;
        }

        var fiscalMatch = FiscalTransactionPath.Match(path);
        if (fiscalMatch.Success)
        {
            // Ownership comes from the joined sale, so a transaction with no matching sale is
            // denied.
            var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                """
                SELECT COUNT(*) FROM fiscal_transactions ft
                  JOIN sales s ON s.id=ft.sale_id
                 WHERE ft.id=@Id AND s.tenant_id=@TenantId AND s.terminal_id=@TerminalId
                """,
                new
                {
                    Id = fiscalMatch.Groups["id"].Value,
                    TenantId = tenantId,
                    TerminalId = terminalId
                }, cancellationToken: ct));
            return count > 0;
        }

        // Reached when the path matches neither regex.
        return false;
    }
}
