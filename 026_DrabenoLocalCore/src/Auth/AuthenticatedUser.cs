/*
 * Holds a signed-in user's identity, tenant, branch, terminal and access data, and turns it into a
 * ClaimsPrincipal that carries each value as a claim, with roles and permissions as repeated
 * claims.
 */
using System.Security.Claims;

namespace Drabeno.LocalCore.Auth;

public sealed record AuthenticatedUser(
    string UserId,
    string Username,
    string FullName,
    string TenantId,
    string TenantName,
    string BranchId,
    string BranchName,
    string TerminalId,
    string TerminalName,
    string WarehouseId,
    long AuthVersion,
    string AuthenticationMethod,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions,
    string? ShiftId = null,
    string? HandheldDeviceId = null,
    string? ClientDeviceId = null)
{
    public ClaimsPrincipal CreatePrincipal()
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, UserId),
            new(ClaimTypes.Name, FullName),
            new("preferred_username", Username),
            new("tenant_id", TenantId),
            new("tenant_name", TenantName),
            new("branch_id", BranchId),
            new("branch_name", BranchName),
            new("terminal_id", TerminalId),
            new("terminal_name", TerminalName),
            new("warehouse_id", WarehouseId),
            new("auth_version", AuthVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("amr", AuthenticationMethod)
        };

        // An empty ShiftId still produces a claim, because only null is skipped, while the device
        // ids are skipped when null or empty.
        if (ShiftId is not null)
        {
            claims.Add(new Claim("shift_id", ShiftId));
        }

        if (!string.IsNullOrEmpty(HandheldDeviceId))
        {
            claims.Add(new Claim("handheld_device_id", HandheldDeviceId));
        }

        if (!string.IsNullOrEmpty(ClientDeviceId))
        {
            claims.Add(new Claim("client_device_id", ClientDeviceId));
        }

        // Each list entry becomes its own claim, so duplicates repeat and empty lists add nothing.
        claims.AddRange(Roles.Select(role => new Claim("role", role)));
        claims.AddRange(Permissions.Select(permission => new Claim("permission", permission)));

        // A non-empty authentication type makes the identity report IsAuthenticated as true.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "DrabenoBearer"));
    }
}
