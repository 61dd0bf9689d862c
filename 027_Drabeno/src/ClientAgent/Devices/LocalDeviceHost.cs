/*
 * Wires the desktop agent's local device runtime into ASP.NET Core in three steps. AddLocalDevices
 * registers the scale, pole display and printer services, a forwarded-session authentication
 * scheme and one authorization policy per permission. UseLocalDeviceCors adds middleware that
 * grants cross-origin access to device paths, but only for a fixed set of screen origins.
 * MapLocalDevices maps the scale, pole display and Windows printer endpoints. The CORS middleware
 * must sit in the pipeline ahead of those endpoints, because it answers preflight requests itself
 * and they never reach the endpoints.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.Authorization;
using Drabeno.ClientAgent;
using Drabeno.Drivers.PoleDisplay.GenericSerial;
using Drabeno.Drivers.PoleDisplay.Mock;
using Drabeno.Drivers.ReceiptPrinter.EscPos;
using Drabeno.Drivers.Scale.AclasOs2x;
using Drabeno.Drivers.Scale.CasErJr;
using Drabeno.Drivers.Scale.Mock;
using Drabeno.Drivers.Scale.SelesWtp;
using Drabeno.DeviceSdk.PoleDisplay;
using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Scale;
using Drabeno.LocalCore.Endpoints;
using Drabeno.LocalCore.PoleDisplay;
using Drabeno.LocalCore.Scale;

namespace Drabeno.ClientAgent.Devices;

/// <summary>
/// 桌面端 Client Agent 内承载的本机设备运行时。
/// </summary>
public static class LocalDeviceHost
{
    private static readonly string[] ScreenOrigins =
    [
        "http://tauri.localhost", "https://tauri.localhost", "tauri://localhost",
        "http://localhost:1420", "http://127.0.0.1:1420",
        "http://localhost:5173", "http://127.0.0.1:5173",
    ];

    /// <summary>本机设备 HTTP 前缀。</summary>
    public static readonly string[] LocalPrefixes = ["/client-agent", "/scale", "/pole-display", "/printers/windows-printers"];

    /// <summary>为桌面端 Client Agent 提供本机设备源头共享状态与完整 ASP.NET 鉴权策略。</summary>
    public static IServiceCollection AddLocalDevices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(TimeProvider.System);
        // The mock scale latency falls back to 150 ms when Scale:LatencyMs is absent.
        services.AddSingleton(_ => new MockScaleOptions { LatencyMs = configuration.GetValue("Scale:LatencyMs", 150) });
        services.AddSingleton<IScaleSettingsStore, ScaleSettingsStore>();
        services.AddSingleton<IScaleDeviceFactory, ScaleDeviceFactory>();
        services.AddSingleton<ISerialPortLister, SerialPortLister>();
        services.AddSingleton<ScaleStatusEventBus>();
        // A factory builds the cache so that it is constructed with the same event bus singleton.
        services.AddSingleton(sp => new ContinuousScaleCache(sp.GetRequiredService<ScaleStatusEventBus>()));
        services.AddHostedService<ContinuousScaleBackgroundReader>();
        services.AddSingleton<IPoleDisplaySettingsStore, PoleDisplaySettingsStore>();
        services.AddSingleton<IPoleDisplayDeviceFactory, PoleDisplayDeviceFactory>();
        services.AddSingleton<PoleDisplayWriter>();
        // Resolving the hosted service from the singleton makes the background writer and every
        // injected PoleDisplayWriter the same instance; AddHostedService<PoleDisplayWriter>()
        // alone would create a second one.
        services.AddHostedService(sp => sp.GetRequiredService<PoleDisplayWriter>());
        services.AddSingleton<ILocalPrinterFactory, LocalPrinterFactory>();
        services.AddHostedService<LocalPrinterWorker>();
        services.AddSingleton<ForwardedSessionCache>();
        services.AddAuthentication("DrabenoForwardedSession")
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, ForwardedSessionAuthenticationHandler>(
                "DrabenoForwardedSession", _ => { });
        services.AddAuthorization(options =>
        {
            foreach (var permission in LocalCore.Auth.Permissions.All)
            {
                // Each policy is named by its permission string, so an Authorize(Policy = ...)
                // attribute must use one of those strings.
                options.AddPolicy(permission, policy => policy.RequireAssertion(
                    context => LocalCore.Auth.Permissions.Has(context.User, permission)));
            }
        });
        return services;
    }

    /// <summary>为本机设备接口添加屏幕/识别端跨源策略。</summary>
    public static IApplicationBuilder UseLocalDeviceCors(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // A missing path becomes "/", which matches no device prefix.
            var path = context.Request.Path.Value ?? "/";
            var origin = context.Request.Headers.Origin.ToString();
            // Non-device paths, requests without an Origin header and unlisted origins pass
            // through untouched, with no CORS headers added.
            if (!IsLocalPath(path) || origin.Length == 0 ||
                !ScreenOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            // The requesting origin is echoed back instead of "*", and Vary: Origin keeps caches
            // from serving this response to a different origin.
            context.Response.Headers["Access-Control-Allow-Origin"] = origin;
            context.Response.Headers["Vary"] = "Origin";
            // Only a real preflight, meaning OPTIONS carrying Access-Control-Request-Method, is
            // answered here with 204 and goes no further; a plain OPTIONS continues to the next
            // middleware.
            if (HttpMethods.IsOptions(context.Request.Method) &&
                context.Request.Headers.ContainsKey("Access-Control-Request-Method"))
            {
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, DELETE, OPTIONS";
                context.Response.Headers["Access-Control-Allow-Headers"] =
                    context.Request.Headers["Access-Control-Request-Headers"].ToString() is { Length: > 0 } headers
                        ? headers
                        : "*";
                // Browsers may cache this preflight result for 7200 seconds.
                context.Response.Headers["Access-Control-Max-Age"] = "7200";
                context.Response.StatusCode = StatusCodes.Status204NoContent;
                return;
            }
            await next();
        });
    }

    /// <summary>
    /// The prefix must end at a segment boundary: "/scale" and "/SCALE/read" match, but "/scaler"
    /// does not, because the character after the prefix is 'r'.
    /// </summary>
    public static bool IsLocalPath(string path) => LocalPrefixes.Any(prefix =>
        path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
        (path.Length == prefix.Length || path[prefix.Length] == '/'));

    /// <summary>将秤和客显 API 以及传输无关的 Windows 打印机目录映射到已配置的 ASP.NET Core 管线。</summary>
    public static WebApplication MapLocalDevices(this WebApplication app)
    {
        app.MapScaleEndpoints();
        app.MapPoleDisplayEndpoints();
        // 打印设置页面查询可选 Windows 打印机队列。该枚举不打开硬件端口。
        app.MapGet(
            "/printers/windows-printers",
            [Authorize(Policy = "printer.manage")] () => Results.Ok(new
            {
                printers = WindowsPrinterLister.List(),
            }));
        return app;
    }
}
