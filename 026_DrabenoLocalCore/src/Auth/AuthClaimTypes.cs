namespace Drabeno.LocalCore.Auth;

/// <summary>Central JWT claim names.</summary>
public static class AuthClaimTypes
{
    /// <summary>
    /// These are the literal claim names inside tokens. Renaming one stops tokens issued under the
    /// old name from yielding that claim.
    /// </summary>
    public const string TenantId = "tenant_id";
    public const string TenantName = "tenant_name";
    public const string BranchId = "branch_id";
    public const string BranchName = "branch_name";
    public const string TerminalId = "terminal_id";
    public const string TerminalName = "terminal_name";
    public const string WarehouseId = "warehouse_id";
    public const string Permission = "permission";
    public const string Role = "role";
    /// <summary>
    /// "amr" is the standard JWT claim name, so its value must not be changed like the custom
    /// names.
    /// </summary>
    public const string AuthenticationMethod = "amr";
    public const string AuthVersion = "auth_version";

    public const string ShiftId = "shift_id";
    public const string HandheldDeviceId = "handheld_device_id";
    /// <summary>Unbound local POS sessions carry the PIN-selected device in the JWT.
    /// Bound handheld sessions keep using shift_id + HandheldDeviceId.</summary>
    public const string ClientDeviceId = "client_device_id";
}
