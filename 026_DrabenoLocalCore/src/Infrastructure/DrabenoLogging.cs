using Microsoft.AspNetCore.Builder;
using Serilog;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Serilog: konsol ve veri klasöründeki günlük dosyaları (<c>Logs/localcore-YYYYMMDD.log</c>,
/// 30 gün). Düzeyler <c>Serilog</c> yapılandırma bölümünden okunur.
/// </summary>
public static class DrabenoLogging
{
    public static void AddDrabenoLogging(WebApplicationBuilder builder, IAppDataPaths paths)
    {
        builder.Services.AddSerilog((services, logger) => logger
            .ReadFrom.Configuration(builder.Configuration)
            .Enrich.FromLogContext()
            .WriteTo.Console()
            .WriteTo.File(
                Path.Combine(paths.LogDirectory, "localcore-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30));
    }
}
