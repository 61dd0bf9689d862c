// Patron Agent: Windows'ta DrabenoPatronAgent hizmeti (026'nın PatronCompanionServicesManager'ı başlatır).
// Komutsuz çalışınca PatronAgentWorker döngüsünü yürütür; tek seferlik komutlar:
//   rotate-token  Provisioning API'den yeni tunnel token alır ve 025'in deposuna yazar (döngü kurar),
//   revoke        kurulumu Provisioning API'de iptal eder.
// Ayarlar: LocalCore:BaseUrl (varsayılan http://127.0.0.1:7793), Agent:IntervalSeconds, Cloudflared:Path;
// ortam: DRABENO_PATRON_DATA_DIR, Windows dışında DRABENO_SECRET_KEY_FILE. Provisioning API adresi ve anahtarı
// kurulum metadata'sından (026'nın provision adımı yazar) okunur.
using Drabeno.Patron.Shared;
using Drabeno.PatronAgent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var verb = args.FirstOrDefault(a => a is "rotate-token" or "revoke");
var builder = Host.CreateApplicationBuilder(args.Where(a => a != verb).ToArray());
builder.Services.AddWindowsService(o => o.ServiceName = "DrabenoPatronAgent");
builder.Services.AddSingleton<IPatronSharedSecretProtector, PatronSharedSecretProtector>();
builder.Services.AddSingleton<IPatronSharedSecretStore, PatronSharedSecretStore>();
builder.Services.AddSingleton<IPatronTunnelTokenStore, PatronTunnelTokenStore>();
builder.Services.AddSingleton<IPatronInstallationMetadataStore, PatronInstallationMetadataStore>();
builder.Services.AddSingleton<IInstalledTunnelTokenMarker, InstalledTunnelTokenMarker>();
builder.Services.AddSingleton<ICloudflaredService, CloudflaredService>();
builder.Services.AddHttpClient<ProvisioningApiClient>();
builder.Services.AddHttpClient(PatronAgentWorker.LocalCoreClientName,
    c => c.BaseAddress = new Uri(builder.Configuration["LocalCore:BaseUrl"] ?? "http://127.0.0.1:7793"));
if (verb is null)
    builder.Services.AddHostedService<PatronAgentWorker>();

using var host = builder.Build();
if (verb is null)
{
    await host.RunAsync();
    return 0;
}

var provisioning = host.Services.GetRequiredService<ProvisioningApiClient>();
if (verb == "rotate-token")
{
    var token = await provisioning.RotateTunnelTokenAsync(CancellationToken.None);
    if (token is null)
    {
        Console.Error.WriteLine("Provisioning API yeni tunnel token vermedi.");
        return 1;
    }
    await host.Services.GetRequiredService<IPatronTunnelTokenStore>().WriteAsync(token, CancellationToken.None);
    Console.WriteLine("Yeni tunnel token yazıldı; ajan bir sonraki turda cloudflared'e kurar.");
    return 0;
}

var revoked = await provisioning.RevokeAsync(CancellationToken.None);
Console.WriteLine(revoked ? "Kurulum Provisioning API'de iptal edildi." : "Provisioning API iptali kabul etmedi.");
return revoked ? 0 : 1;
