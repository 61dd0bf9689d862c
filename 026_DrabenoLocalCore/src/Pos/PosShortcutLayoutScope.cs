/*
 * Decides whose shortcut layout a POS terminal uses. ResolveAsync calls LoadStateAsync, which
 * reads the terminal's stored mode, the branch's first active primary terminal and the terminal's
 * own shortcut count in one query. PosShortcutLayoutState.From then derives the effective mode and
 * the terminal whose shortcuts apply. ResolveAsync returns the caller's scope with TerminalId set
 * to that terminal.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Pos;

public sealed record SavePosShortcutLayoutRequest(string Mode);

public sealed record PosShortcutLayoutResponse(
    string Mode,
    bool IsPrimaryTerminal,
    bool PrimaryTerminalAvailable,
    string? PrimaryTerminalName,
    bool HasOwnLayout,
    int CopiedShortcutCount);

internal static class PosShortcutLayoutScope
{
    public const string Shared = "SHARED";
    public const string Own = "OWN";

    /// <summary>
    /// Null and any other string fail, and the match is case-sensitive.
    /// </summary>
    public static bool IsValidMode(string? mode) => mode is Shared or Own;

    public static async Task<AuthenticatedScope> ResolveAsync(
        IDbConnection conn,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        var state = await LoadStateAsync(conn, scope, ct);
        // Returns the same scope instance when the terminal already uses its own layout.
        return string.Equals(state.LayoutTerminalId, scope.TerminalId, StringComparison.Ordinal)
            ? scope
            : scope with { TerminalId = state.LayoutTerminalId };
    }

    public static async Task<PosShortcutLayoutState> LoadStateAsync(
        IDbConnection conn,
        AuthenticatedScope scope,
        CancellationToken ct)
    {
        // With no FROM clause the query always yields exactly one row: a subquery with no match
        // gives null, and COUNT gives zero.
        var row = await conn.QuerySingleAsync<PosShortcutLayoutStateRow>(new CommandDefinition(@"SELECT
  (SELECT shortcut_layout_mode FROM pos_terminal_settings
    WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId) AS ""StoredMode"",
  (SELECT id FROM terminals
    WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_primary=1 AND is_active=1
    ORDER BY id LIMIT 1) AS ""PrimaryTerminalId"",
  (SELECT name FROM terminals
    WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_primary=1 AND is_active=1
    ORDER BY id LIMIT 1) AS ""PrimaryTerminalName"",
  (SELECT COUNT(*) FROM pos_shortcuts
    WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId) AS ""OwnShortcutCount""",
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, cancellationToken: ct));

        return PosShortcutLayoutState.From(row, scope.TerminalId);
    }
}

internal sealed record PosShortcutLayoutState(
    string Mode,
    string? StoredMode,
    bool IsPrimaryTerminal,
    string? PrimaryTerminalId,
    string? PrimaryTerminalName,
    bool HasOwnLayout,
    string LayoutTerminalId)
{
    public static PosShortcutLayoutState From(PosShortcutLayoutStateRow row, string terminalId)
    {
        // An unknown stored value is treated as unset, so it falls back to SHARED below.
        var storedMode = PosShortcutLayoutScope.IsValidMode(row.StoredMode) ? row.StoredMode : null;
        var hasOwn = row.OwnShortcutCount > 0;
        var isPrimary = string.Equals(row.PrimaryTerminalId, terminalId, StringComparison.Ordinal);
        // The primary terminal is always OWN, whatever it has stored.
        var mode = isPrimary ? PosShortcutLayoutScope.Own : storedMode ?? PosShortcutLayoutScope.Shared;
        // Example: terminal T2, primary T1, nothing stored gives SHARED and layout T1; with no
        // primary terminal, T2 uses its own rows even in SHARED mode.
        var layoutTerminalId = isPrimary || row.PrimaryTerminalId is null || mode == PosShortcutLayoutScope.Own
            ? terminalId
            : row.PrimaryTerminalId;

        return new PosShortcutLayoutState(
            Mode: mode,
            StoredMode: storedMode,
            IsPrimaryTerminal: isPrimary,
            PrimaryTerminalId: row.PrimaryTerminalId,
            PrimaryTerminalName: row.PrimaryTerminalName,
            HasOwnLayout: hasOwn,
            LayoutTerminalId: layoutTerminalId);
    }
}

internal sealed class PosShortcutLayoutStateRow
{
    public string? StoredMode { get; set; }
    public string? PrimaryTerminalId { get; set; }
    public string? PrimaryTerminalName { get; set; }
    /// <summary>
    /// long because the SQL COUNT result is mapped here.
    /// </summary>
    public long OwnShortcutCount { get; set; }
}
