using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.RateLimiting;
using Drabeno.LocalCore.Hardware;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Fiscal.CloudLink;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Loyalty;
using Drabeno.LocalCore.Inventory;
using Drabeno.LocalCore.Stock;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Ticketing;
using Drabeno.LocalCore.Footer;
using Drabeno.LocalCore.Promotions;
using Drabeno.LocalCore.Receipts;
using Drabeno.LocalCore.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;
using Serilog;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.AddDrabenoServiceHost();
var appDataPaths = AppDataPaths.CreateDefault();
DrabenoLogging.AddDrabenoLogging(builder, appDataPaths);
builder.Services.AddWindowsService(options => options.ServiceName = DrabenoServiceHost.ServiceName);
// The Windows service host is wired only on Windows, so other platforms run as a plain console
// host.
if (OperatingSystem.IsWindows())
{
    builder.Host.UseWindowsService(options => options.ServiceName = DrabenoServiceHost.ServiceName);
}

builder.Services.AddSingleton(appDataPaths);
builder.Services.Configure<Drabeno.LocalCore.Operations.FiscalComplianceOptions>(builder.Configuration.GetSection("FiscalCompliance"));
builder.Services.Configure<NetworkFailoverOptions>(builder.Configuration.GetSection("NetworkFailover"));
builder.Services.Configure<WaitingListWaiterSourcingOptions>(builder.Configuration.GetSection(WaitingListWaiterSourcingOptions.SectionName));
builder.Services.AddSingleton<ILicenseCacheStore, DatabaseLicenseCacheStore>();
builder.Services.AddSingleton<ICashierSessionGuard, RestaurantCashierSessionGuard>();
builder.Services.AddSingleton<IInventoryService, InventoryService>();
builder.Services.AddSingleton<IStockTransferService, StockTransferService>();
builder.Services.AddSingleton<ITicketingService, TicketingService>();
builder.Services.AddSingleton<IStubNumberFootprintProvider, TicketingStubNumberFootprintProvider>();
builder.Services.AddSingleton<IRestaurantCommandBus, RestaurantCommandBus>();
builder.Services.AddSingleton<IFiscalPrintQueueService, FiscalPrintQueueService>();
builder.Services.AddSingleton<IPromotionService, PromotionService>();
builder.Services.AddSingleton<IFooterService, FooterService>();
builder.Services.AddSingleton<ICallerIdService, CallerIdService>();
// A present but empty key is not null, so the defaults below are skipped and no origin is allowed.
// Entries are trimmed, blanks dropped and case-insensitive duplicates removed.
var posOrigins = (builder.Configuration["Cors:AllowedPosOrigins"] ?? "http://localhost:3000,http://127.0.0.1:3000,http://localhost:3001,http://127.0.0.1:3001,http://localhost:3002,http://127.0.0.1:3002,http://localhost:5274,http://127.0.0.1:5274,http://127.0.0.1:5272,http://localhost:5272,http://127.0.0.1:5187,http://localhost:5187,http://127.0.0.1:5169,http://localhost:5169,http://127.0.0.1:5381,http://localhost:5381")
    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .ToArray();
// Each certificate decides whether its listener exists. Ports fall back to their defaults when
// unset.
var waiterTlsCert = WaiterTlsCertificate.LoadOrNull(builder.Configuration, appDataPaths);
var waiterLanPort = builder.Configuration.GetValue<int?>("LocalCore:WaitersApiPort") ?? WaiterSurface.DefaultWaiterApiPort;
var fieldSalesTlsCert = WaiterTlsCertificate.LoadFieldSalesOrNull(builder.Configuration, appDataPaths);
var fieldSalesLanPort = builder.Configuration.GetValue<int?>("LocalCore:FieldSalesApiPort") ?? WaiterSurface.DefaultFieldSalesApiPort;
var clientTlsCert = ClientTlsCertificate.LoadOrNull(builder.Configuration, appDataPaths);
var clientListenerPort = builder.Configuration.GetValue<int?>("ClientMode:Port") ?? ClientModeService.DefaultClientListenerPort;

