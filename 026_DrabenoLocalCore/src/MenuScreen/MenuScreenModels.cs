/*
 * Immutable records carrying menu-screen data: two views that bundle terminal identity, settings
 * and flags, and small requests holding settings or a single PIN or action string.
 */
namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Record equality compares every member, so two views are equal only if Settings is equal by its
/// own Equals.
/// </summary>
public sealed record MenuScreenStateView(
    string TerminalId,
    string TerminalName,
    string BranchName,
    string TenantName,
    long ConfigVersion,
    MenuScreenSettings Settings,
    bool AdminPinConfigured,
    DateTimeOffset ServerTime);

public sealed record MenuScreenConfigView(
    string TerminalId,
    MenuScreenSettings Settings,
    bool HasCredential,
    bool AdminPinConfigured,
    long RowVersion);

/// <summary>
/// ExpectedRowVersion is nullable, so a caller may leave it out.
/// </summary>
public sealed record MenuScreenConfigUpsertRequest(
    MenuScreenSettings Settings,
    long? ExpectedRowVersion);

public sealed record MenuScreenAdminPinRequest(string Pin);

public sealed record MenuScreenAdminUnlockRequest(string Pin);

public sealed record MenuScreenShellActionRequest(string Action);

public sealed record MenuScreenWaiterUnlockRequest(string Pin);

public sealed record MenuScreenWaiterMe(string UserId, string FullName);

public sealed record MenuScreenWaiterPinRequest(string Pin);
