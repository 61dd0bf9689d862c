/*
 * Boots the local service that the cashier, waiter, field-sales, kiosk and back-office clients
 * call. It reads command-line switches and layered configuration, picks the database provider,
 * registers every service and background worker in the container, then builds the app and sets up
 * a port- and header-aware middleware chain in front of all endpoint groups. Values copied into
 * locals before Build stay fixed for the life of the process, while services given IConfiguration
 * or a lambda see reloaded override files. After Build, the database check, migrations, label
 * seeding and trial-license bootstrap run on a background task and move StartupState to Ready or
 * Fatal while Kestrel is already answering. A provider mismatch swaps in a connection factory that
 * refuses to open connections, so the service stays up in maintenance mode without touching any
 * database.
 */
using System.Data;
using System.Threading.RateLimiting;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Bridge;
using Drabeno.LocalCore.ClientMode;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Diagnostics;
using Drabeno.LocalCore.FieldSales;
using Drabeno.LocalCore.Handheld;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Licensing.Modules;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Security.Update;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Serilog;

// Only the first argument starting with --dataDir= counts, and the prefix match ignores case, so
// --DataDir=... is found too; later duplicates are ignored.
var dataDirArg = args.FirstOrDefault(a => a.StartsWith("--dataDir=", StringComparison.OrdinalIgnoreCase));

if (dataDirArg is not null)
{
    // The slice drops the 10 characters of the --dataDir= prefix and the trim strips surrounding
    // double quotes, e.g. --dataDir="pos data" becomes pos data; a bare --dataDir= yields an empty
    // string, which is still written.
    var path = dataDirArg[10..].Trim('"');
    // The variable is set on this process before the builder or AppDataPaths is created, so any
    // setup code below that reads it already sees the override; the machine-wide environment is
    // not changed.
    Environment.SetEnvironmentVariable("DRABENO_DATA_DIR", path);
}

// This checks the whole process command line rather than args, case-insensitively and as a
// substring, so any argument containing --service turns on Windows-service hosting.
var runningAsWindowsService = Environment.CommandLine.Contains("--service", StringComparison.OrdinalIgnoreCase);

var builder = WebApplication.CreateBuilder(args);
// UseWindowsService only changes hosting when the process really was started by the Windows
// service manager; run from a console with --service it behaves like a normal console host.
if (runningAsWindowsService)
    builder.Host.UseWindowsService();
// The data-folder paths are computed once here and the same instance is used for logging, the
// override files, TLS certificates, the online hub stores and the DI singleton registered below.
var appDataPaths = AppDataPaths.CreateDefault();
DrabenoLogging.AddDrabenoLogging(builder, appDataPaths);
// Kurulum ve yönetim uçlarının yazdığı ayar dosyaları (Config/*.override.json) açılışta ve
// değiştikçe okunur; ör. ilk kurulum terminal.override.json'a Terminal:Id yazar.
foreach (var overrideName in new[] { "terminal", "fiscal", "waiter", "fieldsales", "clientmode" })
{
    // These sources are added after the default ones, so a key in an override file beats the same
    // key from appsettings, environment variables or the command line. Missing files are skipped
    // and edits are picked up at run time, but values already copied into locals below (ports,
    // switches, limits) do not follow those later edits.
    builder.Configuration.AddJsonFile(
        Path.Combine(appDataPaths.ConfigDirectory, overrideName + ".override.json"), optional: true, reloadOnChange: true);
}

builder.Services.AddSingleton(appDataPaths);
// Provider, dialect and connection string are resolved once from configuration at this point. The
// backup, migration, link-monitor and provisioning registrations close over these locals rather
// than reading configuration again.
var provider = global::Drabeno.LocalCore.Data.DatabaseProviderSelector.Resolve(builder.Configuration);
var dialect  = global::Drabeno.LocalCore.Data.DatabaseProviderSelector.DialectFor(provider);
var connectionString = global::Drabeno.LocalCore.Data.DatabaseProviderSelector.ConnectionString(builder.Configuration, provider);

// The marker names the provider the installation is expected to use, read separately from what
// Resolve() acted on, so the two can be compared before any connection is made.
var expectedProvider = ProviderLockPolicy.NormalizeConfigured(
    builder.Configuration[$"{DatabaseProviderSelector.SectionATenants}:Provider"]);

string? providerLockError = null;
// When the marker and the resolved provider fail the policy check, the lock error text is kept.
// The guard factory and the background startup sequence both use it to enter maintenance mode
// instead of running on another database.
if (ProviderLockPolicy.MustFailClosed(expectedProvider, provider))
{
    providerLockError =
        $"PostgreSQL bekleniyordu ancak Resolve() '{provider}' döndürdü (marker='{expectedProvider}'). "
      + "Bu durum kural-4 (SQLite sessiz fallback) kapsamındadır — PostgreSQL'e BAĞLANILMADI. Çözüm: yapılandırma + secret + 'LocalDb:Provider' marker zincirini tamamlayın veya installer.db'nin DOĞRU olduğunu doğrulayın.";
}

// With a lock error the real factory is never built. The guard factory throws on every Create, so
// any code path that tries to open a connection fails with the lock reason instead of reaching a
// different database.
IDbConnectionFactory dbFactory =
    string.IsNullOrWhiteSpace(providerLockError)
    ? DatabaseProviderFactory.Create(provider, connectionString)
    : new LockGuardedSqliteFactory(connectionString, providerLockError);
// The LAN switches and ports are read once. They decide which sockets Kestrel binds, so changing
// them in an override file affects listening only after a restart.
var waiterLanEnabled = builder.Configuration.GetValue<bool>("Waiter:LanEnabled");
var waiterLanPort = builder.Configuration.GetValue<int>("Waiter:Port", WaiterSurface.DefaultWaiterApiPort);
// Unlike the waiter and field-sales ports, the caller-id port has no enable switch. It is always
// bound, and the caller-id middleware below keys on this same value to limit what the port serves.
var callerIdLanPort = builder.Configuration.GetValue<int>("CallerId:ListenPort", 7792);
// The LAN listeners open on the switches the access routes write (Waiter:LanEnabled,
// FieldSales:LanEnabled); the ports default to WaiterSurface's.
var fieldSalesLanEnabled = builder.Configuration.GetValue<bool>("FieldSales:LanEnabled");
// GetValue uses the default only when the key is absent; a value that cannot be parsed as an int
// throws here, during startup.
var fieldSalesLanPort = builder.Configuration.GetValue<int>("FieldSales:Port", WaiterSurface.DefaultFieldSalesApiPort);
// Garson ve saha satış LAN dinleyicileri TLS açıkken (varsayılan) HTTPS; sertifika veri klasöründe bir kez üretilir.
var waiterTlsCert = WaiterTlsCertificate.LoadOrNull(builder.Configuration, appDataPaths);
// The field-sales certificate is loaded independently of the waiter one, so each listener's TLS
// state is decided on its own.
var fieldSalesTlsCert = WaiterTlsCertificate.LoadFieldSalesOrNull(builder.Configuration, appDataPaths);
// Client kasa dinleyicisi: sertifika yalnız ClientMode:Listener:Enabled açıkken yüklenir; yoksa port açılmaz.
var clientTlsCert = ClientTlsCertificate.LoadOrNull(builder.Configuration, appDataPaths);
// The nullable read tells an absent key apart from 0; only a missing ClientMode:Port falls back to
// the ClientListenerInfo default.
var clientListenerPort = builder.Configuration.GetValue<int?>("ClientMode:Port") ?? Drabeno.LocalCore.ClientMode.ClientListenerInfo.DefaultPort;
// Because endpoints are declared here in code, Kestrel listens on these and ignores URLs from
// configuration or environment. Port 7793 is always bound, and so is the caller-id port. The
// waiter and field-sales ports are bound only when their listeners are enabled, each over HTTPS
// when its certificate loaded (TLS on), plain HTTP otherwise.
builder.WebHost.ConfigureKestrel(options =>
{
    // A loaded certificate alone triggers the HTTPS bind. The enable switch is consulted only on
    // the plain-HTTP branch, where it decides whether the port is opened at all.
    if (waiterTlsCert is not null)
        options.Listen(System.Net.IPAddress.Any, waiterLanPort, listen => listen.UseHttps(waiterTlsCert));
    else if (waiterLanEnabled)
        options.ListenAnyIP(waiterLanPort);

    // Ayrı caller-id listener. LAN middleware (aşağıda) bu porttan yalnızca
    // /caller-id/device + /health/live'ı açar.
    options.ListenAnyIP(callerIdLanPort);

    if (fieldSalesTlsCert is not null)
        options.Listen(System.Net.IPAddress.Any, fieldSalesLanPort, listen => listen.UseHttps(fieldSalesTlsCert));
    else if (fieldSalesLanEnabled)
        options.ListenAnyIP(fieldSalesLanPort);

    // This port is bound on every interface regardless of configuration. No middleware below tests
    // for it, so its traffic runs through the general pipeline with no port-specific filter.
    options.ListenAnyIP(7793);

    // The paired-client listener exists only over HTTPS. With no certificate there is no plain
    // fallback, and the port stays closed.
    if (clientTlsCert is not null)
    {
        options.Listen(System.Net.IPAddress.Any, clientListenerPort, listen => listen.UseHttps(clientTlsCert));
    }
});

// A configured Cors:AllowedPosOrigins replaces the built-in localhost list rather than extending
// it. Entries are trimmed, blanks are dropped and case-only duplicates collapse, e.g. " a, A,,b"
// yields [a, b].
var posOrigins = (builder.Configuration["Cors:AllowedPosOrigins"] ?? "http://localhost:3000,http://127.0.0.1:3000,http://localhost:3001,http://127.0.0.1:3001,http://localhost:3002,http://127.0.0.1:3002,http://localhost:5274,http://127.0.0.1:5274,http://127.0.0.1:5272,http://localhost:5272,http://127.0.0.1:5187,http://localhost:5187,http://127.0.0.1:5169,http://localhost:5169,http://127.0.0.1:5381,http://localhost:5381")
    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .ToArray();

// Every policy below is a one-minute fixed window with a zero queue, so a request past the limit
// is rejected at once with 429 instead of waiting. Every policy takes its partition key from
// WaiterSurface.ResolveLoginRateLimitPartition, while each named policy keeps its own counters.
// Under the Testing environment the defaults become 100000 so test runs do not trip them.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.OnRejected = async (ctx, ct) =>
    {
        // Retry-After is set only when the limiter supplies that metadata. It is rounded up to
        // whole seconds with a floor of 1: 2.3 s becomes 3 and 0.2 s becomes 1, so clients never
        // see 0.
        if (ctx.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter))
        {
            var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
            ctx.HttpContext.Response.Headers.RetryAfter = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // The body is a fixed marker string clients can match on. The 429 status was already
        // applied through RejectionStatusCode before this callback runs.
        await ctx.HttpContext.Response.WriteAsync("rate_limit_exceeded", cancellationToken: ct);
    };

    // A configured value wins even under Testing. Only when Auth:LoginRateLimit is absent does the
    // environment choose between 100000 and 10 per minute.
    var loginPermitLimit = builder.Configuration.GetValue<int?>("Auth:LoginRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 10);
    // The outer lambda runs for every request to get the key, but the limiter for a key is created
    // once and reused, so the options factory runs only the first time a key is seen.
    options.AddPolicy("login", http =>
    {
        return RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = loginPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            });
    });

    // Client pairing has the same default ceiling as login (10 per minute) but its own
    // configuration key and its own counter.
    var clientPairPermitLimit = builder.Configuration.GetValue<int?>("ClientMode:PairRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 10);
    options.AddPolicy("client-pair", http =>
    {
        return RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = clientPairPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            });
    });

    // Token refresh defaults to 60 per minute, six times the login default, under its own key.
    var refreshPermitLimit = builder.Configuration.GetValue<int?>("Auth:RefreshRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 60);
    options.AddPolicy("refresh", http =>
    {
        return RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = refreshPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            });
    });

    // Cashier switching defaults to 30 per minute when Auth:CashierSwitchRateLimit is not set.
    var cashierSwitchPermitLimit = builder.Configuration.GetValue<int?>("Auth:CashierSwitchRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 30);
    options.AddPolicy("cashier-switch", http =>
    {
        return RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = cashierSwitchPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            });
    });

    // The two fiscal-compliance policies and the client-log policy below have no configuration
    // key; their limits outside Testing (20, 120 and 30 per minute) change only in code. Their
    // PermitLimit expression sits inside the options factory, so it is evaluated per new partition
    // rather than once.
    options.AddPolicy("fiscal-compliance-reauth", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = builder.Environment.IsEnvironment("Testing") ? 100000 : 20,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    options.AddPolicy("fiscal-compliance-events", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = builder.Environment.IsEnvironment("Testing") ? 100000 : 120,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    options.AddPolicy("client-log", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = builder.Environment.IsEnvironment("Testing") ? 100000 : 30,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    // Public QR menu reads default to 120 and writes to 20 per minute. Both keys are optional and
    // are read once, when the rate limiter options are built.
    var qrReadLimit = builder.Configuration.GetValue<int?>("QrMenu:ReadRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 120);
    var qrWriteLimit = builder.Configuration.GetValue<int?>("QrMenu:WriteRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 20);
    options.AddPolicy("qr-public-read", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = qrReadLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));
    options.AddPolicy("qr-public-write", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = qrWriteLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));
    // Version polling gets the highest default, 240 per minute, which is four requests per second
    // per partition.
    var qrVersionLimit = builder.Configuration.GetValue<int?>("QrMenu:VersionRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 240);
    options.AddPolicy("qr-version", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = qrVersionLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));

    // The caller-id device policy has a fixed 60 per minute outside Testing and no override key.
    var callerIdPermitLimit = builder.Environment.IsEnvironment("Testing") ? 100000 : 60;
    options.AddPolicy("caller-id-device", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = callerIdPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));
});

// The exposed-header list is needed because a browser lets cross-origin scripts read only
// safelisted response headers. Without it the front ends could not read values such as
// Content-Disposition, ETag, the closed-shift marker or Retry-After. Preflight answers may be
// cached by the browser for two hours.
builder.Services.AddCors(options =>
{
    options.AddPolicy("pos", policy =>
        policy.WithOrigins(posOrigins)
              .AllowAnyHeader()
              .AllowAnyMethod()
              .SetPreflightMaxAge(TimeSpan.FromHours(2))
              .WithExposedHeaders(
                  "Content-Disposition",
                  "X-Drabeno-Closed-Shift",
                  "ETag",
                  "X-Drabeno-Paper-Width",
                  "X-Drabeno-Printer-Name",
                  "X-Drabeno-Printer-Logo",
                  "X-Request-Id",
                  "Retry-After"));
});

builder.WebHost.ConfigureKestrel(options =>
{
    // A second ConfigureKestrel callback adds to the first rather than replacing it. Request
    // bodies are capped at 64 × 1024 × 1024 = 67,108,864 bytes, and reading a larger body fails
    // with 413.
    options.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
});