builder.Services.AddRateLimiter(options =>
{
    // The 429 status is set by the limiter before OnRejected writes the body.
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.OnRejected = async (ctx, ct) =>
    {
        // The header is added only when the lease carries retry metadata. The body text is written
        // either way.
        if (ctx.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter))
        {
            // Retry-After is rounded up to whole seconds, never below 1. For example, 0.2 s sends
            // "1" and 12.3 s sends "13". The invariant culture keeps the digits unlocalised.
            var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
            ctx.HttpContext.Response.Headers.RetryAfter = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        await ctx.HttpContext.Response.WriteAsync("rate_limit_exceeded", cancellationToken: ct);
    };

    // A configured value wins. Otherwise the Testing environment gets 100000 per minute, so tests
    // never hit the limit, and other environments get 10.
    var loginPermitLimit = builder.Configuration.GetValue<int?>("Auth:LoginRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 10);
    options.AddPolicy("login", http =>
    {
        // Each key returned by ResolveLoginRateLimitPartition gets its own one-minute window. With
        // QueueLimit 0 the request after the limit is rejected at once instead of waiting.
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

    var clientPairPermitLimit = builder.Configuration.GetValue<int?>("ClientMode:PairRateLimit")
        ?? (builder.Environment.IsEnvironment("Testing") ? 100000 : 10);
    // This uses the same partition key as "login" but a separate policy, so the counters are
    // independent. One key may make 10 logins and 10 pair attempts in the same minute.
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

    // No configuration key exists here, so only the environment chooses the limit.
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

    // Reads allow 120 per minute and writes 20, both overridable from QrMenu settings.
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
    // 240 per minute averages four version checks per second for each partition.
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

    // This limit is fixed by environment and cannot be set from configuration.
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

builder.Services.AddCors(options =>
{
    // Exposed headers are readable by browser scripts. Retry-After is listed so a client can read
    // the back-off from a 429. Preflight results may be cached by the browser for two hours.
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
    // This body-size cap is 64 × 1024 × 1024 = 67,108,864 bytes and applies to every listener
    // below.
    options.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
    // Each LAN listener binds all interfaces over HTTPS. A port is opened only when its
    // certificate loaded, and a null certificate leaves the port closed.
    if (waiterTlsCert is not null)
    {
        options.Listen(IPAddress.Any, waiterLanPort, listen => listen.UseHttps(waiterTlsCert));
    }

    if (fieldSalesTlsCert is not null)
    {
        options.Listen(IPAddress.Any, fieldSalesLanPort, listen => listen.UseHttps(fieldSalesTlsCert));
    }

    if (clientTlsCert is not null)
    {
        options.Listen(IPAddress.Any, clientListenerPort, listen => listen.UseHttps(clientTlsCert));
    }

    // The cloud link listens on loopback only, so it is never reachable from the LAN.
    if (cloudLinkOptions.Enabled)
    {
        options.ListenLocalhost(cloudLinkOptions.Port);
    }
});
builder.Services.AddSingleton<Drabeno.LocalCore.Infrastructure.IBackupService>(sp => new PostgresBackupService(
    connectionString,
    appDataPaths,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PostgresBackupService>>()));
// The runner takes the backup service from the container, so it shares the singleton registered
// just above.
builder.Services.AddSingleton<IMigrationRunner>(sp => new MigrationRunner(
    dbFactory,
    dialect,
    sp.GetRequiredService<IBackupService>(),
    migrationsRoot,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<MigrationRunner>>()));
// A missing assembly version becomes 0.0. Server provisioning defaults to enabled when the setting
// is absent.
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
builder.Services.AddSingleton(sp => new DatabaseLinkMonitor(
    DatabaseEndpoint.FromConnectionString(provider, connectionString),
    sp.GetRequiredService<INetworkProbe>(),
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DatabaseLinkMonitor>>()));
builder.Services.AddSingleton(sp => new NetworkOutageLog(
        appDataPaths.DiagnosticsDirectory,
        sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton(sp => new Drabeno.LocalCore.Infrastructure.Logging.LifecycleMarker(
    Path.Combine(appDataPaths.DataDirectory, "lifecycle.json"),
    sp.GetRequiredService<TimeProvider>()));
builder.Services.AddSingleton<IInstallationIdentityService>(sp => new InstallationIdentityService(
    dbFactory,
    dialect,
    sp.GetRequiredService<TimeProvider>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<InstallationIdentityService>>(),
    provider,
    sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()));
builder.Services.AddHttpClient<HttpLicenseProvider>(client =>
{
    var options = HttpLicenseProviderOptions.FromConfiguration(builder.Configuration);
    // The timeout is read from configuration when the typed client is created.
    client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
});
// The Http provider is used only outside Development. In Development the mock is always returned,
// even when Provider is "Http".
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

// This keeps the same rule as the license provider above, so updates are reported to the same
// HttpLicenseProvider singleton. Otherwise the null reporter discards them.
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
builder.Services.AddHttpClient<ILoyaltyAuthorityClient, LoyaltyAuthorityClient>(client =>
{
    var loyaltyOptions = LoyaltyOptions.FromConfiguration(builder.Configuration);
    // HttpClient.Timeout rejects zero and negative spans, so the configured value is clamped to at
    // least one second; 0 or -5 becomes 1 s.
    client.Timeout = TimeSpan.FromSeconds(Math.Max(1, loyaltyOptions.TimeoutSeconds));
});
    builder.Services.AddSingleton<IReceiptSettingsService, ReceiptSettingsService>();
builder.Services.AddSingleton<ISyncAgentService, SyncAgentService>();
builder.Services.AddSingleton<ISyncAuthorityClient, SyncAuthorityClient>();
builder.Services.AddSingleton<ISyncOutboxNotifier, SyncOutboxNotifier>();
builder.Services.AddHostedService<SyncBackgroundWorker>();
builder.Services.AddSingleton<Drabeno.Drivers.ReceiptPrinter.EscPos.IReceiptPrinterManager, Drabeno.LocalCore.Hardware.ReceiptPrinterService>();
builder.Services.AddSingleton<IReceiptTemplateRenderer, EscPosReceiptBuilder>();
// Printing services are registered only here. Consumers that use GetService receive null when the
// drivers are absent.
if (usbPrintDriversAvailable)
{
    builder.Services.AddSingleton<IPrintJobDispatcher, DrabenoLocalCore.Printing.WindowsRawPrintService>();
    builder.Services.AddSingleton<Drabeno.LocalCore.Receipts.IReceiptPrintDispatcher>(sp =>
        new LocalReceiptPrintDispatcher(
            sp.GetRequiredService<Drabeno.Drivers.ReceiptPrinter.EscPos.IReceiptPrinterManager>(),
            sp.GetRequiredService<IPrintJobDispatcher>(),
            sp.GetRequiredService<Drabeno.LocalCore.Data.IDbConnectionFactory>(),
            sp.GetRequiredService<IAppDataPaths>()));
    builder.Services.AddSingleton<Drabeno.LocalCore.Receipts.ICashTillDrawerService>(sp =>
        new CashTillDrawerService(
            sp.GetRequiredService<Drabeno.Drivers.ReceiptPrinter.EscPos.IReceiptPrinterManager>()));
    builder.Services.AddSingleton<Drabeno.LocalCore.Inventory.IDailyStockReportPrintService>(sp =>
        new DailyStockReportPrintService(
            sp.GetRequiredService<Drabeno.Drivers.ReceiptPrinter.EscPos.IReceiptPrinterManager>(),
            sp.GetRequiredService<Drabeno.LocalCore.Data.IDbConnectionFactory>(),
            sp.GetRequiredService<IAppDataPaths>(),
            sp.GetRequiredService<IPrintJobDispatcher>()));
}
// Hosted services start in registration order and stop in reverse order. Dependencies resolved
// with GetService may be null and must stay optional in the constructor.
builder.Services.AddHostedService(sp => new StartupReadinessHostedService(
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<StartupReadinessHostedService>>(),
    sp.GetRequiredService<IAppDataPaths>(),
    sp.GetRequiredService<ClientModeService>(),
    sp.GetRequiredService<IInstallationIdentityService>(),
    sp.GetService<Drabeno.LocalCore.Licensing.ILicenseProvider>(),
    sp.GetService<Drabeno.LocalCore.Licensing.IUpdateOutcomeReporter>(),
    sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
    sp.GetRequiredService<Drabeno.Drivers.ReceiptPrinter.EscPos.IReceiptPrinterManager>(),
    sp.GetService<IOptions<WaitingListWaiterSourcingOptions>>(),
    sp.GetService<Drabeno.LocalCore.Infrastructure.DatabaseLinkMonitor>()));
builder.Services.AddHostedService(sp =>
    new StartupBackupHostedService(
        sp.GetRequiredService<IBackupService>(),
        sp.GetRequiredService<IRestaurantCommandBus>(),
        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<StartupBackupHostedService>>()));
builder.Services.AddHostedService(sp =>
    new StartupEntrypointCleanupHostedService(
        sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<StartupEntrypointCleanupHostedService>>(),
        sp.GetRequiredService<IAppDataPaths>()));
// This is registered as a singleton first so the hosted service below is that same instance, and
// other code can inject the object the host runs.
builder.Services.AddSingleton<Drabeno.LocalCore.Infrastructure.Logging.LifecycleMarkerHostedService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<Drabeno.LocalCore.Infrastructure.Logging.LifecycleMarkerHostedService>());
builder.Services.AddHostedService(sp => new ClientModeService(
    sp.GetRequiredService<IAppDataPaths>(),
    sp.GetRequiredService<IDbConnectionFactory>(),
    sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
    sp.GetRequiredService<IHostApplicationLifetime>(),
    sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>(),
    sp.GetRequiredService<ICashierSessionGuard>(),
    sp.GetRequiredService<SyncAgentService>(),
    sp.GetRequiredService<IReceiptSettingsService>(),
    sp.GetService<IUsbPrinterAutoConnectService>(),
    sp.GetRequiredService<Microsoft.Extensions.Diagnostics.HealthChecks.HealthCheckService>(),
    sp.GetRequiredService<ILogger<ClientModeService>>()));
builder.Services.AddHostedService(sp => new NetworkOutageMonitorHostedService(
    sp.GetRequiredService<DatabaseLinkMonitor>(),
    sp.GetRequiredService<NetworkOutageLog>(),
    sp.GetRequiredService<ILogger<NetworkOutageMonitorHostedService>>()));
builder.Services.AddHostedService(sp => new FocusManagerHostedService(
    sp.GetRequiredService<FiscalPrintQueueService>(),
    sp.GetRequiredService<ClientModeService>(),
    sp.GetRequiredService<ILogger<FocusManagerHostedService>>()));
builder.Services.AddHostedService<CloudLinkHostedService>();
builder.Services.AddHostedService<ShiftAutoCloseHostedService>();
builder.Services.AddHostedService<KitchenPrintAutoRetryHostedService>();
builder.Services.AddHostedService<TimelineAlertHostedService>();
builder.Services.AddHostedService<SupplierImportHostedService>();
builder.Services.AddHostedService<PosCatalogAlertsHostedService>();

// No service registrations can be added after Build.
var app = builder.Build();

// Operator: ENABLE_SWAGGER=true for /swagger. Never enable on untrusted networks.
var enableSwagger = app.Environment.IsDevelopment()
    || string.Equals(app.Configuration["ENABLE_SWAGGER"], "true", StringComparison.OrdinalIgnoreCase);
if (enableSwagger)
{
    app.MapOpenApi("/openapi/v1.json");
    app.UseSwaggerUI(options =>
    {
        options.SwaggerEndpoint("/openapi/v1.json", "Drabeno_Patron LocalCore API");
    });
}

// Boot invariant — the field-sales phone surface is a SEPARATE tablet at its
// own LAN origin:port, NOT a surface of this host. Rehydrate the deployment's
// OWN declared Client Origin Policy (persisted binding + CORS allow-list —
// never code memory, never another install's origin) and state it loudly so
// the deployment is auditable from the log alone.
await FieldSalesSurface.BootInitializeOriginPolicyAsync(
    app.Services,
    app.Configuration,
    waiterLanPort,
    app.Services.GetRequiredService<ILoggerFactory>());

// This block covers pipeline setup, migrations and start.
try
{
    // In Development, HTML and SPA shell routes are served with no caching. An empty path is the
    // site root.
    if (app.Environment.IsDevelopment())
    {
        app.UseStaticFiles(new StaticFileOptions
        {
            RequestPath = string.Empty,
            OnPrepareResponse = ctx =>
            {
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
        app.UseStaticFiles();
    }

    // CORS runs ahead of routing and authentication, so the pos policy covers every request,
    // including preflights.
    app.UseCors("pos");

    // Correlation: echo / mint X-Request-Id so an app→LocalCore fault can be
    // traced across the LAN. Guest-facing assets (SSR-rendered storefront,
    // menu artwork, assets.version.json) must stay cache-neutral so iPhone
    // pull-to-refresh always loads the current bundle and no guest HTML gets
    // pinned by a stale image cache. SPA shells (owner cashier waiter
    // printer-pairing)
    // also opt out of HTML caching so a rebuilt WinForms WebView2 reopen never
    // keeps an old bundle URL cached after an update.
    app.Use(async (ctx, next) =>
    {
        // A missing header is passed on as an empty string.
        var caller = ctx.Request.Headers.TryGetValue("X-Request-Id", out var v) ? v.ToString() : "";
        var id = Drabeno.LocalCore.Infrastructure.RequestId.Resolve(caller);
        // The header is set before next() because response headers cannot change once the body has
        // started.
        ctx.Response.Headers["X-Request-Id"] = id;
        var rel = (ctx.Request.Path.Value ?? string.Empty).TrimStart('/');
        // SPA shells and the web contract are never stored, so a reopened view after an update
        // fetches the current bundle.
        if (rel.Equals(Drabeno.LocalCore.Hardware.ClientModeService.WebContractPath, StringComparison.OrdinalIgnoreCase)
            || rel.Equals("owner", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("cashier", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("cameriere", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("cameriere-tailscale", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("waiter", StringComparison.OrdinalIgnoreCase)
        || rel.Equals("promoter", StringComparison.OrdinalIgnoreCase)
        || rel.Equals("fiscal-help", StringComparison.OrdinalIgnoreCase)
        || rel.Equals("status", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("printer-pairing", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("callerid-setup", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("waiting-list", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
            ctx.Response.Headers.Pragma = "no-cache";
            ctx.Response.Headers.Expires = "0";
        }
        else if (HttpMethods.IsGet(ctx.Request.Method)
            || HttpMethods.IsHead(ctx.Request.Method))
        {
            var isGuestAsset = rel.StartsWith("Eat/", StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)
                || rel.Equals("assets.version.json", StringComparison.OrdinalIgnoreCase);
            if (isGuestAsset)
            {
                // "no-cache" still allows storing but forces revalidation, unlike the no-store
                // used for shells.
                ctx.Response.Headers.CacheControl = "no-cache";
            }
        }
        await next();
    });
    app.MapControllers();
    app.UseRouting();
    // Authentication runs before the access middleware so it sees the resolved user, and
    // authorization runs after it.
    app.UseAuthentication();
    // Access control is configured once from settings before its middleware joins the pipeline.
    Drabeno.LocalCore.Authorization.ApiAccessControl.Configure(app.Configuration);
    app.UseMiddleware<Drabeno.LocalCore.Authorization.ApiAccessMiddleware>();
    app.UseAuthorization();

    var startupLog = app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Program>>();
    startupLog.LogInformation("LocalCore static content root: {Root}", Path.Combine(AppContext.BaseDirectory, "wwwroot"));
    // The fallback URL is used only for this log line.
    startupLog.LogInformation("LAN base URL (other devices): {Url}", app.Configuration["LocalCore:LanBaseUrl"] ?? "http://0.0.0.0:5181");

    // ------------------------------------------------------------------
    // Migration pipeline.
    // ------------------------------------------------------------------
    var migrations = Path.Combine(AppContext.BaseDirectory, "Migrations");
    // The provisioning policy is checked before any migration runs.
    Drabeno.MigrationProvisioningPolicy.EnsureCanApply(builder.Configuration, startupLog);
    var runner = app.Services.GetRequiredService<Drabeno.LocalCore.Infrastructure.IMigrationRunner>();
    // Migrations run after the pipeline is built but before Start, so no request is served against
    // an unmigrated schema.
    foreach (var migration in await runner.ApplyPendingAsync())
    {
        // A failing backfill check is logged and skipped. It never stops the remaining migrations
        // or startup.
        try { MemberNumberService.TryBackfillFromNote(migration.Note); }
        catch (Exception ex) { startupLog.LogWarning(ex, "MemberNumberService backfill check failed"); }
    }

    // ------------------------------------------------------------------
    app.Start();
}
catch (Exception ex)
{
    // The failure is logged, then rethrown so the host process ends with the error.
    app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Program>>().LogError(ex, "LocalCore host failed before ready");
    throw;
}
finally
{
    // Buffered Serilog events are flushed on both success and failure.
    await Log.CloseAndFlushAsync();
}
return;
