// Patron Gateway: sahibinin telefon uygulamasını, QR menüyü, garson ve saha konsolunu dükkânın LocalCore'una
// (026) iletir. LocalCore'a giden her /internal/patron çağrısı 025'in sır deposundaki servis sırrıyla
// (Patron etkinleştirilirken 026'nın verdiği) imzalanır.
// Ayarlar: LocalCore:BaseUrl (varsayılan http://127.0.0.1:7793), Patron:CookieName, Patron:CsrfCookieName,
// Patron:LegacyRedirect; ortam: DRABENO_PATRON_DATA_DIR, Windows dışında DRABENO_SECRET_KEY_FILE.
using System.Threading.RateLimiting;
using Drabeno.Patron.Shared;
using Drabeno.PatronGateway;
using Drabeno.PatronGateway.Auth;
using Drabeno.PatronGateway.Endpoints;

var builder = WebApplication.CreateBuilder(args);
// Windows'ta DrabenoPatronGateway hizmeti (026'nın PatronCompanionServicesManager'ı başlatır).
builder.Host.UseWindowsService(o => o.ServiceName = "DrabenoPatronGateway");
var localCore = new Uri(builder.Configuration["LocalCore:BaseUrl"] ?? "http://127.0.0.1:7793");

builder.Services.AddDataProtection();
builder.Services.AddSingleton<PatronAuthCookies>();
builder.Services.AddSingleton<IPatronSharedSecretProtector, PatronSharedSecretProtector>();
builder.Services.AddSingleton<IPatronSharedSecretStore, PatronSharedSecretStore>();
builder.Services.AddHttpClient<LocalCoreClient>(c => c.BaseAddress = localCore);
builder.Services.AddHttpClient("LocalCore", c => c.BaseAddress = localCore);
builder.Services.AddTransient<ISiteStateSource, LocalCoreSiteStateSource>();

// Uçların adını verdiği politikalar: istemci adresi başına dakikalık pencere.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    foreach (var (policy, perMinute) in new[]
             {
                 ("patron-login", 10), (QrMenuProxyEndpoints.RateLimitPolicy, 300),
                 (QrMenuProxyEndpoints.VersionRateLimitPolicy, 120), (WaiterProxyEndpoints.LoginRateLimitPolicy, 10),
                 (FieldSalesProxyEndpoints.LoginRateLimitPolicy, 10),
             })
    {
        options.AddPolicy(policy, http => RateLimitPartition.GetFixedWindowLimiter(
            QrMenuProxyEndpoints.ResolveClientAddress(http),
            _ => new FixedWindowRateLimiterOptions { PermitLimit = perMinute, Window = TimeSpan.FromMinutes(1) }));
    }
});

var app = builder.Build();
app.UseLegacyRedirect(app.Configuration);
app.UseRateLimiter();
app.MapPatronAuthEndpoints();
app.MapPatronDataEndpoints();
app.MapPatronHealthEndpoints();
app.MapQrMenuProxyEndpoints();
app.MapWaiterProxyEndpoints();
app.MapFieldSalesProxyEndpoints();
app.MapPwaStaticFiles();
app.Run();