// The dialect and factory are registered as the exact instances built above. The background
// startup sequence and request-time code therefore share one factory, including the guard factory
// in the lock case.
builder.Services.AddSingleton<SqlDialect>(dialect);
builder.Services.AddSingleton<IDbConnectionFactory>(dbFactory);
// TimeProvider.System is registered once, and the services below take their time from it rather
// than from the system clock directly.
builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);
// Migration scripts are looked up next to the executable, not in the data folder, so they ship
// with each build.
var migrationsRoot = Path.Combine(AppContext.BaseDirectory, "Migrations");
// The backup is PostgreSQL's (pg_dump); on SQLite there is none and callers report so.
builder.Services.AddSingleton<Drabeno.LocalCore.Infrastructure.IBackupService>(sp => provider != DatabaseProviderSelector.Postgres
    ? new NoBackupService()
    : new PostgresBackupService(
    connectionString,
    appDataPaths,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PostgresBackupService>>()));
// The runner is given the backup service, which is the no-op one on SQLite, so failures can report
// a backup path. It is built lazily, when the startup sequence first resolves it.
builder.Services.AddSingleton<IMigrationRunner>(sp => new MigrationRunner(
    dbFactory,
    dialect,
    sp.GetRequiredService<IBackupService>(),
    migrationsRoot,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MigrationRunner>>()));
