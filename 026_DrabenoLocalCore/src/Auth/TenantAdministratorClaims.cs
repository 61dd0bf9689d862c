using System.Security.Claims;

namespace Drabeno.LocalCore.Auth;

public static class TenantAdministratorClaims
{
    /// <summary>
    /// İşletme Sahibi (Tam Yetki): kurulumda oluşturulan SUPER_ADMIN rolünü taşıyan kullanıcı.
    /// </summary>
    public static bool IsTenantAdministrator(this ClaimsPrincipal user) =>
        user.FindAll(AuthClaimTypes.Role).Any(c => c.Value == "SUPER_ADMIN");
}
