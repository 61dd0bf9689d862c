namespace Drabeno.LocalCore.Infrastructure.Logging;

/// <summary>Yetki reddi sayılan yanıtlar (401, 403).</summary>
public static class AuthDenialQuiet
{
    public static bool IsDenialStatus(int status) => status is 401 or 403;
}