// The outage log writes under the diagnostics directory and stamps entries with the shared
// TimeProvider.
builder.Services.AddSingleton(sp => new NetworkOutageLog(
        appDataPaths.DiagnosticsDirectory,
        sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton<INetworkProbe, SystemNetworkProbe>();
// The monitor targets the endpoint parsed from the same provider and connection string the factory
// uses. The startup wait below is handed this instance while PostgreSQL is unreachable.
builder.Services.AddSingleton(sp => new DatabaseLinkMonitor(
    DatabaseEndpoint.FromConnectionString(provider, connectionString),
    sp.GetRequiredService<INetworkProbe>(),
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DatabaseLinkMonitor>>()));
// StartupState and DegradedModeState are the flags shared between the background startup task and
// request handling. The session middleware reads both to decide whether sessions can be checked at
// all.
builder.Services.AddSingleton<StartupState>();
builder.Services.AddSingleton<DegradedModeState>();
builder.Services.AddSingleton<SchemaAheadRecoveryState>();
builder.Services.AddHttpContextAccessor();
// TerminalIdentity receives the live IConfiguration and the HTTP context accessor rather than
// values copied at startup.
builder.Services.AddSingleton(sp => new TerminalIdentity(
    sp.GetRequiredService<IConfiguration>(),
    sp.GetRequiredService<IHttpContextAccessor>()));

// Licensing
builder.Services.AddSingleton(sp => LicensingOptions.FromConfiguration(sp.GetRequiredService<IConfiguration>()));
// LicenseOperationalGateMiddleware'in kararı; Enforce yalnız yapılandırmayla açılır.
builder.Services.AddSingleton(builder.Configuration.GetSection("Licensing:Operational").Get<LicenseOperationalOptions>()
    ?? new LicenseOperationalOptions());
builder.Services.AddSingleton<global::Drabeno.LocalCore.Licensing.ILicenseRepository, LicenseRepository>();
// Installation identity is built with the raw factory and provider name, so under a provider lock
// its queries would hit the guard factory. The startup sequence calls it only when the service is
// not degraded.
builder.Services.AddSingleton<IInstallationIdentityService>(sp => new InstallationIdentityService(
    dbFactory,
    dialect,
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<InstallationIdentityService>>(),
    provider,
    sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()));
// The timeout is read from configuration each time the named client is configured. The same
// TimeoutSeconds setting also sizes the fiscal-compliance client further down.
builder.Services.AddHttpClient(HttpLicenseProvider.HttpClientName, client =>
{
    var options = HttpLicenseProviderOptions.FromConfiguration(builder.Configuration);
    client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
});
// HttpLicenseProvider adlandırılmış istemciyi IHttpClientFactory'den alır; tek örnek hem lisans
// sağlayıcısı hem güncelleme sonucu bildiricisidir.
builder.Services.AddSingleton<HttpLicenseProvider>();
// Only a non-Development environment configured with Provider Http uses the remote license
// provider; Development always gets the mock, even when Http is configured. Registering
// LocalMockLicenseProvider after this factory is fine, because the factory runs only when
// ILicenseProvider is first resolved.
builder.Services.AddSingleton<ILicenseProvider>(sp =>
{
    var licensingOptions = sp.GetRequiredService<LicensingOptions>();
    if (licensingOptions.Provider.Equals("Http", StringComparison.OrdinalIgnoreCase)
        && !builder.Environment.IsDevelopment())
    {
        return sp.GetRequiredService<HttpLicenseProvider>();
    }

    return sp.GetRequiredService<LocalMockLicenseProvider>();
});
builder.Services.AddSingleton<LocalMockLicenseProvider>();
builder.Services.AddSingleton<IMonotonicClock, MonotonicClock>();
builder.Services.AddSingleton<ILicenseEvaluationService, LicenseEvaluationService>();
builder.Services.AddSingleton<ILicenseDocumentVerifier, LicenseDocumentVerifier>();
builder.Services.AddSingleton<ILicensePolicyService, LicensePolicyService>();
builder.Services.AddSingleton<ILicenseRefreshService, LicenseRefreshService>();
// Hosted services start when the host runs, which can be before the background startup sequence
// has finished. These workers may therefore begin while migrations are still pending.
builder.Services.AddHostedService<LicenseRefreshBackgroundService>();
builder.Services.AddHostedService<LicenseHeartbeatBackgroundService>();
builder.Services.AddSingleton<IModuleEntitlementService, ModuleEntitlementService>();
builder.Services.AddSingleton<IDeviceCredentialStore, DeviceCredentialStore>();
builder.Services.AddSingleton<LicenseHeartbeatTrigger>();
builder.Services.AddSingleton<ILicenseRegistrationResync, LicenseRegistrationResync>();
builder.Services.AddSingleton<IServiceAccessTokenVerifier, ServiceAccessTokenVerifier>();
// İlk kurulum (kiracı, şube, terminal, yönetici) ve kasa katılımı; /setup/* uçları kullanır.
builder.Services.AddSingleton<ILicenseActivationService>(sp => new OfflineLicenseActivationService(
    dbFactory,
    dialect,
    appDataPaths,
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<IConfiguration>(),
    sp.GetRequiredService<ILicenseRegistrationResync>()));

// Auth: "BearerToken" oturumu; her izin kodu aynı adlı bir yetki politikasıdır. AllowAnonymous
// işaretli olmayan uçlar oturum ister.
builder.Services.AddAuthentication(BearerTokenDefaults.AuthenticationScheme).AddBearerToken(o => o.BearerTokenExpiration = TimeSpan.FromMinutes(30));
builder.Services.AddAuthorization(options =>
{
    foreach (var permission in Permissions.All)
    {
        // The lambda captures the loop variable, and C# gives each foreach iteration its own
        // variable, so every policy checks its own permission code rather than the last one.
        options.AddPolicy(permission, policy => policy.RequireAssertion(ctx => Permissions.Has(ctx.User, permission)));
    }
    options.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build();
});
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<SessionValidationCache>();
// IModuleEntitlementService is fetched with GetService, so AuthService would receive null instead
// of failing if it were not registered; every other dependency is required.
builder.Services.AddSingleton(sp => new AuthService(
    sp.GetRequiredService<IDbConnectionFactory>(),
    sp.GetRequiredService<IConfiguration>(),
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<SqlDialect>(),
    sp.GetRequiredService<SessionValidationCache>(),
    sp.GetService<IModuleEntitlementService>(),
    sp.GetRequiredService<TerminalIdentity>()));

// Kiracı, şube, teknik ekranlar, tanılama, güncelleme ve cihaz güvenliği.
builder.Services.AddSingleton<Drabeno.LocalCore.Diagnostics.ClientLogThrottle>();
builder.Services.AddSingleton<Drabeno.LocalCore.Diagnostics.LogUpload.LogUploadDirectiveHolder>();
builder.Services.AddSingleton<Drabeno.LocalCore.Diagnostics.LogUpload.LogUploadStateStore>();
// The error signal is registered as its static Instance, so DI consumers and code using Instance
// directly share one object.
builder.Services.AddSingleton(Drabeno.LocalCore.Diagnostics.LogUpload.LogUploadErrorSignal.Instance);
builder.Services.AddHttpClient(Drabeno.LocalCore.Diagnostics.LogUpload.DeviceLogUploader.HttpClientName);
builder.Services.AddSingleton<Drabeno.LocalCore.Diagnostics.LogUpload.DeviceLogUploader>();
builder.Services.AddHostedService<Drabeno.LocalCore.Diagnostics.LogUpload.DeviceLogUploadService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Components.ComponentDirectiveHolder>();
builder.Services.AddSingleton<Drabeno.LocalCore.Components.ComponentStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Sites.SiteAddressStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Technical.NetworkOutageRecorder>();
// The recorder is a singleton that is also run as a hosted service through a factory. The
// background loop and everything that injects it therefore share one instance, whereas
// AddHostedService<T> alone would create a second, separate object.
builder.Services.AddHostedService(sp => sp.GetRequiredService<Drabeno.LocalCore.Technical.NetworkOutageRecorder>());
builder.Services.AddHostedService<Drabeno.LocalCore.Technical.BackupSchedulerBackgroundService>();
// Yalnız bu terminalin diskindeki görselleri paylaşılan tablolara bir kez taşır (her açılışta).
builder.Services.AddHostedService<Drabeno.LocalCore.Infrastructure.SharedImageBackfillService>();
// The provisioning service is registered for every provider, but only the PostgreSQL branch of the
// startup sequence runs it. The assembly version (0.0 when absent) and
// Postgres:ServerProvisioning:Enabled (default true) are fixed at construction.
builder.Services.AddSingleton<PgServerProvisioningService>(sp => new PgServerProvisioningService(
    provider,
    connectionString,
    appDataPaths.RootDirectory,
    Path.Combine(AppContext.BaseDirectory, "Migrations", "PostgresProvisioning"),
    sp.GetRequiredService<IDbConnectionFactory>(),
    typeof(Program).Assembly.GetName().Version ?? new Version(0, 0),
    builder.Configuration.GetValue<bool>("Postgres:ServerProvisioning:Enabled", true),
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PgServerProvisioningService>>()));
// The OS check runs when the device-key service is first resolved; on non-Windows hosts it is the
// null variant.
builder.Services.AddSingleton<Drabeno.LocalCore.Security.IDeviceKeyService>(sp => OperatingSystem.IsWindows()
    ? new Drabeno.LocalCore.Security.WindowsCngDeviceKeyService(
        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Drabeno.LocalCore.Security.WindowsCngDeviceKeyService>>())
    : new Drabeno.LocalCore.Security.NullDeviceKeyService());
builder.Services.AddSingleton<Drabeno.LocalCore.Security.ILeaseStore, Drabeno.LocalCore.Security.LeaseStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Security.ILicenseLeaseVerifier, Drabeno.LocalCore.Security.LicenseLeaseVerifier>();
builder.Services.AddSingleton<Drabeno.LocalCore.Security.ILeaseEntitlementService, Drabeno.LocalCore.Security.LeaseEntitlementService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Security.ITrustedTimeStore, Drabeno.LocalCore.Security.TrustedTimeStore>();
builder.Services.AddHostedService<Drabeno.LocalCore.Security.TrustedTimeBackgroundService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Security.Integrity.IIntegrityVerifier, Drabeno.LocalCore.Security.Integrity.IntegrityVerifier>();
// This mirrors the license-provider choice. When the remote license service is in use, the same
// HttpLicenseProvider singleton also reports update outcomes; otherwise outcomes go to a reporter
// that does nothing.
builder.Services.AddSingleton<IUpdateOutcomeReporter>(sp =>
{
    var licensingOptions = sp.GetRequiredService<LicensingOptions>();
    if (licensingOptions.Provider.Equals("Http", StringComparison.OrdinalIgnoreCase)
        && !builder.Environment.IsDevelopment())
    {
        return sp.GetRequiredService<HttpLicenseProvider>();
    }

    return new NullUpdateOutcomeReporter();
});
// The update feed client, manifest verifier and marker store are registered on every OS; only the
// installer launcher below depends on Windows.
builder.Services.AddHttpClient(HttpUpdateFeedClient.HttpClientName);
builder.Services.AddSingleton<IUpdateFeedClient, HttpUpdateFeedClient>();
builder.Services.AddSingleton<IUpdateManifestVerifier, UpdateManifestVerifier>();
builder.Services.AddSingleton<UpdateMarkerStore>();
// The silent installer is a Windows .exe; elsewhere no launcher is registered and an apply stops
// before the install step.
if (OperatingSystem.IsWindows())
    builder.Services.AddSingleton<IInstallerLauncher, SilentInstallerLauncher>();
builder.Services.AddSingleton<IUpdateService, UpdateService>();
builder.Services.AddSingleton<IUpdateDirectiveHandler, UpdateDirectiveHandler>();
builder.Services.AddSingleton<IUserSessionProcessLauncher, UserSessionProcessLauncher>();
builder.Services.AddSingleton<IPosRelauncher, PosRelauncher>();
builder.Services.AddSingleton<ISchemaAheadAttemptStore, FileSchemaAheadAttemptStore>();
builder.Services.AddHostedService<UpdateOutcomeCheckService>();
builder.Services.AddHostedService<UpdateCheckBackgroundService>();
builder.Services.AddHostedService<SchemaAheadRecoveryService>();
// Terazi ve musteri gostergesi (seri port cihazlari): ayar depolari, surucu fabrikalari, surekli
// terazi okuyucusu ve gosterge yazicisi; uclari asagida MapScaleEndpoints/MapPoleDisplayEndpoints.
builder.Services.AddSingleton(_ => new Drabeno.Drivers.Scale.Mock.MockScaleOptions { LatencyMs = builder.Configuration.GetValue("Scale:LatencyMs", 150) });
builder.Services.AddSingleton<Drabeno.DeviceSdk.Scale.IScaleSettingsStore, Drabeno.LocalCore.Scale.ScaleSettingsStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Scale.IScaleDeviceFactory, Drabeno.LocalCore.Scale.ScaleDeviceFactory>();
builder.Services.AddSingleton<Drabeno.DeviceSdk.Scale.ISerialPortLister, Drabeno.LocalCore.Scale.SerialPortLister>();
builder.Services.AddSingleton<Drabeno.LocalCore.Scale.ScaleStatusEventBus>();
builder.Services.AddSingleton(sp => new Drabeno.LocalCore.Scale.ContinuousScaleCache(sp.GetRequiredService<Drabeno.LocalCore.Scale.ScaleStatusEventBus>()));
builder.Services.AddHostedService<Drabeno.LocalCore.Scale.ContinuousScaleBackgroundReader>();
builder.Services.AddSingleton<Drabeno.DeviceSdk.PoleDisplay.IPoleDisplaySettingsStore, Drabeno.LocalCore.PoleDisplay.PoleDisplaySettingsStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.PoleDisplay.IPoleDisplayDeviceFactory, Drabeno.LocalCore.PoleDisplay.PoleDisplayDeviceFactory>();
builder.Services.AddSingleton<Drabeno.LocalCore.PoleDisplay.PoleDisplayWriter>();
// The pole display writer uses the same singleton-plus-hosted-service pattern, so the running
// writer is the instance that endpoints inject.
builder.Services.AddHostedService(sp => sp.GetRequiredService<Drabeno.LocalCore.PoleDisplay.PoleDisplayWriter>());
// Yazdırma ve etiketler (Printing, Labels): fiş yazıcıları 023'ün bağdaştırıcılarıyla, etiket
// yazıcıları 019'un komut üreticileriyle basar.
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.PrinterAdapterFactory>();
// Client kasa modu: eşleşmiş client bilgisayarın yazıcısına giden işler ajana aktarılır.
var clientListener = new Drabeno.LocalCore.ClientMode.ClientListenerInfo(clientTlsCert is not null, clientListenerPort,
    clientTlsCert is null ? null : WaiterTlsCertificate.Fingerprint(clientTlsCert));
builder.Services.AddSingleton(clientListener);
builder.Services.AddSingleton<Drabeno.LocalCore.ClientMode.ClientDeviceService>();
builder.Services.AddSingleton<Drabeno.LocalCore.ClientMode.ClientPrintRelay>();
// Consumers asking for IPrinterAdapterFactory get the client-aware implementation, while the
// concrete PrinterAdapterFactory registered above stays injectable under its own type.
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.IPrinterAdapterFactory, Drabeno.LocalCore.ClientMode.ClientAwarePrinterAdapterFactory>();
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.IPrinterResolver, Drabeno.LocalCore.Printing.PrinterResolver>();
// The print queue service and its signal back the PrintJobProcessor worker. The availability and
// preparation-assignment checks are registered as hosted services too, so they start with the
// host.
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.PrintJobQueueSignal>();
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.PrintQueueService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.PreparationPrintingService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.ILocalPrinterProbe, Drabeno.LocalCore.Printing.WindowsLocalPrinterProbe>();
builder.Services.AddSingleton<Drabeno.LocalCore.Printing.PrinterAvailabilityService>();
builder.Services.AddHostedService<Drabeno.LocalCore.Printing.PrintJobProcessor>();
builder.Services.AddHostedService<Drabeno.LocalCore.Printing.PrinterAvailabilityStartupCheck>();
builder.Services.AddHostedService<Drabeno.LocalCore.Printing.PreparationAssignmentStartupCheck>();
builder.Services.AddSingleton<Drabeno.LocalCore.Labels.LabelPrintJobQueueSignal>();
builder.Services.AddSingleton<Drabeno.LocalCore.Labels.LabelPrintJobService>();
builder.Services.AddHostedService<Drabeno.LocalCore.Labels.LabelPrintJobProcessor>();

// Mali cihazlar: profilin sağlayıcı anahtarıyla sürücü fabrikası, sağlayıcı ayarları, sır koruma, red
// kaydı; başlangıçta yapılandırılmış (Fiscal:Driver) cihaz hazırlanır. Profil değişiklikleri uyum
// olay zincirine yazılır.
global::Drabeno.LocalCore.Fiscal.FiscalServiceRegistration.AddFiscalDevices(builder);
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceEventWriter>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Fiscal.FiscalDeviceInitializer>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Fiscal.FiscalHealthCheckHostedService>();

// Mali koordinatör (satış tarafı): cihaz çözümü, satış/iade/rapor, kurtarma; önbellekleri tek örnekte.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.FiscalCoordinator>();
// İçerik çevirileri, firma adresi (uzak erişim yolu: Patron tüneli / bulut köprüsü) ve kiracı ayarları.
builder.Services.AddAuthorization(options => options.AddPolicy(
    Drabeno.LocalCore.Localization.ContentTranslationEndpoints.ManagePolicy,
    policy => policy.RequireAssertion(ctx => Permissions.Has(ctx.User, Permissions.ProductManage)
        || Permissions.Has(ctx.User, Permissions.RestaurantMenuManage))));
// These options start from CloudSyncOptions.Disabled and override three fields; missing keys give
// false and empty strings. The values are fixed at startup, while the settings store registered
// further down works through the connection factory.
var cloudSyncOptions = Drabeno.LocalCore.CloudSync.CloudSyncOptions.Disabled with
{
    Enabled = builder.Configuration.GetValue<bool>("CloudSync:Enabled"),
    BaseUrl = builder.Configuration["CloudSync:BaseUrl"] ?? string.Empty,
    DeviceSecret = builder.Configuration["CloudSync:DeviceSecret"] ?? string.Empty,
};
builder.Services.AddSingleton(cloudSyncOptions);
builder.Services.AddSingleton<Drabeno.Patron.Shared.IPatronSharedSecretProtector, Drabeno.Patron.Shared.PatronSharedSecretProtector>();
builder.Services.AddSingleton<Drabeno.Patron.Shared.IPatronSharedSecretStore, Drabeno.Patron.Shared.PatronSharedSecretStore>();
builder.Services.AddSingleton<Drabeno.Patron.Shared.IPatronTunnelTokenStore, Drabeno.Patron.Shared.PatronTunnelTokenStore>();
builder.Services.AddSingleton<Drabeno.Patron.Shared.IPatronInstallationMetadataStore, Drabeno.Patron.Shared.PatronInstallationMetadataStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronSecretProtector, Drabeno.LocalCore.Patron.PatronSecretProtector>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronInstallationService, Drabeno.LocalCore.Patron.PatronInstallationService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Bridge.BridgeRemoteResolver>();
builder.Services.AddDrabenoBridge();
builder.Services.AddSingleton<Drabeno.LocalCore.Industry.TenantCapabilityCache>();
// Satış ve mali akış: saklanan mali kodun profil adaptörüyle sınıflandırılması.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.IFiscalConditionResolver, global::Drabeno.LocalCore.Fiscal.FiscalConditionResolver>();

// Mali uyum (Fiscal/Compliance) ve lisans uçları: etkin politika, imza doğrulayıcı, merkez istemcisi
// ve gönderim işçisi; uyum durumu değerlendirmesi ve heartbeat cihaz özeti.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceSyncSignal>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalCompliancePolicyProvider>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceSignatureVerifier>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalCompliancePolicyStore>();
builder.Services.AddSingleton(sp => new global::Drabeno.LocalCore.Fiscal.Compliance.FiscalCompliancePolicyHintHolder(
    appDataPaths, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalCompliancePolicyHintHolder>>()));
// The compliance client reuses the license TimeoutSeconds, evaluated each time the named client is
// configured.
builder.Services.AddHttpClient(global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceCentralClient.HttpClientName,
    client => client.Timeout = TimeSpan.FromSeconds(HttpLicenseProviderOptions.FromConfiguration(builder.Configuration).TimeoutSeconds));
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceCentralClient>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceSyncState>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceSyncService>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceSyncWorker>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceService>();
builder.Services.AddSingleton<DeviceCapabilitiesCollector>();

// İstek günlüğü: istek kimliği, rota başına sayaçlar ve 15 dakikalık özet satırı.
builder.Services.AddSingleton(new global::Drabeno.LocalCore.Infrastructure.Logging.RequestLogContextOptions(waiterLanPort, fieldSalesLanPort, callerIdLanPort));
builder.Services.AddSingleton<global::Drabeno.LocalCore.Infrastructure.Logging.RequestStats>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Infrastructure.Logging.RequestSummaryWorker>();

// Bulut komutları: cloud'dan komut çekme, işleyiciler, processed_commands ve ACK (ayarlar: cloudSyncOptions).
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandCloudClient, Drabeno.LocalCore.CloudSync.Commands.HttpCommandCloudClient>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.RequestDiagnosticsHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.PatronTunnelDisableHandler>();
// Bulut komut işleyicileri (ürün/kategori/fiyat, cari, banka, ofis alış faturası, stok, sipariş, snapshot/stok tabanı).
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.AddProductBarcodeHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.RemoveProductBarcodeHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ChangeProductPriceHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.CreateProductHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.UpdateProductHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.DeactivateProductHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ActivateProductHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.UpsertCategoryHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.UpsertCustomerHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.RecordCariMovementHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ReverseCariMovementHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.RecordBankMovementHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ReverseBankMovementHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.RecordOfficePurchaseInvoiceHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.RecordStockEntryHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.CreateStockTransferHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ShipStockTransferHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ReceiveStockTransferHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.CancelStockTransferHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.CreateStockCountHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.FreezeStockCountHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ApproveStockCountHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.ApplyStockCountHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.CreatePurchaseOrderHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.SendPurchaseOrderHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.CancelPurchaseOrderHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.RequestSnapshotHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.CaptureStockBaselineHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.QrSelfOrderCommandHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.QrServiceCallCommandHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.PublishRecipeVersionHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.DeactivateRecipeHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.UpsertModifierGroupHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.UpsertModifierOptionHandler>();
// The executor is built by hand to pass CloudSync:AllowedBaseUrlSuffix, read when the executor is
// first resolved; a missing key becomes an empty string.
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.StoreCommandExecutor>(sp => new Drabeno.LocalCore.CloudSync.StoreCommandExecutor(
    sp.GetRequiredService<IDbConnectionFactory>(), sp.GetRequiredService<SqlDialect>(), sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<Drabeno.LocalCore.CloudSync.CloudSyncSettingsStore>(), sp.GetRequiredService<Drabeno.LocalCore.Printing.PrintQueueService>(),
    builder.Configuration["CloudSync:AllowedBaseUrlSuffix"] ?? string.Empty,
    sp.GetRequiredService<ILogger<Drabeno.LocalCore.CloudSync.StoreCommandExecutor>>()));
// One LegacyCommandHandler is registered per legacy type, each wrapping the shared executor.
// Because foreach creates a fresh variable per iteration, every lambda keeps its own legacyType.
foreach (var legacyType in Drabeno.LocalCore.CloudSync.Commands.LegacyCommandHandler.LegacyTypes)
    builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler>(sp => new Drabeno.LocalCore.CloudSync.Commands.LegacyCommandHandler(
        sp.GetRequiredService<Drabeno.LocalCore.CloudSync.StoreCommandExecutor>(), legacyType));
// The notify handler is constructed with the literal type name Notify alongside the notification
// repository and clock.
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler>(sp => new Drabeno.LocalCore.CloudSync.Commands.NotifyHandler(
    sp.GetRequiredService<ILogger<Drabeno.LocalCore.CloudSync.Commands.NotifyHandler>>(), "Notify",
    sp.GetRequiredService<Drabeno.LocalCore.Notifications.IPosNotificationRepository>(), sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.PriceScheduleApplier>();
builder.Services.AddHostedService<Drabeno.LocalCore.CloudSync.Commands.PriceScheduleWorker>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.StockBaselineService>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.CommandProcessor>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.CommandWakeSignal>();
builder.Services.AddHostedService<Drabeno.LocalCore.CloudSync.CommandPullWorker>();

// Restoran adisyonları: adisyon başına yazma kilidi (RunCheckMutationAsync bunu DI'dan alır).
builder.Services.AddSingleton<global::Drabeno.LocalCore.Restaurant.CheckMutationGate>();

// e-Belge + satış: satış servisi, e-Belge ayarları, eConnect istemcisi, seri, gönderici ve işçi (AddEInvoice);
// satışın e-Belge okuma/yeniden gönderim/dosya uçları satış detayıyla aynı izni (report.view) ister.
global::Drabeno.LocalCore.EInvoice.EInvoiceServiceRegistration.AddEInvoice(builder);
// The sale e-document read endpoints reuse the report-view permission under their own policy name.
builder.Services.AddAuthorization(options => options.AddPolicy(
    global::Drabeno.LocalCore.EInvoice.SaleEInvoiceEndpoints.ReadPolicy,
    policy => policy.RequireAssertion(ctx => Permissions.Has(ctx.User, Permissions.ReportView))));
builder.Services.AddSingleton<global::Drabeno.LocalCore.Sales.SalesService>();

// Katalog: ürün/kategori/stok/fiyat uçlarının servisleri (görsel eşleştirme, merkez katalog, terazi kuyruğu).
global::Drabeno.LocalCore.SectorTemplates.SectorTemplateServiceRegistration.AddSectorTemplates(builder);
builder.Services.AddSingleton<global::Drabeno.LocalCore.CatalogEnrichmentTrigger>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Scale.PriceLabel.ScaleSyncEnqueuer>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Scale.PriceLabel.ScaleSyncQueueSignal>();
builder.Services.AddHttpClient(global::Drabeno.LocalCore.CentralCatalog.HttpCentralCatalogClient.HttpClientName);
builder.Services.AddSingleton<global::Drabeno.LocalCore.CentralCatalog.ICentralCatalogClient, global::Drabeno.LocalCore.CentralCatalog.HttpCentralCatalogClient>();

// Satış uç noktası (/sales): mali sonuç sonrası mutfak/etiket tetikleyicileri, paket ve saha siparişi servisleri.
builder.Services.AddSingleton<global::Drabeno.LocalCore.TerminalModes.TerminalModeService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerDisplay.CallerDisplaySignal>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerDisplay.CallerDisplayOutboxRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerDisplay.CallerDisplayService>();
// Caller-display options are read from configuration once, before the container is built, and
// registered as that instance.
builder.Services.AddSingleton(global::Drabeno.LocalCore.CallerDisplay.CallerDisplayOptions.FromConfiguration(builder.Configuration));
builder.Services.AddHttpClient(global::Drabeno.LocalCore.CallerDisplay.CallerDisplayClient.HttpClientName);
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerDisplay.CallerDisplayClient>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.CallerDisplay.CallerDisplayOutboxWorker>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Labels.PreparationLabels.PreparationLabelQueueSignal>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Labels.PreparationLabels.PreparationLabelService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Labels.SaleLabels.SaleLabelQueueSignal>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Labels.SaleLabels.SaleLabelService>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Labels.SaleLabels.SaleLabelProcessor>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Printing.PostPaymentKitchenTrigger>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Sales.RetailPackageOrderService>();
// Saha satış servisleri (denetim ve siparişten satışa dönüşüm dahil) tek kayıt noktasından.
builder.AddFieldSalesModule();
// LAN dinleyicilerinin çalışma bilgisi: yukarıdaki Kestrel port ayarlarının aynısı.
builder.Services.AddSingleton(new global::Drabeno.LocalCore.Restaurant.WaiterLanRuntimeInfo(waiterLanEnabled, waiterLanPort, TlsEnabled: waiterTlsCert is not null));
// These runtime records repeat the values Kestrel was configured with. TLS is reported as on
// exactly when a certificate was loaded, independent of the enable flag.
builder.Services.AddSingleton(new FieldSalesLanRuntimeInfo(fieldSalesLanEnabled, fieldSalesLanPort, TlsEnabled: fieldSalesTlsCert is not null));
// Handhelds are given the waiter certificate's fingerprint, or null when the waiter listener has
// no certificate.
builder.Services.AddSingleton(new HandheldTlsInfo(waiterTlsCert is null ? null : WaiterTlsCertificate.Fingerprint(waiterTlsCert)));
builder.Services.AddSingleton<HandheldService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Sales.CardRefundGateway>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Sales.ReturnsService>();

// Restoran adisyon uçları: uçların ve kapanışın kullandığı servisler.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Courier.CourierDispatchService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Courier.CourierAppService>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Courier.CourierLocationCleanupWorker>();
// Kurye firması outbox'ı hub'a (OnlineGateway) gönderilir; hub yapılandırılmamışsa worker hemen biter.
builder.Services.AddSingleton(new global::Drabeno.LocalCore.Courier.CourierExternalOptions(
    builder.Configuration.GetValue("CourierExternal:PollSeconds", 15), builder.Configuration.GetValue("CourierExternal:MaxAttempts", 8),
    builder.Configuration["Terminal:Id"] ?? string.Empty));
// The courier options above fix PollSeconds (default 15), MaxAttempts (default 8) and Terminal:Id
// when the builder runs, so a terminal id written later by setup reaches this worker only after a
// restart.
builder.Services.AddHostedService<global::Drabeno.LocalCore.Courier.CourierExternalWorker>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Courier.CourierExternalInbound>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Restaurant.RestaurantCheckReopener>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Restaurant.Recipes.RecipeService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineMarketplaceRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.Providers.ProviderRegistry>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.RestaurantOrderBridge>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineOrderEventBus>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineMarketplaceService>();
// Online pazar yeri uçları (/online/*): merkez (hub) bağlantı ayarı ve marka listesi açılışta okunur.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineItemsChangeService>();
// The hub connection profile and brand list are read from the data folder before Build. The
// resolver turns them, together with configuration, into gateway options and a boot state, and
// these are registered as fixed instances, so edits made later through the stores do not change
// them in this process.
var onlineHubConnectionStore = new global::Drabeno.LocalCore.Online.OnlineHubConnectionStore(appDataPaths);
onlineHubConnectionStore.Load(out var onlineHubProfile);
var onlineHubBrandStore = new global::Drabeno.LocalCore.Online.OnlineHubBrandStore(appDataPaths);
var (onlineGatewayOptions, onlineHubBootState) = global::Drabeno.LocalCore.Online.OnlineHubGatewayResolver.Resolve(
    builder.Configuration, onlineHubProfile, onlineHubBrandStore.Load());
builder.Services.AddSingleton(onlineHubConnectionStore);
builder.Services.AddSingleton(onlineHubBrandStore);
builder.Services.AddSingleton(onlineHubBootState);
builder.Services.AddHttpClient("OnlineGateway");
builder.Services.AddSingleton(onlineGatewayOptions);
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineHubChannelsClient>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineMappingWizardService>();
// Design-time tasarım/test: gerçek HTTP olmadan örnek pazar (appsettings/ortam); hub sağlayıcıları kod başına bir tane.
if (builder.Configuration.GetValue<bool>("OnlineMarketplace:Mock:Enabled") || builder.Environment.IsDevelopment()
    || builder.Environment.IsEnvironment("Testing"))
    builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.Providers.IOnlineMarketplaceProvider, global::Drabeno.LocalCore.Online.Providers.MockFoodProvider>();
// One HubCanonicalProvider is registered per provider code returned for the configured codes and
// gateway state. Together with the mock and the WhatsApp provider, they all sit under
// IOnlineMarketplaceProvider, so consumers receive them as one list.
foreach (var code in global::Drabeno.LocalCore.Online.Providers.HubCanonicalProvider.ResolveProviderCodes(
             builder.Configuration["OnlineMarketplace:Hub:ProviderCodes"], onlineGatewayOptions.Enabled))
    builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.Providers.IOnlineMarketplaceProvider>(new global::Drabeno.LocalCore.Online.Providers.HubCanonicalProvider(code));
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineQueueSignal>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Catalog.ProductSoldOutService>();
// Online pazar yeri işçileri (hub anahtar denetimi, giden/gelen kuyruk, otomatik durum, çekme, günlük kanal özeti;
// PostgreSQL'de bildirim dinleyicisi) ve WhatsApp siparişi (konuşma motoru, yan süreç gözetmeni, bileşen güncelleyici).
builder.Services.AddSingleton<global::Drabeno.LocalCore.TerminalModes.OnlineWorkerOwnership>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineUnmappedStockService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.IOnlineHubKeyVerifier, global::Drabeno.LocalCore.Online.OnlineHubKeyVerifier>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Online.OnlineOutboxWorker>();
// The dialect is compared by reference with SqlDialect.Postgres, matching the shared instance
// DialectFor returns; on SQLite no notification listener is registered.
if (ReferenceEquals(dialect, SqlDialect.Postgres))
    builder.Services.AddHostedService<global::Drabeno.LocalCore.Online.OnlinePgNotificationListener>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineAutoStatusWorker>();
// The auto-status worker uses the same singleton-plus-hosted-service pattern as the outage
// recorder, as does the inbox processor below.
builder.Services.AddHostedService(sp => sp.GetRequiredService<global::Drabeno.LocalCore.Online.OnlineAutoStatusWorker>());
builder.Services.AddHostedService<global::Drabeno.LocalCore.Online.OnlineMarketplacePullWorker>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Online.OnlineChannelDailyStatsWorker>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.OnlineInboxProcessor>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<global::Drabeno.LocalCore.Online.OnlineInboxProcessor>());
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.WhatsAppStore>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.WhatsAppOrderNotifier>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.ConversationEngine>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Online.Providers.IOnlineMarketplaceProvider, global::Drabeno.LocalCore.WhatsApp.WhatsAppMarketplaceProvider>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.WhatsAppSidecarState>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.WhatsAppSidecarKeyStore>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.WhatsAppBridge>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.IWhatsAppSidecarLauncher, global::Drabeno.LocalCore.WhatsApp.WhatsAppSidecarProcessLauncher>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.WhatsApp.WhatsAppSidecarSupervisor>();
// The component download client gets a 15-minute timeout, far above HttpClient's default of 100
// seconds.
builder.Services.AddHttpClient("wa-component", c => c.Timeout = TimeSpan.FromMinutes(15));
builder.Services.AddSingleton<global::Drabeno.LocalCore.WhatsApp.WhatsAppComponentUpdater>();
// The updater is exposed three ways, as itself, as IComponentInventory and as a hosted service,
// and all three resolve to one instance.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Components.IComponentInventory>(sp =>
    sp.GetRequiredService<global::Drabeno.LocalCore.WhatsApp.WhatsAppComponentUpdater>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<global::Drabeno.LocalCore.WhatsApp.WhatsAppComponentUpdater>());

// Restaurant + Ordering: QR menu publishing, open-check snapshots, table-history timelines, QR pending timeout
builder.Services.AddSingleton<Drabeno.LocalCore.Restaurant.QrMenuPublishSignal>();
builder.Services.AddSingleton<Drabeno.LocalCore.Restaurant.QrMenuCloudPublisher>();
builder.Services.AddSingleton<Drabeno.LocalCore.Restaurant.OpenCheckSnapshotPublisher>();
builder.Services.AddSingleton<Drabeno.LocalCore.Restaurant.TableHistoryCloudPublisher>();
builder.Services.AddSingleton<Drabeno.LocalCore.Ordering.CartQuoteService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Ordering.ProductAliasStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Restaurant.WaiterPresenceTracker>();
builder.Services.AddHostedService<Drabeno.LocalCore.Restaurant.QrMenuPublishWorker>();
builder.Services.AddHostedService<Drabeno.LocalCore.Restaurant.OpenCheckSnapshotWorker>();
builder.Services.AddHostedService<Drabeno.LocalCore.Restaurant.TableHistoryCloudWorker>();
builder.Services.AddHostedService<Drabeno.LocalCore.Restaurant.QrPendingTimeoutWorker>();
// Stok/satın alma/kasa/gider/eğitim (Warehouses, Treasury, Gider, Training): eğitim deposu ve zayi okuma politikası
// (kasa izinleri Permissions.All ile zaten politikadır).
builder.Services.AddSingleton<global::Drabeno.LocalCore.Training.ITrainingRepository, global::Drabeno.LocalCore.Training.TrainingRepository>();
// Each AddAuthorization call adds to the same options. This policy lets a user read waste records
// with either the view or the create permission.
builder.Services.AddAuthorization(options => options.AddPolicy(
    global::Drabeno.LocalCore.Warehouses.StockWasteEndpointRouteBuilderExtensions.ReadPolicy,
    policy => policy.RequireAssertion(ctx => Permissions.Has(ctx.User, Permissions.StockWasteView)
        || Permissions.Has(ctx.User, Permissions.StockWasteCreate))));
// Restoran okuma politikaları (iptal/ikram nedenleri, sipariş satırı seçenekleri): yönetenle birlikte
// adisyonu/ikramı işleyen personel de okur.
builder.Services.AddAuthorization(options =>
{
    // Cancel reasons are readable with tenant-manage or the check-manage permission.
    options.AddPolicy(global::Drabeno.LocalCore.Restaurant.CancelReasonEndpointRouteBuilderExtensions.ReadPolicy,
        policy => policy.RequireAssertion(ctx => Permissions.Has(ctx.User, Permissions.TenantManage)
            || Permissions.Has(ctx.User, Permissions.RestaurantCheckManage)));
    // Ikram reasons are readable with tenant-manage or the PaymentIkram permission.
    options.AddPolicy(global::Drabeno.LocalCore.Restaurant.IkramReasonEndpointRouteBuilderExtensions.ReadPolicy,
        policy => policy.RequireAssertion(ctx => Permissions.Has(ctx.User, Permissions.TenantManage)
            || Permissions.Has(ctx.User, Permissions.PaymentIkram)));
    options.AddPolicy(global::Drabeno.LocalCore.Restaurant.RestaurantMenuEndpoints.OrderReadPolicy,
        policy => policy.RequireAssertion(ctx => Permissions.Has(ctx.User, Permissions.RestaurantMenuManage)
            || Permissions.Has(ctx.User, Permissions.RestaurantCheckManage)));
});
// Sadakat platformu, POS bildirimleri ve kurye hesap/mutabakat: servisler, outbox ve bildirim yoklaması.
builder.Services.AddSingleton(global::Drabeno.LocalCore.Loyalty.LoyaltyOptions.FromConfiguration(builder.Configuration));
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltySettingsRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltyOutboxRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltySaleFeedQueue>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltySweeper>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltySnapshotBuilder>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltyCatalogExporter>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltyCatalogImageSync>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltyRedemptionService>();
builder.Services.AddHttpClient(global::Drabeno.LocalCore.Loyalty.HttpLoyaltyClient.HttpClientName);
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.ILoyaltyClient, global::Drabeno.LocalCore.Loyalty.HttpLoyaltyClient>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Loyalty.LoyaltyOutboxWorker>();
// The loyalty outbox worker is also a singleton run as a hosted service, so the instance other
// services inject is the one running.
builder.Services.AddHostedService(sp => sp.GetRequiredService<global::Drabeno.LocalCore.Loyalty.LoyaltyOutboxWorker>());
builder.Services.AddSingleton<global::Drabeno.LocalCore.Notifications.IPosNotificationRepository, global::Drabeno.LocalCore.Notifications.PosNotificationRepository>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Notifications.PosNotificationPollService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Courier.CourierAccountService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Courier.CourierSettlementService>();
// CatalogX: fiyat kampanyaları, sektör hazır paketleri, arayan numara (cihaz/sabit hat), merkez katalog önerileri
builder.Services.AddSingleton<global::Drabeno.LocalCore.Catalog.Campaigns.PriceCampaignApplier>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerId.CallerIdEventBus>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerId.CallerIdCustomerResolver>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerId.CallerIdDeviceRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerId.CallerIdDeviceHealthStore>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerId.CallerIdService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerId.CidshowSidecarState>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CallerId.ICidshowSidecarLauncher, global::Drabeno.LocalCore.CallerId.CidshowSidecarProcessLauncher>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.CallerId.CidshowSidecarSupervisor>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.CentralCatalog.CatalogEnrichmentService>();
// CloudSync: bulut ayar deposu ve ondan okuyan runtime, aktivasyon, outbox/uzlaştırma depoları.
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.ICloudSecretProtector>(OperatingSystem.IsWindows()
    ? new Drabeno.LocalCore.CloudSync.DpapiCloudSecretProtector()
    : !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Drabeno.LocalCore.Platform.EnvironmentFileSecretKeySource.EnvironmentVariable))
        ? new Drabeno.LocalCore.CloudSync.AesGcmCloudSecretProtector()
        : new Drabeno.LocalCore.CloudSync.NoopCloudSecretProtector());
