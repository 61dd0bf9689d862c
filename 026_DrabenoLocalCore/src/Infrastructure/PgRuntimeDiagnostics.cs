using Microsoft.Extensions.Logging;
using Npgsql;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// PostgreSQL bağlantı yapılandırmasının (havuz, keepalive, zaman aşımları) TANI amaçlı
/// loglanması — gerçek bağlantı açılmaz, sadece DSN görünürlüğü.
/// </summary>
public static class PgRuntimeDiagnostics
{
    public static void LogConnectionConfiguration(string connectionString, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Any exception is swallowed so that diagnostics can never abort the caller.
        try
        {
            // This only parses the string and opens no connection, so it also works while the
            // server is down.
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            logger.LogInformation(
                "PostgreSQL bağlantı yapılandırması: Host={Host} Port={Port} Database={Database} Pooling={Pooling} MinPoolSize={Min} MaxPoolSize={Max} MaxAutoPrepare={AutoPrepare} Keepalive={Keepalive}s Timeout={Timeout}s CommandTimeout={CommandTimeout}s",
                builder.Host, builder.Port, builder.Database, builder.Pooling,
                builder.MinPoolSize, builder.MaxPoolSize, builder.MaxAutoPrepare,
                builder.KeepAlive, builder.Timeout, builder.CommandTimeout);

            // The limit is per connection string; for example, five terminals at 100 each could
            // ask the server for 500 connections.
            if (builder.MaxPoolSize >= 100)
            {
                logger.LogWarning(
                    "PostgreSQL MaxPoolSize={Max} yüksek — çoklu-terminalde toplam bağlantı patlamasına yol açabilir (Section 17). Terminal başına 8-20 önerilir.",
                    builder.MaxPoolSize);
            }
        }
        catch
        {
            // DSN builder parse edilemezse logging best-effort kalır; asıl üretim yolu (Npgsql
            // bağlanırken) zaten bu yapılandırmayı kendi reddeder.
        }
    }
}
