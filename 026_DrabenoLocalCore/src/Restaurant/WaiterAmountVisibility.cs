using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore;
using Drabeno.LocalCore.MenuScreen;
using Drabeno.LocalCore.TerminalModes;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Gate runtime: com <c>waiter_hide_open_amounts</c> ligado, rotas de anotação respondem 404
/// para surface de Waiter (LAN ou token remoto sem modo CAIXA explícito).
/// </summary>
public static class WaiterAmountVisibility
{
    public static async Task<bool> IsWaiterSurfaceAsync(
        HttpContext http,
        ClaimsPrincipal user,
        TerminalModeService modes,
        CancellationToken ct)
    {
        // A LAN-origin marker counts as a waiter surface whatever the token says.
        if (http.Items.ContainsKey("WaiterLanOrigin")) return true;
        if (MenuScreenWaiterSurface.IsWaiterPrincipal(user)) return true;
        var terminalId = user.FindFirst("terminal_id")?.Value;
        var mode = await modes.GetAsync(terminalId, ct);
        // Only the cashier (POS) mode reveals amounts; any other mode kind hides them.
        return mode.Kind != TerminalKinds.Pos;
    }

    public static async Task<bool> IsEnabledAsync(System.Data.IDbConnection conn, string branchId, CancellationToken ct)
    {
        var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM branch_restaurant_settings WHERE branch_id=@BranchId AND waiter_hide_open_amounts=1",
            new { BranchId = branchId }, cancellationToken: ct));
        // Any matching row turns hiding on, and duplicate rows still give true.
        return n > 0;
    }

    public static async Task<bool> ShouldHideAsync(
        HttpContext http,
        ClaimsPrincipal user,
        TerminalModeService modes,
        System.Data.IDbConnection conn,
        string branchId,
        CancellationToken ct)
    {
        // The branch setting is checked first, so the surface and terminal-mode lookups run only
        // when hiding is switched on.
        if (!await IsEnabledAsync(conn, branchId, ct)) return false;
        return await IsWaiterSurfaceAsync(http, user, modes, ct);
    }
}