// The settings store gets a lambda for Terminal:Id instead of a value, so each call reads the
// current configuration and sees an id written later into terminal.override.json.
builder.Services.AddSingleton(sp => new Drabeno.LocalCore.CloudSync.CloudSyncSettingsStore(
    sp.GetRequiredService<IDbConnectionFactory>(), sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<Drabeno.LocalCore.CloudSync.ICloudSecretProtector>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Drabeno.LocalCore.CloudSync.CloudSyncSettingsStore>>(),
    () => builder.Configuration["Terminal:Id"]));
// The runtime combines the startup cloudSyncOptions with the stored settings, which it caches for
// CloudSync:SettingsCacheTtlSeconds, or the runtime's own default when that key is unset.
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.ICloudSyncRuntime>(sp => new Drabeno.LocalCore.CloudSync.CloudSyncRuntime(
    cloudSyncOptions, sp.GetRequiredService<Drabeno.LocalCore.CloudSync.CloudSyncSettingsStore>(), sp.GetRequiredService<TimeProvider>(),
    builder.Configuration.GetValue("CloudSync:SettingsCacheTtlSeconds", Drabeno.LocalCore.CloudSync.CloudSyncRuntime.DefaultTtlSeconds)));
builder.Services.AddHttpClient("CloudSync");
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.CloudActivationService>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.OutboxSyncRepository>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.SyncReconcileRepository>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.FiscalPendingCountCache>();
// BootstrapHistoryDays defaults to 0 when unset and is read when the enqueuer is first resolved.
builder.Services.AddSingleton(sp => new Drabeno.LocalCore.CloudSync.BootstrapEnqueuer(
    sp.GetRequiredService<IDbConnectionFactory>(), sp.GetRequiredService<SqlDialect>(), sp.GetRequiredService<TimeProvider>(),
    builder.Configuration.GetValue("CloudSync:BootstrapHistoryDays", 0)));
