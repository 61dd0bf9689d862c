using System.Reflection;
using Drabeno.CidshowSidecar;

// Ayarlar yalnız ortam değişkenlerinden okunur (SidecarOptions).
var options = SidecarOptions.FromEnvironment(Environment.GetEnvironmentVariable, out var error);
if (options is null)
{
    Console.Error.WriteLine(error);
    return 1;
}

var log = new SidecarLog(options.LogDir);
log.Info($"Sidecar başlıyor {options}");
if (!options.Simulate)
{
    // cid.dll üzerinden okuyan gerçek kaynak bu depoda yok; yalnız simülasyon çalışır.
    log.Error("cid.dll kaynağı yok — DRABENO_CID_SIMULATE=1 ile başlatın.");
    return 2;
}

// Not disposed: ProcessExit fires after the program has returned and still cancels it.
var cts = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => cts.Cancel();

using var http = new HttpClient { BaseAddress = options.BaseUrl };
var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
var client = new LocalCoreClient(http, options.DeviceId, options.Token, version, log);
using var source = new SimulatedCidSource();
return await new SidecarHost(source, client, log).RunAsync(cts.Token);
