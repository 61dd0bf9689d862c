/*
 * Configures a local HTTP service whose endpoints resolve the InposDevice and InposSale
 * singletons, await one of their async methods and return the result as 200 JSON. Device work
 * reaches the native library through the single EcrWorker, which the host starts and stops as a
 * hosted service. Each endpoint except /health is wrapped in WithTranslation, so native load
 * failures become problem responses instead of unhandled errors.
 */
using Drabeno.InposSidecar;

var builder = WebApplication.CreateBuilder(args);

// Without a configured urls value the service listens only on loopback port 8730; an explicit
// setting replaces this.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) {
    builder.WebHost.UseUrls("http://127.0.0.1:8730");
}

// Tüm DLL çağrıları tek adanmış thread'de; HTTP handler'ları buna EcrWorker üzerinden
// serileştirilmiş iş gönderir.
builder.Services.AddSingleton<EcrWorker>();
// The factory returns the registered singleton, so the worker the host starts is the same instance
// other services resolve; AddHostedService<EcrWorker>() would build a second, separate one.
builder.Services.AddHostedService(sp => sp.GetRequiredService<EcrWorker>());
builder.Services.AddSingleton<InposDevice>();
builder.Services.AddSingleton<InposSale>();

var app = builder.Build();

var sidecarVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";

app.MapGet("/health", () => Results.Ok(new { status = "ok", version = sidecarVersion }));

app.MapGet("/version", (InposDevice device) =>
    WithTranslation(async () => Results.Ok(new { version = await device.VersionAsync() })));

app.MapPost("/connect", (ConnectRequest req, InposDevice device) =>
    WithTranslation(async () => Results.Ok(await device.ConnectAsync(req))));

app.MapPost("/disconnect", (InposDevice device) =>
    WithTranslation(async () => { await device.DisconnectAsync(); return Results.Ok(new { ok = true }); }));

// Timeouts default to 3000 ms here and for device-info, 5000 ms for cancel and the X report, and
// 15000 ms for the Z report.
app.MapGet("/state", (InposDevice device, int? timeoutMs) =>
    WithTranslation(async () => Results.Ok(await device.StateAsync((uint)(timeoutMs ?? 3000)))));

app.MapGet("/device-info", (InposDevice device, int? timeoutMs) =>
    WithTranslation(async () => Results.Ok(await device.DeviceInfoAsync((uint)(timeoutMs ?? 3000)))));

app.MapPost("/sale/execute", (SaleExecuteRequest req, InposSale sale) =>
    WithTranslation(async () => Results.Ok(await sale.ExecuteSaleAsync(req))));

app.MapPost("/sale/refund", (RefundExecuteRequest req, InposSale sale) =>
    WithTranslation(async () => Results.Ok(await sale.ExecuteRefundAsync(req))));

app.MapPost("/sale/cancel", (InposSale sale, int? timeoutMs) =>
    WithTranslation(async () => Results.Ok(new { result = await sale.CancelSaleAsync((uint)(timeoutMs ?? 5000)) })));

app.MapPost("/report/x", (InposSale sale, int? timeoutMs) =>
    WithTranslation(async () => Results.Ok(await sale.XReportAsync((uint)(timeoutMs ?? 5000)))));

app.MapPost("/report/z", (InposSale sale, int? timeoutMs) =>
    WithTranslation(async () => Results.Ok(await sale.ZReportAsync((uint)(timeoutMs ?? 15000)))));

app.Run();

internal partial class Program
{
    /// <summary>
    /// inposext.dll ve bağımlılıkları yüklenemediğinde oluşan DllNotFoundException /
    /// BadImageFormatException'ı yakalayıp Problem Details yanıtına çevirir. Endpoint'lerdeki
    /// async lambda'ları sarmalamak için tek nokta.
    /// </summary>
    internal static async Task<IResult> WithTranslation(Func<Task<IResult>> action) {
        // Only the two DLL-loading exceptions are translated; any other exception propagates to
        // the framework.
        try {
            return await action();
        } catch (DllNotFoundException) {
            return Results.Problem(
                detail: "32-bit inposext.dll ve bağımlılıkları (Qt4, libeay32) bulunamadı ya da VC++ x86 redist kurulu değil (bkz. native/win-x86/README.md).",
                statusCode: 503,
                title: "inposext.dll yüklenemedi");
        } catch (BadImageFormatException) {
            return Results.Problem(
                detail: "inposext.dll 32-bit; sidecar süreci x86 olmalı (win-x86 yayınlayın).",
                statusCode: 500,
                title: "Mimari uyumsuzluğu");
        }
    }
}