builder.Services.AddHostedService<Drabeno.LocalCore.CloudSync.BootstrapRunner>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.ICloudSyncClient, Drabeno.LocalCore.CloudSync.HttpCloudSyncClient>();
builder.Services.AddHostedService<Drabeno.LocalCore.CloudSync.SyncBackgroundWorker>();
// This handler is registered far from the others, but it still joins the same ICommandHandler
// list.
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.PatronUserPasswordChangedHandler>();
// Etiketli terazi (Scale/PriceLabel): cihaz, atama ve senkron işi depoları, Rongta sağlayıcı fabrikası.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Scale.PriceLabel.ScaleDeviceRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Scale.PriceLabel.ProductScaleAssignmentRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Scale.PriceLabel.ScaleBulkAssignmentRepository>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Scale.PriceLabel.ScaleSyncJobRepository>();
// ScaleSyncService is the one scoped registration here, so it has to be resolved from a scope
// rather than injected into the singletons around it.
builder.Services.AddScoped<global::Drabeno.LocalCore.Scale.PriceLabel.ScaleSyncService>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Scale.PriceLabel.ScaleSyncJobProcessor>();
builder.Services.AddHttpClient(global::Drabeno.LocalCore.Scale.PriceLabel.PriceLabelScaleProviderFactory.AgentHttpClientName);
builder.Services.AddSingleton<global::Drabeno.LocalCore.Scale.PriceLabel.PriceLabelScaleProviderFactory>();
// Patron uygulaması: kullanıcı/oturum/denetim/idempotency servisleri, tünel raporu, Gateway/Agent servis
// yöneticisi (yalnız Windows'ta etkin), yapay zekâ stok girişi ve faturadan stok (Ollama) ile uzak erişim hazırlığı.
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.ITunnelConnectorProbe, Drabeno.LocalCore.Patron.CloudflaredServiceProbe>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.PatronTunnelReporter>();
// The companion services manager gets a real service-control wrapper on Windows and a null one
// elsewhere. The tunnel-file check, the OS flag and CompanionServices:ManagePatron (default true)
// are all passed in at construction.
builder.Services.AddHostedService(sp => new Drabeno.LocalCore.Patron.PatronCompanionServicesManager(
    OperatingSystem.IsWindows()
        ? new Drabeno.LocalCore.Patron.ScWindowsServiceControl(sp.GetRequiredService<ILogger<Drabeno.LocalCore.Patron.PatronCompanionServicesManager>>())
        : new Drabeno.LocalCore.Patron.NullWindowsServiceControl(),
    Drabeno.LocalCore.Patron.PatronCompanionServicesManager.TunnelFilesPresent, OperatingSystem.IsWindows(),
    sp.GetRequiredService<ILogger<Drabeno.LocalCore.Patron.PatronCompanionServicesManager>>(),
    builder.Configuration.GetValue("CompanionServices:ManagePatron", true)));
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronUserService, Drabeno.LocalCore.Patron.PatronUserService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronSessionService, Drabeno.LocalCore.Patron.PatronSessionService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronAuditService, Drabeno.LocalCore.Patron.PatronAuditService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronIdempotencyService, Drabeno.LocalCore.Patron.PatronIdempotencyService>();
builder.Services.AddSingleton(Drabeno.LocalCore.Patron.StockAi.StockAiOptions.FromConfiguration(builder.Configuration));
builder.Services.AddHttpClient(Drabeno.LocalCore.Patron.StockAi.OllamaStockAiProvider.HttpClientName);
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.StockAi.IStockAiChatProvider, Drabeno.LocalCore.Patron.StockAi.OllamaStockAiProvider>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.StockAi.StockAiExtractor>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.StockAi.StockProductMatcher>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.StockAi.PackUnitResolver>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.StockAi.StockPreviewService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.StockAi.StockAiConversationService>();
builder.Services.AddSingleton(Drabeno.LocalCore.Patron.InvoiceImport.InvoiceImportOptions.FromConfiguration(builder.Configuration));
builder.Services.AddHttpClient(Drabeno.LocalCore.Patron.InvoiceImport.OllamaInvoiceExtractionLlm.HttpClientName);
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.InvoiceImport.IInvoiceExtractionLlm, Drabeno.LocalCore.Patron.InvoiceImport.OllamaInvoiceExtractionLlm>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.InvoiceImport.UblXmlInvoiceProvider>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.InvoiceImport.PdfTextInvoiceProvider>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.InvoiceImport.PhotoVisionInvoiceProvider>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.InvoiceImport.InvoiceExtractionRouter>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.InvoiceImport.InvoiceImportService>();
builder.Services.AddSingleton(Drabeno.LocalCore.Patron.PatronProvisioningOptions.FromConfiguration(builder.Configuration));
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronProvisioningClient, Drabeno.LocalCore.Patron.PatronProvisioningClient>();
// If the chosen license provider also implements IProvisioningGrantSource, that same instance is
// reused; otherwise the shared null source is returned.
builder.Services.AddSingleton<IProvisioningGrantSource>(sp =>
    sp.GetRequiredService<ILicenseProvider>() as IProvisioningGrantSource ?? NullProvisioningGrantSource.Instance);
// The provisioning client has a fixed 30-second timeout with no configuration key.
builder.Services.AddHttpClient(Drabeno.LocalCore.Patron.PatronProvisioningClient.HttpClientName, client => client.Timeout = TimeSpan.FromSeconds(30));
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.PatronServiceAuthFilter>();
builder.Services.AddSingleton<Drabeno.LocalCore.Patron.IPatronDashboardService, Drabeno.LocalCore.Patron.PatronDashboardService>();
// Personel devam takibi (Attendance): PIN koruyucu ve devam servisi.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Attendance.IAttendancePinProtector>(sp => new global::Drabeno.LocalCore.Attendance.AttendancePinProtector(
    sp.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>(), appDataPaths));
builder.Services.AddSingleton<global::Drabeno.LocalCore.Attendance.AttendanceService>();

// Kiosk + MenuScreen (self-servis kiosk, menü ekranı)
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskConfigRepository>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskBundleService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskCatalogService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskPricingService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskUpsellService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskSessionService>();
// Two readiness probes are registered under one interface, so a consumer resolving the collection
// receives both.
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.IKioskReadinessProbe, Drabeno.LocalCore.Kiosk.KioskTerminalProbe>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.IKioskReadinessProbe, Drabeno.LocalCore.Kiosk.KioskCatalogProbe>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskReadinessService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskReadinessTracker>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskShellSignals>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskCheckoutService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskAdminService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.IKioskCredentialStore, Drabeno.LocalCore.Kiosk.KioskCredentialStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskIdentityService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.KioskReportService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Kiosk.ITerminalHealthReporter, Drabeno.LocalCore.Kiosk.KioskTerminalHealthReporter>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.KioskSetOutOfServiceHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.CloudSync.Commands.ICommandHandler, Drabeno.LocalCore.CloudSync.Commands.KioskRestartHandler>();
builder.Services.AddSingleton<Drabeno.LocalCore.MenuScreen.MenuScreenConfigRepository>();
builder.Services.AddSingleton<Drabeno.LocalCore.MenuScreen.IMenuScreenCredentialStore, Drabeno.LocalCore.MenuScreen.MenuScreenCredentialStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.MenuScreen.MenuScreenIdentityService>();
builder.Services.AddSingleton<Drabeno.LocalCore.MenuScreen.MenuScreenAdminService>();
builder.Services.AddSingleton<Drabeno.LocalCore.MenuScreen.MenuScreenWaiterService>();

// Reports + Receipts + Fiscal reconciliation / Cloud Link
var cloudLinkOptions = builder.Configuration.GetSection(global::Drabeno.LocalCore.Fiscal.CloudLink.CloudLinkOptions.SectionName)
    .Get<global::Drabeno.LocalCore.Fiscal.CloudLink.CloudLinkOptions>() ?? new();
// The cloud-link options read above decide only whether endpoints are mapped; the services here
// are registered either way.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.CloudLink.CloudLinkDeviceResolver>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.CloudLink.CloudLinkApiKeyFilter>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.CloudLink.CloudLinkOrderService>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Fiscal.CloudLink.CloudLinkSaleService>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Fiscal.FiscalReconciliationBackgroundService>();
builder.Services.AddSingleton(sp => global::Drabeno.LocalCore.Features.Reports.ReportsOptions.FromConfiguration(sp.GetRequiredService<IConfiguration>()));
builder.Services.AddSingleton<global::Drabeno.LocalCore.Features.Reports.Export.ReportExportConcurrencyLimiter>();
builder.Services.AddSingleton<global::Drabeno.Reporting.Export.IReportExcelRenderer, global::Drabeno.Reporting.Export.ClosedXmlReportExcelRenderer>();
builder.Services.AddSingleton<global::Drabeno.Reporting.Export.IReportWordRenderer, global::Drabeno.Reporting.Export.OpenXmlReportWordRenderer>();
builder.Services.AddSingleton<global::Drabeno.Reporting.Export.IReportTableExcelRenderer, global::Drabeno.Reporting.Export.ClosedXmlTableExportRenderer>();
builder.Services.AddSingleton<global::Drabeno.Reporting.Export.IReportTablePdfRenderer, global::Drabeno.Reporting.Export.QuestPdfTableExportRenderer>();
builder.Services.AddSingleton<global::Drabeno.Reporting.Export.IReportTableWordRenderer, global::Drabeno.Reporting.Export.OpenXmlTableWordRenderer>();

// Build fixes the service container. From here on only the request pipeline and routes are set up,
// and requests pass through the middleware in the order it is added below.
var app = builder.Build();

// İstek günlüğü: en başta çalışır ki port filtrelerinin yanıtları da kimlik alsın ve sayılsın.
app.UseMiddleware<global::Drabeno.LocalCore.Infrastructure.Logging.RequestLogContextMiddleware>();
// The log level of each request comes from RequestLogPolicy, based on method, path, status,
// elapsed time and exception; a null path is passed as an empty string.
app.UseSerilogRequestLogging(o => o.GetLevel = (ctx, ms, ex) => global::Drabeno.LocalCore.Infrastructure.Logging.RequestLogPolicy.GetLevel(ctx.Request.Method, ctx.Request.Path.Value ?? "", ctx.Response.StatusCode, ms, ex));

// Köprü işaretleri: yüzey işareti olmayan köprü isteği ve kurye yüzeyi dışındaki kurye isteği 404.
app.UseBridgeSurfaceGuard();

// Caller-id port: only /caller-id/device and /health/live are served.
app.Use(async (context, next) =>
{
    // Matching uses the local port the connection arrived on. /caller-id/device is a prefix match,
    // so its subpaths pass, while /health/live must match exactly, e.g. /health/ready on this port
    // gets 404.
    if (context.Connection.LocalPort == callerIdLanPort)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        var allowed = path.StartsWith("/caller-id/device", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/health/live", StringComparison.OrdinalIgnoreCase);
        if (!allowed)
        {
            // The 404 is sent with no body, and nothing after this middleware runs, not even
            // authentication or the endpoint.
            context.Response.StatusCode = 404;
            return;
        }
    }
    await next();
});

if (waiterLanEnabled)
{
    // The waiter folder is checked once at startup; if it is missing, non-API reads on the waiter
    // port get 404.
    var waiterRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot", "waiter");
    IFileProvider? waiterFiles = Directory.Exists(waiterRoot) ? new PhysicalFileProvider(waiterRoot) : null;
    var waiterContentTypes = new FileExtensionContentTypeProvider();
    app.Use(async (context, next) =>
    {
        // Requests on other ports pass untouched. On the waiter port, only the listed waiter,
        // handheld, QR menu and public restaurant paths reach the rest of the pipeline.
        if (context.Connection.LocalPort != waiterLanPort)
        {
            await next();
            return;
        }
        var path = context.Request.Path.Value ?? "/";
        var isApiPath = WaiterSurface.IsAllowedApiPath(path)
            || HandheldSurface.IsPublicApiPath(path)
            || HandheldSurface.IsSessionOnlyApiPath(path)
            || QrMenuStatic.IsQrMenuPath(path)
            || path.StartsWith("/public/restaurant/", StringComparison.OrdinalIgnoreCase);
        if (isApiPath)
        {
            await next();
            return;
        }
        // Anything else is treated as a request for the waiter single-page app. Only GET and HEAD
        // are served, so a POST to an unlisted path gets 404 instead of reaching an endpoint.
        var isRead = HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method);
        if (waiterFiles == null || !isRead)
        {
            context.Response.StatusCode = 404;
            return;
        }
        // The leading slash is removed so ServeSpaAsync gets a path relative to the waiter folder,
        // e.g. /assets/app.js becomes assets/app.js.
        await WaiterSurface.ServeSpaAsync(context, waiterFiles, waiterContentTypes, path.TrimStart('/'));
    });
}

{
    // This block runs on every port. A request is handled here when its path maps into the remote
    // waiter app or it carries the waiter-remote header; all other requests pass through.
    var waiterRemoteRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot", "waiter");
    IFileProvider? waiterRemoteFiles = Directory.Exists(waiterRemoteRoot) ? new PhysicalFileProvider(waiterRemoteRoot) : null;
    var waiterRemoteContentTypes = new FileExtensionContentTypeProvider();
    app.Use(async (context, next) =>
    {
        var path = context.Request.Path.Value ?? "/";
        var isSpaPath = WaiterSurface.TryGetRemoteRelativePath(path, out var relativePath);
        var isRemoteApi = context.Request.Headers.ContainsKey("X-Drabeno-Waiter-Remote");
        if (!isSpaPath && !isRemoteApi)
        {
            await next();
            return;
        }
        // When remote waiter access is off, both kinds of request get a bare 404, the same as an
        // unknown route.
        if (!WaiterSurface.IsRemoteEnabled(app.Configuration))
        {
            context.Response.StatusCode = 404;
            return;
        }
        // The bridge header is passed to IsRemotePathOpen, so the decision can differ for requests
        // forwarded by the bridge. API callers get a JSON REMOTE_DISABLED body, while app requests
        // get only the status.
        var viaBridge = context.Request.Headers.ContainsKey("X-Drabeno-Bridge-Remote");
        if (!WaiterSurface.IsRemotePathOpen(app.Configuration, viaBridge))
        {
            context.Response.StatusCode = 404;
            if (!isSpaPath)
            {
                await context.Response.WriteAsJsonAsync(new { code = "REMOTE_DISABLED", message = "Garson bu adresten kapalı." });
            }
            return;
        }
        if (isSpaPath)
        {
            var isRead = HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method);
            // The relative path gets its leading slash back before the reserved-API check, so it
            // is compared in the same form as an API route; reserved paths are never served as
            // files.
            if (waiterRemoteFiles == null || !isRead || WaiterSurface.IsReservedApiPath("/" + relativePath))
            {
                context.Response.StatusCode = 404;
                return;
            }
            await WaiterSurface.ServeSpaAsync(context, waiterRemoteFiles, waiterRemoteContentTypes, relativePath);
            return;
        }
        if (!WaiterSurface.IsAllowedApiPath(path))
        {
            context.Response.StatusCode = 404;
            return;
        }
        // Remote API calls are tagged WaiterLanOrigin, which makes the capability gate further
        // down treat them like requests from the waiter LAN port.
        context.Items["WaiterLanOrigin"] = true;
        await next();
    });
}

{
    // This mirrors the waiter LAN filter on the field-sales port, but it is registered
    // unconditionally and also refuses reserved API paths before serving files.
    var fieldSalesRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot", "field-sales");
    IFileProvider? fieldSalesFiles = Directory.Exists(fieldSalesRoot) ? new PhysicalFileProvider(fieldSalesRoot) : null;
    var fieldSalesContentTypes = new FileExtensionContentTypeProvider();
    app.Use(async (context, next) =>
    {
        if (context.Connection.LocalPort != fieldSalesLanPort)
        {
            await next();
            return;
        }
        var path = context.Request.Path.Value ?? "/";
        if (FieldSalesSurface.IsAllowedApiPath(path))
        {
            await next();
            return;
        }
        var isRead = HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method);
        if (fieldSalesFiles == null || !isRead || WaiterSurface.IsReservedApiPath(path))
        {
            context.Response.StatusCode = 404;
            return;
        }
        await WaiterSurface.ServeSpaAsync(context, fieldSalesFiles, fieldSalesContentTypes, path.TrimStart('/'));
    });
}

