using System.Data;
using System.Security.Claims;
using Dapper;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// A role may be managed (assigned, or its user's PIN changed) only by someone who holds every
/// permission of that role; SUPER_ADMIN roles only by a tenant administrator.
/// </summary>
public static class RoleManagementGuard
{
    public static bool CanManageRoles(this ClaimsPrincipal actor, IEnumerable<(string RoleId, string Code, string? Permission)> roles)
    {
        if (actor.IsTenantAdministrator()) return true;
        return roles.All(r => r.Code != "SUPER_ADMIN" && (r.Permission is null || Permissions.Has(actor, r.Permission)));
    }

    public static async Task<bool> CanManageUserRolesAsync(this IDbConnection conn, IDbTransaction tx, ClaimsPrincipal actor,
        AuthenticatedScope scope, string userId, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<(string RoleId, string Code, string? Permission)>(new CommandDefinition(
            "SELECT r.id, r.code, rp.permission\r\n  FROM user_roles ur\r\n  JOIN roles r ON r.id=ur.role_id AND r.tenant_id=@TenantId AND r.deleted_at IS NULL\r\n  LEFT JOIN role_permissions rp ON rp.role_id=r.id\r\n WHERE ur.user_id=@UserId",
            new { scope.TenantId, UserId = userId }, tx, cancellationToken: ct));
        return actor.CanManageRoles(rows);
    }
}
