/*
 * Holds fixed tenant and terminal id constants and a configuration key name, with checks that
 * report whether a value equals either constant after trimming, using ordinal comparison; null
 * gives false.
 */
namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Sembolik kiracı/terminal kimlik sabitleri ve bunları tanıyan yardımcılar.
/// </summary>
public static class TerminalPlaceholders
{
    public const string TenantId = "01J0TENANT0100000000000000";
    public const string TerminalId = "01J0TERMNL0100000000000000";

    public const string AllowConfigKey = "CloudSync:AllowPlaceholderIdentity";

    public static bool IsPlaceholderTenant(string? value) =>
        string.Equals(value?.Trim(), TenantId, StringComparison.Ordinal);

    public static bool IsPlaceholderTerminal(string? value) =>
        string.Equals(value?.Trim(), TerminalId, StringComparison.Ordinal);
}