{
    // This mirrors the remote waiter block for field sales, keyed on the field-sales-remote
    // header. It checks only whether remote field sales is enabled, has no bridge-specific switch
    // and does not tag requests for the waiter gate.
    var fieldSalesRemoteRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot", "field-sales");
    IFileProvider? fieldSalesRemoteFiles = Directory.Exists(fieldSalesRemoteRoot) ? new PhysicalFileProvider(fieldSalesRemoteRoot) : null;
    var fieldSalesRemoteContentTypes = new FileExtensionContentTypeProvider();
    app.Use(async (context, next) =>
    {
        var path = context.Request.Path.Value ?? "/";
        var isSpaPath = FieldSalesSurface.TryGetRemoteRelativePath(path, out var relativePath);
        var isRemoteApi = context.Request.Headers.ContainsKey("X-Drabeno-FieldSales-Remote");
        if (!isSpaPath && !isRemoteApi)
        {
            await next();
            return;
        }
        if (!FieldSalesSurface.IsRemoteEnabled(app.Configuration))
        {
            context.Response.StatusCode = 404;
            return;
        }
        if (isSpaPath)
        {
            var isRead = HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method);
            if (fieldSalesRemoteFiles == null || !isRead || WaiterSurface.IsReservedApiPath("/" + relativePath))
            {
                context.Response.StatusCode = 404;
                return;
            }
            await WaiterSurface.ServeSpaAsync(context, fieldSalesRemoteFiles, fieldSalesRemoteContentTypes, relativePath);
            return;
        }
        if (!FieldSalesSurface.IsAllowedApiPath(path))
        {
            context.Response.StatusCode = 404;
            return;
        }
        await next();
    });
}

// In Development, static files are served with a callback that sends no-cache headers for HTML
// pages and the app entry routes listed below; other files keep normal caching.
if (app.Environment.IsDevelopment())
{
    app.UseStaticFiles(new StaticFileOptions
    {
        RequestPath = string.Empty,
        OnPrepareResponse = ctx =>
        {
            // The path is compared without its leading slash: /cashier gives cashier and matches,
            // and / gives an empty string and matches. The headers apply only to files the
            // static-file middleware actually serves.
            var rel = (ctx.Context.Request.Path.Value ?? string.Empty).TrimStart('/');
            if (rel.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(rel)
                || rel.Equals("owner", StringComparison.OrdinalIgnoreCase)
                || rel.Equals("cashier", StringComparison.OrdinalIgnoreCase)
                || rel.Equals("waiter", StringComparison.OrdinalIgnoreCase)
                || rel.Equals("cameriere", StringComparison.OrdinalIgnoreCase)
                || rel.Equals("printer-pairing", StringComparison.OrdinalIgnoreCase)
                || rel.Equals("waiting-list", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                ctx.Context.Response.Headers.Pragma = "no-cache";
                ctx.Context.Response.Headers.Expires = "0";
            }
        }
    });
}
else
{
    // Outside Development, static files use default options with no cache override.
    app.UseStaticFiles();
}

// CORS comes after the port filters and static files, so responses those filters end early carry
// no CORS headers, while every endpoint mapped below does.
app.UseCors("pos");

// Client dinleyicisi: yalnız eşleşmiş cihaz başlıklarıyla ve izinli yollar; oturum cihazın kasasına ait olmalı.
app.UseClientSurfaceGate(clientListener);
// UseAuthentication reads the bearer token and sets context.User; nothing earlier in the pipeline
// can see the signed-in user.
app.UseAuthentication();
app.UseClientSurfaceSessionGuard(clientListener);
// Oturum her istekte doğrulanır (AuthService kısa süreli önbelleğiyle); kiosk ve menü ekranı oturumları kendi
// doğrulayıcılarına sorulur. Geçersiz oturum (ör. iptal edilen el terminali) anonim sayılır: korumalı uçlar 401 verir.
// Veritabanı kullanılamazken (başlangıç bekliyor, bakım modu, kesinti) oturum sorulamaz; istek olduğu gibi geçer ve
// sağlık ile bakım yanıtlarını alır.
app.Use(async (context, next) =>
{
    var user = context.User;
    var services = context.RequestServices;
    // databaseUsable needs both startup readiness and a non-degraded state. When it is false, the
    // leading !databaseUsable short-circuits the switch, and no validator or database call is
    // made.
    var databaseUsable = services.GetRequiredService<StartupState>().IsReady && !services.GetRequiredService<DegradedModeState>().IsDegraded;
    bool valid;
    try
    {
        // The amr claim picks the validator. No claim, which covers anonymous requests and tokens
        // without amr, counts as valid; kiosk and menu-screen methods go to their own services;
        // any other value is checked by AuthService.
        valid = !databaseUsable || user.FindFirst("amr")?.Value switch
        {
            null => true,
            global::Drabeno.LocalCore.Kiosk.KioskIdentityService.AuthenticationMethod => await services.GetRequiredService<global::Drabeno.LocalCore.Kiosk.KioskIdentityService>().ValidateSessionAsync(user, context.RequestAborted),
            global::Drabeno.LocalCore.MenuScreen.MenuScreenIdentityService.AuthenticationMethod => await services.GetRequiredService<global::Drabeno.LocalCore.MenuScreen.MenuScreenIdentityService>().ValidateSessionAsync(user, context.RequestAborted),
            _ => await services.GetRequiredService<AuthService>().ValidateSessionAsync(user, context.RequestAborted),
        };
    }
    catch (System.Data.Common.DbException)
    {
        // A database error during validation keeps the current user for this request rather than
        // signing it out; any other exception propagates.
        valid = true;
    }
    if (!valid)
        context.User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity());
    await next();
});
// İstek günlüğüne oturum açmış kullanıcının kimliği eklenir.
app.UseMiddleware<global::Drabeno.LocalCore.Infrastructure.Logging.UserLogContextMiddleware>();
// Authorization, rate limiting and the license gate run in this order, so a rejected session is
// answered with 401 before it uses a rate-limit permit or reaches the license check.
app.UseAuthorization();
app.UseRateLimiter();
// Lisans kapısı: deneme/lisans kilidinde izinli yollar dışındaki istekler 423 alır.
app.UseMiddleware<LicenseOperationalGateMiddleware>();

// Restaurant floor/waiter: garson LAN portu ve uzak garson çağrılarında şubenin garson yazma yetkileri.
app.Use(async (context, next) =>
{
    // Requests on the waiter LAN port are tagged here, and remote waiter API calls were tagged
    // earlier, so both kinds reach the checks below.
    if (waiterLanEnabled && context.Connection.LocalPort == waiterLanPort)
    {
        context.Items["WaiterLanOrigin"] = true;
    }
    // Only write methods from a waiter origin are gated; GET, HEAD and OPTIONS always pass.
    if (!context.Items.ContainsKey("WaiterLanOrigin") || !IsWriteMethod(context.Request.Method))
    {
        await next();
        return;
    }
    var path = context.Request.Path.Value ?? "/";
    // The gate covers /restaurant and everything under /restaurant/, compared case-insensitively;
    // a path such as /restaurants passes untouched.
    if (!path.StartsWith("/restaurant/", StringComparison.OrdinalIgnoreCase)
        && !path.Equals("/restaurant", StringComparison.OrdinalIgnoreCase))
    {
        await next();
        return;
    }
    // Without a branch_id claim, as on an unauthenticated request, the gate steps aside and the
    // request continues.
    var branchId = context.User.FindFirst("branch_id")?.Value;
    if (branchId == null)
    {
        await next();
        return;
    }
    // Classify maps method and path to the capability required. A null result leaves allowed
    // false, so an unclassified write is refused with 403. Core capabilities always pass, and any
    // other capability is loaded for the branch from the database on every such request.
    var required = WaiterCapabilityGate.Classify(context.Request.Method, path);
    var allowed = false;
    if (required.HasValue)
    {
        if (WaiterCapabilityGate.IsCore(required.Value))
        {
            allowed = true;
        }
        else
        {
            var connectionFactory = context.RequestServices.GetRequiredService<IDbConnectionFactory>();
            var sqlDialect = context.RequestServices.GetRequiredService<SqlDialect>();
            var capabilities = await WaiterCapabilityGate.LoadAsync(connectionFactory, sqlDialect, branchId, context.RequestAborted);
            allowed = capabilities.Allows(required.Value);
        }
    }
    if (!allowed)
    {
        // The 403 body has a fixed code clients can match plus a user-facing message.
        context.Response.StatusCode = 403;
        await context.Response.WriteAsJsonAsync(new
        {
            code = "WAITER_CAPABILITY_DISABLED",
            message = "Bu işlem garson telefonundan kapalı. İşletme sahibi Ayarlar > Restoran Ayarları'ndan ilgili garson yetkisini açmalıdır."
        });
        return;
    }
    await next();
});
// This static local function of the top-level program treats POST, PUT, PATCH and DELETE as
// writes; every other method counts as a read.
static bool IsWriteMethod(string method) =>
    HttpMethods.IsPost(method) || HttpMethods.IsPut(method) || HttpMethods.IsPatch(method) || HttpMethods.IsDelete(method);

var startupLog = app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Program>>();
startupLog.LogInformation("LocalCore static content root: {Root}", Path.Combine(AppContext.BaseDirectory, "wwwroot"));
// The LAN URL is only logged. When LocalCore:LanBaseUrl is unset, a fixed default is printed that
// is not derived from the Kestrel ports above.
startupLog.LogInformation("LAN base URL (other devices): {Url}", app.Configuration["LocalCore:LanBaseUrl"] ?? "http://0.0.0.0:5181");

// Routes are mapped after the whole middleware chain. Routing matches them by template, so the
// order of these Map calls does not decide which endpoint serves a request.
app.MapSetupEndpoints();
global::Drabeno.LocalCore.EInvoice.EInvoiceSettingsEndpoints.MapEInvoiceSettingsEndpoints(app);
global::Drabeno.LocalCore.EInvoice.SaleEInvoiceEndpoints.MapSaleEInvoiceEndpoints(app);
app.MapClientDeviceEndpoints();
app.MapWaiterAccessEndpoints();
app.MapAuthEndpoints();
app.MapCashierSwitchEndpoints();
// Depo kataloğu; değişiklik uçları LicenseGuardFilter(ModifyProducts) taşır.
Drabeno.LocalCore.Warehouses.WarehouseEndpointRouteBuilderExtensions.MapWarehouseEndpoints(app);
app.MapLicensePurchaseEndpoints();
app.MapLicenseReferralEndpoints();
app.MapServiceAccessEndpoints();
// Terazi ve musteri gostergesi uclari.
Drabeno.LocalCore.Endpoints.ScaleEndpointRouteBuilderExtensions.MapScaleEndpoints(app);
Drabeno.LocalCore.PoleDisplay.PoleDisplayEndpointRouteBuilderExtensions.MapPoleDisplayEndpoints(app);

// Kiracı, şube, teknik ekranlar, tanılama, güncelleme ve cihaz güvenliği.
Drabeno.LocalCore.Branches.BranchEndpointRouteBuilderExtensions.MapBranchEndpoints(app);
Drabeno.LocalCore.Tenancy.BusinessDayCutoffEndpoints.MapBusinessDayCutoffEndpoints(app);
app.MapRestaurantChargeSettingsEndpoints();
app.MapUiLocalePreferenceEndpoints();
Drabeno.LocalCore.Technical.BarcodeProfileEndpointRouteBuilderExtensions.MapBarcodeProfileEndpoints(app);
Drabeno.LocalCore.Technical.BackupScheduleEndpointRouteBuilderExtensions.MapBackupScheduleEndpoints(app);
Drabeno.LocalCore.Technical.NetworkOutageEndpointRouteBuilderExtensions.MapNetworkOutageEndpoints(app);
Drabeno.LocalCore.Technical.LogUploadEndpointRouteBuilderExtensions.MapLogUploadEndpoints(app);
Drabeno.LocalCore.Technical.OrderCallerDisplayEndpointRouteBuilderExtensions.MapOrderCallerDisplayEndpoints(app);
Drabeno.LocalCore.Technical.PgProvisioningEndpointRouteBuilderExtensions.MapPgProvisioningEndpoints(app);
app.MapClientLogEndpoints();
Drabeno.LocalCore.Security.SecurityEndpointRouteBuilderExtensions.MapSecurityEndpoints(app);
app.MapUpdateEndpoints();
app.MapSchemaAheadRecoveryEndpoints();

// Yazdırma ve etiketler (Printing, Labels)
Drabeno.LocalCore.Printing.PrinterEndpointRouteBuilderExtensions.MapPrinterEndpoints(app);
Drabeno.LocalCore.Printing.DocumentPrintSettingsEndpointRouteBuilderExtensions.MapDocumentPrintSettingsEndpoints(app);
Drabeno.LocalCore.Printing.PreparationPrintingEndpointExtensions.MapPreparationPrintingEndpoints(app);
Drabeno.LocalCore.Printing.PreparationPrintingQueryEndpointExtensions.MapPreparationPrintingQueryEndpoints(app);
Drabeno.LocalCore.Printing.PreparationInfoPointEndpointExtensions.MapPreparationInfoPointEndpoints(app);
Drabeno.LocalCore.Labels.LabelPrinterProfileEndpointRouteBuilderExtensions.MapLabelPrinterProfileEndpoints(app);
Drabeno.LocalCore.Labels.LabelCalibrationEndpointRouteBuilderExtensions.MapLabelCalibrationEndpoints(app);
Drabeno.LocalCore.Labels.LabelTemplateEndpointRouteBuilderExtensions.MapLabelTemplateEndpoints(app);
Drabeno.LocalCore.Labels.LabelPreviewEndpointRouteBuilderExtensions.MapLabelPreviewEndpoints(app);
Drabeno.LocalCore.Labels.LabelPrintJobEndpointRouteBuilderExtensions.MapLabelPrintJobEndpoints(app);
Drabeno.LocalCore.Labels.LabelAssetEndpointRouteBuilderExtensions.MapLabelAssetEndpoints(app);
Drabeno.LocalCore.Labels.A4LayoutEndpointRouteBuilderExtensions.MapA4LayoutEndpoints(app);
Drabeno.LocalCore.Labels.ShelfLabelStatusEndpointRouteBuilderExtensions.MapShelfLabelStatusEndpoints(app);
// Mali cihaz profilleri ve Token uçları.
global::Drabeno.LocalCore.Fiscal.FiscalDeviceProfileEndpointRouteBuilderExtensions.MapFiscalDeviceEndpoints(app);
global::Drabeno.LocalCore.Fiscal.FiscalTokenEndpointRouteBuilderExtensions.MapFiscalTokenEndpoints(app);
// Kiosk + MenuScreen
Drabeno.LocalCore.Kiosk.KioskEndpoints.MapKioskEndpoints(app);
Drabeno.LocalCore.MenuScreen.MenuScreenEndpoints.MapMenuScreenEndpoints(app);
// Müşteriler, alış faturası, stok sayımı, stok transferi, pro cari ve personel devam uçları.
global::Drabeno.LocalCore.Customers.CustomerEndpointRouteBuilderExtensions.MapCustomerEndpoints(app);
global::Drabeno.LocalCore.Purchasing.AlisFaturasiEndpointRouteBuilderExtensions.MapAlisFaturasiEndpoints(app);
global::Drabeno.LocalCore.Warehouses.StockCountEndpointRouteBuilderExtensions.MapStockCountSessionEndpoints(app);
global::Drabeno.LocalCore.Warehouses.StockTransferEndpointRouteBuilderExtensions.MapStockTransferEndpoints(app);
global::Drabeno.LocalCore.ProCari.ProCariEndpointRouteBuilderExtensions.MapProCariEndpoints(app);
global::Drabeno.LocalCore.Cari.CariSpreadsheetEndpoints.MapCariSpreadsheetEndpoints(app);
global::Drabeno.LocalCore.Catalog.ProductSoldOutEndpoints.MapProductSoldOutEndpoints(app);
global::Drabeno.LocalCore.Warehouses.StockLotEndpointRouteBuilderExtensions.MapStockLotEndpoints(app);
global::Drabeno.LocalCore.Warehouses.WarehouseReportEndpointRouteBuilderExtensions.MapWarehouseReportEndpoints(app);
global::Drabeno.LocalCore.Attendance.AttendanceKioskEndpoints.MapAttendanceKioskEndpoints(app);
global::Drabeno.LocalCore.Attendance.AttendanceManagementEndpoints.MapAttendanceManagementEndpoints(app);
global::Drabeno.LocalCore.Attendance.AttendanceReportEndpoints.MapAttendanceReportEndpoints(app);
// Reports + Receipts + Fiscal reconciliation / Cloud Link
Drabeno.LocalCore.Features.Reports.ReportsEndpointRouteBuilderExtensions.MapReportsEndpoints(app);
Drabeno.LocalCore.Features.Reports.ReportExportEndpointRouteBuilderExtensions.MapReportExportEndpoints(app);
Drabeno.LocalCore.Features.Reports.ReportTableExportEndpointRouteBuilderExtensions.MapReportTableExportEndpoints(app);
Drabeno.LocalCore.Features.Reports.ShiftCashEndpointRouteBuilderExtensions.MapShiftCashEndpoints(app);
Drabeno.LocalCore.Receipts.ReceiptTemplateEndpointRouteBuilderExtensions.MapReceiptTemplateEndpoints(app);
// Cloud-link fiscal routes exist only when that section was enabled at startup; otherwise they are
// never mapped and requests get 404.
if (cloudLinkOptions.Enabled)
    global::Drabeno.LocalCore.Fiscal.CloudLink.FiscalCloudLinkEndpointRouteBuilderExtensions.MapFiscalCloudLinkEndpoints(app, cloudLinkOptions);
