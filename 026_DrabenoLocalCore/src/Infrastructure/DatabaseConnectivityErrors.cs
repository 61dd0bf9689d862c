using System.Net.Sockets;
using Npgsql;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Veritabanı bağlantısındaki geçici hataları tanır: sunucunun başlatılması/kapatılması,
/// bağlantı sınırı ve ağ/zaman aşımı hataları.
/// </summary>
public static class DatabaseConnectivityErrors
{
    public static bool IsTransient(Exception ex)
    {
        // Only the InnerException chain is followed. Siblings inside an AggregateException are not
        // examined.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is PostgresException postgres)
            {
                // The first PostgresException decides the result. Any other SQLSTATE returns
                // false, even if a socket error lies deeper.
                return postgres.SqlState is "57P03" or "57P01" or "57P02" or "53300";
            }

            if (current is SocketException or TimeoutException)
            {
                return true;
            }
        }

        return false;
    }
}
