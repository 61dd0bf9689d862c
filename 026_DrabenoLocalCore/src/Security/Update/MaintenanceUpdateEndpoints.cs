using System.Net;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Security.Update;

/// <summary>Bakım modu güncelleme uçlarının ortak yardımcıları.</summary>
public static class MaintenanceUpdateEndpoints
{
    /// <summary>
    /// İstek bu makineden mi geldi: uzak adres loopback ya da yerel adresle aynıysa. Adres hiç
    /// yoksa (süreç içi sunucu) istek yerel sayılır.
    /// </summary>
    public static bool IsLocalRequest(HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        var local = http.Connection.LocalIpAddress;
        if (remote is null)
        {
            return local is null;
        }
        return IPAddress.IsLoopback(remote) || (local is not null && remote.Equals(local));
    }
}