// Restaurant + Ordering
Drabeno.LocalCore.Restaurant.RestaurantFloorEndpoints.MapRestaurantFloorEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantTableAdminEndpoints.MapRestaurantTableAdminEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantMenuEndpoints.MapRestaurantMenuEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantWaiterEndpoints.MapRestaurantWaiterEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantKdsEndpoints.MapRestaurantKdsEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantHappyHourEndpoints.MapRestaurantHappyHourEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantAggregatorEndpoints.MapRestaurantAggregatorEndpoints(app);
// QR yapılandırmaları ve misafir uçları; QR menü, sipariş gelen kutusu ve uzak erişim uçlarını da eşler.
Drabeno.LocalCore.Restaurant.RestaurantQrEndpoints.MapRestaurantQrEndpoints(app);
Drabeno.LocalCore.Restaurant.QrMenuBranding.MapRestaurantQrBrandingEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantReservationEndpoints.MapRestaurantReservationEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantDeliveryZoneEndpoints.MapRestaurantDeliveryZoneEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantReportsEndpoints.MapRestaurantReportsEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantTableHistoryEndpoints.MapRestaurantTableHistoryEndpoints(app);
Drabeno.LocalCore.Restaurant.RestaurantLoyaltyEndpoints.MapRestaurantLoyaltyEndpoints(app);
Drabeno.LocalCore.Restaurant.CancelReasonEndpointRouteBuilderExtensions.MapCancelReasonEndpoints(app);
Drabeno.LocalCore.Restaurant.IkramReasonEndpointRouteBuilderExtensions.MapIkramReasonEndpoints(app);
Drabeno.LocalCore.Restaurant.DeliveryReceiptSettings.MapDeliveryReceiptSettingsEndpoints(app);
Drabeno.LocalCore.Ordering.OrderingEndpoints.MapOrderingEndpoints(app);
// İadeler, perakende paket siparişi, ödeme yöntemi ve gün sonu uçları.
global::Drabeno.LocalCore.Sales.ReturnEndpointRouteBuilderExtensions.MapReturnEndpoints(app);
global::Drabeno.LocalCore.Sales.RetailPackageOrderEndpointRouteBuilderExtensions.MapRetailPackageOrderEndpoints(app);
global::Drabeno.LocalCore.PaymentMethods.PaymentMethodEndpointRouteBuilderExtensions.MapPaymentMethodEndpoints(app);
global::Drabeno.LocalCore.DayEnd.DayEndEndpoints.MapDayEndEndpoints(app);
// Stok/satın alma/kasa/gider/eğitim: zayi, kasa hesap/transfer, eğitim profili, gider ve satın alma siparişi uçları.
global::Drabeno.LocalCore.Warehouses.StockWasteEndpointRouteBuilderExtensions.MapStockWasteEndpoints(app);
global::Drabeno.LocalCore.Treasury.TreasuryEndpointRouteBuilderExtensions.MapTreasuryEndpoints(app);
global::Drabeno.LocalCore.Training.TrainingEndpoints.MapTrainingEndpoints(app);
global::Drabeno.LocalCore.Gider.GiderEndpointRouteBuilderExtensions.MapGiderEndpoints(app);
global::Drabeno.LocalCore.Warehouses.PurchaseOrderEndpointRouteBuilderExtensions.MapPurchaseOrderEndpoints(app);
// Sadakat platformu, POS bildirimleri ve kurye hesap/mutabakat uçları.
global::Drabeno.LocalCore.Loyalty.LoyaltyPlatformEndpoints.MapLoyaltyPlatformEndpoints(app);
global::Drabeno.LocalCore.Loyalty.LoyaltyRedeemEndpoints.MapLoyaltyRedeemEndpoints(app);
global::Drabeno.LocalCore.Notifications.PosNotificationEndpoints.MapPosNotificationEndpoints(app);
global::Drabeno.LocalCore.Courier.CourierEndpointRouteBuilderExtensions.MapCourierEndpoints(app);
// Saha satış (/field-sales/*, /field-sales-access/*), kurye uygulaması (/courier-app/*) ve el terminali (/handheld/*) uçları.
app.MapFieldSalesEndpoints();
app.MapFieldSalesAccessEndpoints();
global::Drabeno.LocalCore.Courier.CourierAppEndpointRouteBuilderExtensions.MapCourierAppEndpoints(app);
app.MapHandheldEndpoints();
// CatalogX: fiyat kampanyaları, sektör hazır paketleri, arayan numara, merkez katalog önerileri
global::Drabeno.LocalCore.Catalog.Campaigns.PriceCampaignEndpointRouteBuilderExtensions.MapPriceCampaignEndpoints(app);
global::Drabeno.LocalCore.SectorTemplates.SectorTemplateEndpointRouteBuilderExtensions.MapSectorTemplateEndpoints(app);
global::Drabeno.LocalCore.CallerId.CallerIdLanEndpointRouteBuilderExtensions.MapCallerIdLanEndpoints(app);
global::Drabeno.LocalCore.CallerId.CallerIdTechnicalEndpointRouteBuilderExtensions.MapCallerIdTechnicalEndpoints(app);
global::Drabeno.LocalCore.CentralCatalog.CatalogSuggestionEndpoints.MapCatalogSuggestionEndpoints(app);
// CloudSync: durum/ölü mektup, Patron Premium aktivasyonu, cihaz uzlaştırma/yeniden gönderim uçları.
Drabeno.LocalCore.CloudSync.CloudSyncAdminEndpoints.MapCloudSyncAdminEndpoints(app);
Drabeno.LocalCore.CloudSync.PatronPremiumActivationEndpoints.MapPatronPremiumActivationEndpoints(app);
Drabeno.LocalCore.CloudSync.SyncDeviceEndpoints.MapSyncDeviceEndpoints(app);
// Kasa (Pos) ve etiketli terazi: kısayollar, kısayol düzeni, hızlı ürün paneli, bilgi fişi, stok/iade belgeleri, /scale-devices.
global::Drabeno.LocalCore.Pos.PosShortcutEndpointRouteBuilderExtensions.MapPosShortcutEndpoints(app);
global::Drabeno.LocalCore.Pos.PosShortcutLayoutEndpointRouteBuilderExtensions.MapPosShortcutLayoutEndpoints(app);
global::Drabeno.LocalCore.Pos.PosQuickProductEndpointRouteBuilderExtensions.MapPosQuickProductEndpoints(app);
global::Drabeno.LocalCore.Pos.SaleInfoTicketEndpointRouteBuilderExtensions.MapSaleInfoTicketEndpoints(app);
global::Drabeno.LocalCore.Pos.PosInventoryDocumentEndpointRouteBuilderExtensions.MapPosInventoryDocumentEndpoints(app);
global::Drabeno.LocalCore.Scale.PriceLabel.PriceLabelScaleEndpointRouteBuilderExtensions.MapPriceLabelScaleEndpoints(app);
// Kasa ayarları ve satış yardımcıları: park edilen satışlar ve şube satış ayarları, ödenmez kişiler, not hazırları,
// hızlı seçim düzeni, çalışma/terminal ayarları, terminal kimliği ve modları, barkod/PLU ile ürün, satış etiketleri,
// tartılı ürün barkodu, hazırlık fişi yeniden basımı, gün sonu ayarları, gönderim kuyruğu durumu (/sync/status).
global::Drabeno.LocalCore.Pos.ParkedSales.ParkedSaleEndpointRouteBuilderExtensions.MapParkedSaleEndpoints(app);
global::Drabeno.LocalCore.Sales.OdenmezKisiEndpointRouteBuilderExtensions.MapOdenmezKisiEndpoints(app);
global::Drabeno.LocalCore.Pos.NotePresetEndpointRouteBuilderExtensions.MapNotePresetEndpoints(app);
global::Drabeno.LocalCore.Pos.PosQuickPickLayoutEndpointRouteBuilderExtensions.MapPosQuickPickLayoutEndpoints(app);
global::Drabeno.LocalCore.Pos.PosRuntimeSettingsEndpointRouteBuilderExtensions.MapPosRuntimeSettingsEndpoints(app);
global::Drabeno.LocalCore.Pos.PosTerminalSettingsEndpointRouteBuilderExtensions.MapPosTerminalSettingsEndpoints(app);
global::Drabeno.LocalCore.Pos.PosTerminalIdentityEndpointRouteBuilderExtensions.MapPosTerminalIdentityEndpoints(app);
global::Drabeno.LocalCore.TerminalModes.TerminalModeEndpoints.MapTerminalModeEndpoints(app);
global::Drabeno.LocalCore.Catalog.ProductLookupEndpointRouteBuilderExtensions.MapProductLookupEndpoints(app);
global::Drabeno.LocalCore.Labels.SaleLabels.SaleLabelEndpointRouteBuilderExtensions.MapSaleLabelEndpoints(app);
global::Drabeno.LocalCore.Catalog.WeightedProductBarcodeSettingsEndpoints.MapWeightedProductBarcodeSettingsEndpoints(app);
global::Drabeno.LocalCore.Printing.PreparationReprintEndpointExtensions.MapPreparationReprintEndpoints(app);
global::Drabeno.LocalCore.DayEnd.DayEndSettingsStore.MapDayEndSettingsEndpoints(app);
global::Drabeno.LocalCore.Endpoints.OutboxStatusEndpointRouteBuilderExtensions.MapOutboxStatusEndpoints(app);
// Ürün ayrıntıları: varyantlar, menü ayrıntıları, yerel ve hazır ürün görselleri; şişe profilleri (bar sayımı);
// veri yönetimi (yedek, satış/ürün temizliği, fabrika ayarları).
global::Drabeno.LocalCore.Catalog.ProductVariantEndpointRouteBuilderExtensions.MapProductVariantEndpoints(app);
global::Drabeno.LocalCore.Catalog.ProductMenuDetailsEndpoints.MapProductMenuDetailsEndpoints(app);
global::Drabeno.LocalCore.Catalog.ImageMatching.LocalProductImageEndpointRouteBuilderExtensions.MapLocalProductImageEndpoints(app);
global::Drabeno.LocalCore.Catalog.ImageMatching.ProductImageCatalogEndpointRouteBuilderExtensions.MapProductImageCatalogEndpoints(app);
global::Drabeno.LocalCore.Warehouses.BottleProfiles.MapBottleProfileEndpoints(app);
global::Drabeno.LocalCore.DataManagement.DataManagementEndpointRouteBuilderExtensions.MapDataManagementEndpoints(app);
// Modül grupları (ModuleRegistry): reçete/stok, müşteri ekranı, online pazar yeri.
global::Drabeno.LocalCore.Restaurant.Recipes.RecipeEndpoints.MapRecipeEndpoints(app.MapModuleGroup("recete_stok"));
global::Drabeno.LocalCore.CustomerDisplay.CustomerDisplayEndpointRouteBuilderExtensions.MapCustomerDisplayEndpoints(app.MapModuleGroup("musteri_ekrani"));
global::Drabeno.LocalCore.Online.OnlineMarketplaceEndpoints.MapOnlineMarketplaceEndpoints(app.MapModuleGroup("online_pazar"));
// The hub connection, online setup and WhatsApp endpoints are mapped directly on the app, outside
// the online_pazar module group.
global::Drabeno.LocalCore.Online.OnlineHubConnectionEndpoints.MapOnlineHubConnectionEndpoints(app);
global::Drabeno.LocalCore.Online.OnlineSetupEndpoints.MapOnlineSetupEndpoints(app);
global::Drabeno.LocalCore.WhatsApp.WhatsAppEndpoints.MapWhatsAppEndpoints(app);
// Patron uygulaması: teknisyen (/technical/patron) ve servis uçları (/internal/patron), ajan uçları,
// yapay zekâ stok girişi (/internal/patron/stock-ai) ve faturadan stok (/internal/patron/invoice-import).
Drabeno.LocalCore.Patron.PatronInternalEndpointRouteBuilderExtensions.MapPatronInternalEndpoints(app);
Drabeno.LocalCore.Patron.PatronInternalEndpointRouteBuilderExtensions.MapPatronAgentEndpoints(app);
Drabeno.LocalCore.Patron.StockAi.StockAiInternalEndpointRouteBuilderExtensions.MapStockAiInternalEndpoints(app);
Drabeno.LocalCore.Patron.InvoiceImport.InvoiceImportInternalEndpointRouteBuilderExtensions.MapInvoiceImportInternalEndpoints(app);
// Katalog: ürün, kategori, depo/stok hareketi, fiyat ve ürün barkodu uçları.
global::Drabeno.LocalCore.CatalogEndpointRouteBuilderExtensions.MapCatalogEndpoints(app);
global::Drabeno.LocalCore.CatalogEndpointRouteBuilderExtensions.MapProductBarcodeEndpoints(app);
// Satış uçları: satış (/sales), satış listesi ve satış ayrıntısı (/sales/list, /sales/{saleId}/detail).
global::Drabeno.LocalCore.Sales.SalesListEndpointRouteBuilderExtensions.MapSalesListEndpoints(app);
global::Drabeno.LocalCore.Sales.SalesEndpointRouteBuilderExtensions.MapSalesEndpoints(app);
// Restoran adisyon uçları (/restaurant/checks...).
global::Drabeno.LocalCore.Restaurant.RestaurantOrderEndpoints.MapRestaurantOrderEndpoints(app);
// Satış ve mali akış: teknik ayar uçları.
global::Drabeno.LocalCore.Technical.TechnicalEndpointRouteBuilderExtensions.MapTechnicalEndpoints(app);
// Mali çekirdek: sağlık uçları (/health/live, /health/ready, /health/version).
global::Drabeno.LocalCore.Diagnostics.HealthEndpointRouteBuilderExtensions.MapHealthEndpoints(app, provider.ToString());
// İçerik çevirileri, firma adresi ve kiracı ayarları.
Drabeno.LocalCore.Localization.ContentTranslationEndpoints.MapContentTranslationEndpoints(app);
Drabeno.LocalCore.Sites.FirmAddressEndpoints.MapFirmAddressEndpoints(app);
Drabeno.LocalCore.Tenancy.TenantEndpointRouteBuilderExtensions.MapTenantEndpoints(app);
// Lisans yaşam çevrimi uçları (/license/*, /branding), mali uyum uçları (/fiscal-compliance/*) ve mali
// entegrasyon niyeti (/fiscal-devices/integration-intent).
app.MapLicensingEndpoints();
global::Drabeno.LocalCore.Fiscal.Compliance.FiscalComplianceEndpointRouteBuilderExtensions.MapFiscalComplianceEndpoints(app);
global::Drabeno.LocalCore.Fiscal.FiscalIntegrationIntentEndpointRouteBuilderExtensions.MapFiscalIntegrationIntentEndpoints(app);

