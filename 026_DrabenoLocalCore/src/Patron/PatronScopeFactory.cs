/*
 * Builds an AuthenticatedScope for Patron access whose terminal is always the fixed
 * TerminalSentinel value.
 */
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Patron;

public static class PatronScopeFactory
{
    /// <summary>
    /// Fills the terminal position, the third constructor argument.
    /// </summary>
    public const string TerminalSentinel = "PATRON";

    public static AuthenticatedScope Create(
        string tenantId,
        string branchId,
        string warehouseId,
        string systemUserId)
    {
        return new AuthenticatedScope(tenantId, branchId, TerminalSentinel, warehouseId, systemUserId);
    }
}