// The startup sequence runs on a background task after all routes are mapped, so Kestrel answers
// while the database is checked and migrated. It normally ends with StartupState at Ready or
// Fatal. The exceptions are when the PostgreSQL wait returns false, or when shutdown cancels the
// delay inside the transient-error handler, which leaves the phase where it was.
Func<IServiceProvider, CancellationToken, Task> runStartupSequenceAsync = async (startupServices, startupCt) =>
{
    // A scope is created so that scoped services can be resolved; it is disposed when the sequence
    // ends, while the singletons it returns live on.
    using (var startupScope = startupServices.CreateScope())
    {
        var migrationRunner = startupScope.ServiceProvider.GetRequiredService<IMigrationRunner>();
        var degraded = startupScope.ServiceProvider.GetRequiredService<DegradedModeState>();
        var startupState = startupScope.ServiceProvider.GetRequiredService<StartupState>();
        var startupLogger = startupScope.ServiceProvider.GetRequiredService<ILogger<Program>>();
        var startupSw = System.Diagnostics.Stopwatch.StartNew();
        startupLogger.LogInformation("LC_START_001: baslangic dizisi basladi (provider={Provider}).", provider);
        // DatabaseCheck is the first phase. The session middleware treats the database as unusable
        // until the phase reaches Ready.
        startupState.Transition(StartupPhase.DatabaseCheck, null);
        var linkMonitor = startupScope.ServiceProvider.GetRequiredService<DatabaseLinkMonitor>();

        // Under a provider lock, no connection is attempted. The service is marked degraded with
        // the lock text, and the later steps that need the database are skipped because they test
        // the lock or the degraded flag.
        if (providerLockError != null)
        {
            degraded.MarkDegraded(providerLockError);
            startupLogger.LogCritical(
                "PROVIDER-LOCK: PostgreSQL bekleniyordu ancak '{Resolved}' çözümlendi (marker={Expected}). Servis BAKIM MODUNDA başlıyor; SQLite'a DÜŞÜLMEDİ, veriye dokunulmadı. hataKodu={Code}",
                provider,
                expectedProvider,
                "DB-PROVIDER-LOCK-01");
        }
        else
        {
            // The loop repeats only after a PostgreSQL connection loss; every other outcome leaves
            // it through break or return.
            while (true)
            {
                try
                {
                    if (dialect == SqlDialect.Postgres)
                    {
                        // For PostgreSQL, each probe attempt opens a fresh connection and runs
                        // SELECT 1. The gate decides how long to keep trying, and a false result
                        // ends the sequence here. SQLite goes straight to migrating.
                        var reachable = await DatabaseAvailabilityGate.WaitUntilReachableAsync(
                            _ =>
                            {
                                using var probe = dbFactory.Create();
                                probe.Open();
                                using var command = probe.CreateCommand();
                                command.CommandText = "SELECT 1";
                                command.ExecuteScalar();
                                return Task.CompletedTask;
                            },
                            startupState,
                            linkMonitor,
                            startupLogger,
                            startupCt);
                        if (!reachable)
                            return;
                    }

                    startupState.Transition(StartupPhase.Migrating, null);
                    // Migrations are given CancellationToken.None, so host shutdown does not
                    // cancel a running migration; only the delays between attempts use startupCt.
                    var outcome = await migrationRunner.ApplyPendingMigrationsAsync(CancellationToken.None);
                    // Losing the connection just before migrating is retried after RetryDelay and
                    // goes back through the reachability wait instead of degrading the service.
                    if (!outcome.Success && outcome.DatabaseUnreachable && dialect == SqlDialect.Postgres)
                    {
                        startupLogger.LogWarning(
                            "LC_DB_UNREACHABLE: migration öncesi veritabanı bağlantısı yeniden koptu; bekleniyor. {Error}",
                            outcome.ErrorMessage);
                        await Task.Delay(DatabaseAvailabilityGate.RetryDelay, startupCt);
                        continue;
                    }
                    // A database whose schema is newer than the bundled scripts gets its own
                    // degraded state, carrying the database and bundle maximum versions and how
                    // many versions it is ahead.
                    if (!outcome.Success && outcome.SchemaAhead is { } schemaAhead)
                    {
                        degraded.MarkSchemaAhead("Migration başarısız: " + outcome.FailedVersion + " — " + outcome.ErrorMessage, schemaAhead);
                        startupLogger.LogCritical(
                            "LC_SCHEMA_AHEAD: veritabanı şeması bu sürümden ileri (db={DbMax} paket={Bundled} ileri={Count}); servis BAKIM MODUNDA başlıyor, otomatik yükseltme denenecek.",
                            schemaAhead.DatabaseMaxVersion,
                            schemaAhead.BundledMaxVersion,
                            schemaAhead.AheadCount);
                        break;
                    }
                    // Any other migration failure degrades the service instead of throwing, so the
                    // process keeps running in maintenance mode; the backup path is logged, or
                    // (yok) when none was made.
                    if (!outcome.Success)
                    {
                        degraded.MarkDegraded("Migration başarısız: " + outcome.FailedVersion + " — " + outcome.ErrorMessage);
                        startupLogger.LogCritical(
                            "Bekleyen migration uygulanamadı; servis BAKIM MODUNDA başlıyor (crash-loop'a girilmiyor). version={Version} hata={Error} yedek={Backup}",
                            outcome.FailedVersion,
                            outcome.ErrorMessage,
                            outcome.BackupPath ?? "(yok)");
                        break;
                    }
                    // A successful run with nothing pending logs nothing here.
                    if (outcome.AppliedVersions.Count > 0)
                    {
                        startupLogger.LogInformation("Migration'lar uygulandı: {Versions}", string.Join(", ", outcome.AppliedVersions));
                    }
                    break;
                }
                catch (Exception ex) when (dialect == SqlDialect.Postgres
                                           && !startupCt.IsCancellationRequested
                                           && DatabaseConnectivityErrors.IsTransient(ex))
                {
                    // Only transient connectivity errors on PostgreSQL, while not shutting down,
                    // land here, and the delay loops back to the reachability wait. If shutdown
                    // cancels this delay, the exception leaves the sequence.
                    startupLogger.LogWarning(ex, "LC_DB_UNREACHABLE: migration sırasında veritabanı bağlantısı koptu; bakım moduna girilmiyor, yeniden bekleniyor.");
                    await Task.Delay(DatabaseAvailabilityGate.RetryDelay, startupCt);
                }
                catch (Exception ex)
                {
                    // Every other exception, including a cancellation raised inside the try, ends
                    // in maintenance mode with the exception message.
                    degraded.MarkDegraded("Migration çalıştırılırken beklenmeyen hata: " + ex.Message);
                    startupLogger.LogCritical(ex, "Migration çalıştırılırken beklenmeyen hata; servis BAKIM MODUNDA başlıyor.");
                    break;
                }
            }
        }

        // Server provisioning starts in the background, is not awaited and gets no host token, so
        // the final phase does not depend on it; its status is only logged. It runs whenever there
        // is no lock and the provider is PostgreSQL, even after a migration failure.
        if (providerLockError == null && provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
        {
            var pgProvisioning = startupScope.ServiceProvider.GetRequiredService<PgServerProvisioningService>();
            _ = Task.Run(async () =>
            {
                var status = await pgProvisioning.RunAsync(CancellationToken.None);
                startupLogger.LogInformation(
                    "LC_PGPROV_STATUS: rol={Role} durum={State} bekleyen={Pending} {Detail}",
                    status.Role,
                    status.State,
                    status.PendingCount,
                    status.Error ?? status.Detail ?? "");
            });
        }

        // The SQLite synchronous-mode setting is resolved for every provider and even under a
        // lock. The runtime logging that follows needs a working factory, so it is skipped under
        // the lock.
        SqliteDiagnostics.ResolveSynchronousMode(builder.Configuration["Sqlite:SynchronousMode"], startupLogger);
        if (providerLockError == null)
        {
            SqliteDiagnostics.LogRuntimeConfiguration(dbFactory, dialect, startupLogger);
            if (provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
            {
                PgRuntimeDiagnostics.LogConnectionConfiguration(connectionString, startupLogger);
            }
        }

        // Yazdırma ve etiketler: eksik sistem etiket şablonları sağlıklı, migrate edilmiş veritabanında
        // tamamlanır; hata açılışı durdurmaz.
        if (!degraded.IsDegraded && providerLockError == null)
        {
            try
            {
                using var seedConn = dbFactory.Create();
                seedConn.Open();
                // Missing system label templates are filled in for all tenants using the current
                // UTC time. The returned count is the number of rows added, e.g. 0 on a complete
                // database, which logs nothing.
                var templateCount = await Drabeno.LocalCore.Labels.SystemLabelTemplateCatalog.EnsureForAllTenantsAsync(seedConn, DateTimeOffset.UtcNow, CancellationToken.None);
                if (templateCount > 0)
                {
                    startupLogger.LogInformation("Eksik sistem etiket şablonları tamamlandı: {Count} satır.", templateCount);
                }
            }
            catch (Exception ex)
            {
                // A seeding failure is only a warning and does not affect the Ready or Fatal
                // decision.
                startupLogger.LogWarning(ex, "Sistem etiket şablonu tamamlaması başarısız; açılış sürüyor.");
            }
        }

        // The license bootstrap runs only when not degraded, which also excludes the provider-lock
        // case, because the lock marked the service degraded earlier.
        if (!degraded.IsDegraded)
        {
            try
            {
                var identityService = startupScope.ServiceProvider.GetRequiredService<IInstallationIdentityService>();
                var repo = startupScope.ServiceProvider.GetRequiredService<global::Drabeno.LocalCore.Licensing.ILicenseRepository>();
                var clock = startupScope.ServiceProvider.GetRequiredService<TimeProvider>();
                var opts = startupScope.ServiceProvider.GetRequiredService<LicensingOptions>();
                var installation = await identityService.EnsureInstallationAsync(CancellationToken.None);
                var now = clock.GetUtcNow();
                var state = await repo.GetStateAsync(installation.InstallationId, CancellationToken.None);
                // No license state means a first start for this installation id. A trial is
                // created with the configured trial and grace days, and a TrialStarted event is
                // recorded by the system actor. An existing state, whatever its status, is left
                // alone.
                if (state == null)
                {
                    await repo.CreateTrialAsync(installation.InstallationId, now, opts.DefaultTrialDays, opts.DefaultGraceDays, CancellationToken.None);
                    await repo.InsertEventAsync(
                        installation.InstallationId,
                        "TrialStarted",
                        null,
                        "Trial",
                        "LICENSE_TRIAL_ACTIVE",
                        "İlk açılışta otomatik deneme lisansı başlatıldı.",
                        null,
                        "system",
                        now,
                        CancellationToken.None);
                    startupLogger.LogInformation(
                        "Yerel deneme lisansı başlatıldı: installation_id={InstallationId}, trialDays={TrialDays}",
                        installation.InstallationId,
                        opts.DefaultTrialDays);
                }
            }
            catch (Exception ex)
            {
                // A bootstrap failure is logged but does not degrade the service, so startup can
                // still reach Ready without a license state.
                startupLogger.LogError(ex, "Yerel lisans bootstrap'i başarısız oldu; uygulama normal şekilde başlatılmaya devam ediyor.");
            }
        }

        // The final phase depends only on the degraded flag. Lock, schema-ahead, migration
        // failures and unexpected errors all end in Fatal, logged with the stored reason and the
        // elapsed milliseconds.
        if (degraded.IsDegraded)
        {
            startupState.Transition(StartupPhase.Fatal, degraded.Reason);
            startupLogger.LogCritical("LC_FATAL: baslangic FATAL fazinda bitti — sebep={Reason} sure={Ms}ms", degraded.Reason, startupSw.ElapsedMilliseconds);
        }
        else
        {
            startupState.Transition(StartupPhase.Ready, null);
            startupLogger.LogInformation("LC_READY: servis satisa hazir — sure={Ms}ms", startupSw.ElapsedMilliseconds);
        }
    }
};

// The sequence runs on the thread pool with the ApplicationStopping token, and the returned task
// is discarded rather than awaited.
_ = Task.Run(() => runStartupSequenceAsync(app.Services, app.Lifetime.ApplicationStopping));

try
{
    // RunAsync starts the hosted services and Kestrel, and returns once the host stops.
    await app.RunAsync().ConfigureAwait(false);
}
catch (Exception ex)
{
    // A host failure is logged through the app logger and then rethrown, so the process still ends
    // with the original exception.
    app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Program>>().LogError(ex, "LocalCore host failed before ready");
    throw;
}
finally
{
    // Serilog's buffered events are flushed on every exit path, whether the host stopped normally
    // or failed.
    await Log.CloseAndFlushAsync();
}

public partial class Program
{
    /// <summary>
    /// Connection factory used when the provider lock trips: every Create throws
    /// InvalidOperationException carrying the lock reason, so any caller fails immediately instead
    /// of opening a database, while ConnectionString still returns the configured string for code
    /// that only reads it.
    /// </summary>
    sealed class LockGuardedSqliteFactory : IDbConnectionFactory
    {
        /// <summary>
        /// The configured connection string, kept only to be returned through ConnectionString.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// The lock message appended to every exception thrown from Create.
        /// </summary>
        private readonly string _reason;

        /// <summary>
        /// Stores both arguments as given; neither is checked for null or empty.
        /// </summary>
        public LockGuardedSqliteFactory(string connectionString, string reason)
        {
            _connectionString = connectionString;
            _reason = reason;
        }

        /// <summary>
        /// Always throws, with a fixed prefix followed by the stored lock reason, so every attempt
        /// to open a connection reports why the database is locked.
        /// </summary>
        public IDbConnection Create()
            => throw new InvalidOperationException(
                "PROVIDER-LOCK: dbFactory tipi mahkemesi (SqliteConnectionFactory) değil"
              + $" — bu fabrika DİSPOZİTİF bilgilendirme ve PROBE için var. Asıl durum: {_reason}");

        /// <summary>
        /// Returns the stored string unchanged, so diagnostics that read it see the configured
        /// value even though no connection can be made.
        /// </summary>
        public string? ConnectionString => _connectionString;
    }
}
