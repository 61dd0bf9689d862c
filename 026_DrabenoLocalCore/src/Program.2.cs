/*
 * Top-level startup for the local core host. It prepares the app-data folders, then registers
 * authentication, fixed-window rate limiting, controllers and the service graph: data
 * repositories, catalog, sales, reporting, licensing, security, cloud sync, device adapters and
 * the LAN message transport. It then builds the app and, inside a scope, backfills device runtime
 * metadata, swallowing failures. Next it installs a middleware that gates waiter-LAN requests by
 * port, session, branch claim and stored capability, and maps controllers. Later steps start
 * Postgres provisioning in the background, top up seed data, report category depth and write a
 * banner with the detected topology.
 */
using System.Data;
using System.Security.Cryptography.X509Certificates;
using System.Threading.RateLimiting;
using Drabeno.DeviceSdk.Events;
using Drabeno.DeviceSdk.Hosting;
using Drabeno.Patron.Shared;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CallerId.Devices;
using Drabeno.LocalCore.CallerId.Devices.Stub;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Customer;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Data.Reader;
using Drabeno.LocalCore.Data.Setup;
using Drabeno.LocalCore.Data.TransactionScripts;
using Drabeno.LocalCore.Data.Writer;
using Drabeno.LocalCore.Drivers.Identity;
using Drabeno.LocalCore.Drivers.LabelPrinter;
using Drabeno.LocalCore.Drivers.ReceiptPrinter;
using Drabeno.LocalCore.Drivers.Scale;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using System.Net;
using Serilog;
using Drabeno.LocalCore.Idempotency;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Infrastructure.Logging;
using Drabeno.LocalCore.Infrastructure.Logging.Serilog;
using Drabeno.LocalCore.Infrastructure.Performance;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Reports;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Handheld;
using Drabeno.LocalCore.Hubs;
using Drabeno.LocalCore.Hardware;
using Drabeno.LocalCore.Hardware.Executors;
using Drabeno.LocalCore.Hardware.Outbox;
using Drabeno.LocalCore.Labels;
using Drabeno.LocalCore.Security;
using Drabeno.LocalCore.Importer;
using Drabeno.LocalCore.Service;
using Drabeno.LocalCore.Settings;
using Drabeno.LocalCore.Sales;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Security.Abstractions;
using Drabeno.LocalCore.Security.Abstractions.Models;
using Drabeno.LocalCore.Security.Api;
using Drabeno.LocalCore.Security.Outbox;
using Drabeno.LocalCore.Security.Pull;
using Drabeno.LocalCore.Security.Push;
using Drabeno.LocalCore.Security.Repair;
using Drabeno.LocalCore.Security.Sync;
using Drabeno.LocalCore.Security.Webhooks;
using Drabeno.LocalCore.FieldSales;
using Drabeno.LocalCore.Sales.Documents;
using Drabeno.LocalCore.Sales.Execution;
using Drabeno.LocalCore.Reports.Definitions;

// Only the exact value "1" turns remote install on; "true", "yes" or any other value leaves the
// remote device routes unmapped after Build.
var isRemoteInstall = Environment.GetEnvironmentVariable("DRABENO_REMOTE_INSTALL") == "1";


// EnsureCreated runs here, before any registration. The same appDataPaths instance is registered
// as a singleton further down, so factories that combine RootDirectory, ArchiveDirectory or
// SupportDirectory into file paths all read this one object.
var pathResolver = new WindowsProgramDataAppPathResolver();
IAppDataPaths appDataPaths = new LocalAppDataPaths(pathResolver);
appDataPaths.EnsureCreated();


// Employee authentication (cookie for /staff, bearer token for API/SignalR).
builder.Services.AddStaffAuthentication(builder.Configuration);

// Rate limiting for login endpoints — brute-force protection without external middleware.
builder.Services.AddRateLimiter(options =>
{
    // A rejected lease gets 429. Every policy below sets QueueLimit to 0, so a request over its
    // limit is rejected at once instead of waiting for the next window.
    options.RejectionStatusCode = 429;

    // Masks a login identifier before it is logged. Null or whitespace gives "-". A trimmed value
    // of four characters or fewer gives "****". Longer values keep only their last four
    // characters, so "cashier01" is logged as "****er01".
    static string MaskIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "-";

        var trimmed = value.Trim();
        return trimmed.Length <= 4 ? "****" : "****" + trimmed[^4..];
    }

    // Runs after the 429 status is set and only adds diagnostics: a Retry-After header when the
    // limiter supplies one, and two warnings. The response body is left untouched.
    options.OnRejected = async (ctx, cancellationToken) =>
    {
        var http = ctx.HttpContext;
        var logger = http.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("AuthRateLimit");

        // Retry-After is sent in whole seconds. The int cast truncates, so 42.7 seconds left in
        // the window is sent as "42".
        if (ctx.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter))
            http.Response.Headers.RetryAfter = ((int)retryAfter.TotalSeconds).ToString();

        var pathValue = http.Request.Path.Value ?? "-";
        // Recomputes the login partition key that every policy except client-pair uses, so the log
        // shows which bucket ran out.
        var partition = Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http);
        var userAgent = http.Request.Headers.UserAgent.ToString();
        // Falls back to "?" when the connection reports no remote address.
        var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "?";
        var localPort = http.Connection.LocalPort;
        string? identifierHint = null;
        // Only form posts are sampled for an identifier. JSON or empty bodies leave the hint null,
        // and MaskIdentifier logs a null hint as "-".
        if (http.Request.HasFormContentType)
        {
            try
            {
                // Field names are tried in the order UserName, PhoneNumber, Username, and the
                // first non-blank value wins. A missing field reads as an empty string, so the
                // next name is tried.
                var form = await http.Request.ReadFormAsync(cancellationToken);
                identifierHint = form["UserName"].ToString();
                if (string.IsNullOrWhiteSpace(identifierHint))
                    identifierHint = form["PhoneNumber"].ToString();
                if (string.IsNullOrWhiteSpace(identifierHint))
                    identifierHint = form["Username"].ToString();
            }
            catch
            {
                // Keep the original self-protection behavior even if the body cannot be sampled.
            }
        }

        // The first warning carries a round-trip timestamp in local time. The second carries the
        // partition, masked user, remote address, local port and user agent.
        logger.LogWarning("AUTH RATE LIMIT 429 path={Path} at={At:O}", pathValue, DateTimeOffset.Now);
        logger.LogWarning("AUTH RATE LIMIT 429 -> path={Path}, partition={Partition}, user={User}, remoteIp={RemoteIp}, localPort={LocalPort}, ua={UserAgent}",
            pathValue,
            partition,
            MaskIdentifier(identifierHint),
            remoteIp,
            localPort,
            userAgent);
    };

    // Permits per one-minute fixed window for each named policy, counted per partition key. For
    // example, with loginPermitLimit at 3, a fourth login from the same partition within that
    // minute is rejected with 429 until the window replenishes.
    int loginPermitLimit = 3;
    int clientPairPermitLimit = 5;
    int refreshPermitLimit = 3;
    int cashierSwitchPermitLimit = 5;
    int qrReadLimit = 120;
    int qrWriteLimit = 30;
    int qrVersionLimit = 60;
    int callerIdPermitLimit = 100;
    // Shared shape for the policies: a one-minute window, no queue, and AutoReplenishment, so the
    // window resets on the limiter's own timer without any manual TryReplenish call.
    static FixedWindowRateLimiterOptions FixedWindowOptions(int permitLimit) => new()
    {
        PermitLimit = permitLimit,
        Window = TimeSpan.FromMinutes(1),
        QueueLimit = 0,
        AutoReplenishment = true
    };
    // The login policy builds its options inline, with the same values
    // FixedWindowOptions(loginPermitLimit) would produce.
    options.AddPolicy("login", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = loginPermitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0,
                AutoReplenishment = true
            }));
    // client-pair is the one policy partitioned by ResolveClientPairRateLimitPartition. Every
    // other policy keys on the login partition.
    options.AddPolicy("client-pair", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveClientPairRateLimitPartition(http),
            _ => FixedWindowOptions(clientPairPermitLimit)));
    options.AddPolicy("refresh", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => FixedWindowOptions(refreshPermitLimit)));
    options.AddPolicy("cashier-switch", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => FixedWindowOptions(cashierSwitchPermitLimit)));
    // The three QR policies share the login partition key but have different limits per minute:
    // 120 reads, 30 writes and 60 version checks.
    options.AddPolicy("qr-read", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => FixedWindowOptions(qrReadLimit)));
    options.AddPolicy("qr-write", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => FixedWindowOptions(qrWriteLimit)));
    options.AddPolicy("qr-version", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => FixedWindowOptions(qrVersionLimit)));
    // Caller-ID requests allow 100 per minute per partition, the highest limit registered here.
    options.AddPolicy("caller-id", http =>
        RateLimitPartition.GetFixedWindowLimiter(
            Drabeno.LocalCore.Restaurant.WaiterSurface.ResolveLoginRateLimitPartition(http),
            _ => FixedWindowOptions(callerIdPermitLimit)));
});

// MVC API (controllers in GateStaffController / PosStaffController)
builder.Services.AddControllers();

// Logging level switch + reversible startup-performance logging policy (singletons early)
builder.Services.AddSingleton<ILogLevelSwitch>(_ => LogLevelSwitch.Instance);
// The factory runs once, at first resolve, and reads the log options from the IConfiguration held
// in the container.
builder.Services.AddSingleton<IApplicationLogOptions>(sp =>
    ApplicationLogOptions.FromConfiguration(sp.GetRequiredService<IConfiguration>()));
// The concrete singleton is registered first. The interface registration forwards to that same
// instance, so consumers of either type share one runtime object. The same pattern is used for the
// I/O runner, the runtime message types, the device runtime, the health coordinator and the LAN
// feeds.
builder.Services.AddSingleton<StartupPerformanceRuntime>();
builder.Services.AddSingleton<IStartupPerformanceRuntime>(sp => sp.GetRequiredService<StartupPerformanceRuntime>());

// Registers the instance created above, whose EnsureCreated has already run.
builder.Services.AddSingleton(appDataPaths);
// This factory is built at first resolve from configuration and the dialect. Under a
// provider-lock error it wraps the guarded dbFactory instead. When the raw factory lacks the
// runtime-aware interface, it is wrapped.
builder.Services.AddSingleton<IServiceRuntimeAwareConnectionFactory>(sp =>
{
    if (providerLockError != null)
        return new ServiceRuntimeAwareDbConnectionFactory(dbFactory);
    var raw = DatabaseProviderFactory.Create(
        sp.GetRequiredService<SqlDialect>(),
        sp.GetRequiredService<IConfiguration>(),
        appDataPaths);
    return raw as IServiceRuntimeAwareConnectionFactory
        ?? new ServiceRuntimeAwareDbConnectionFactory(raw);
});
// The unit-of-work factory is a singleton. Most repositories and application services below are
// scoped, so they get fresh instances for each request scope.
builder.Services.AddSingleton<IUnitOfWorkFactory, DapperUnitOfWorkFactory>();
builder.Services.AddScoped<IOperationalReadRepository, DapperOperationalReadRepository>();
builder.Services.AddScoped<IMergeTableRepository, DapperMergeTableRepository>();
builder.Services.AddScoped<ITableOperationRepository, DapperTableOperationRepository>();
builder.Services.AddScoped<IRestaurantTerminalRepository, DapperRestaurantTerminalRepository>();
// ICashierRepository and CashierConfigService are singletons among scoped registrations, so one
// instance of each lives for the whole process.
builder.Services.AddSingleton<ICashierRepository, DapperCashierRepository>();
builder.Services.AddSingleton<CashierConfigService>();
builder.Services.AddScoped<IQrOrderRepository, DapperQrOrderRepository>();
builder.Services.AddScoped<IRestaurantSettingsRepository, DapperRestaurantSettingsRepository>();
builder.Services.AddScoped<IRestaurantSettingsApplicationService, RestaurantSettingsApplicationService>();
builder.Services.AddScoped<IRestaurantMultiDeviceApplicationService, RestaurantMultiDeviceApplicationService>();
builder.Services.AddScoped<IRestaurantSalesMenuApplicationService, RestaurantSalesMenuApplicationService>();
builder.Services.AddSingleton<IBranchScopeResolver, BranchScopeResolver>();
builder.Services.AddScoped<IGroupAdminPinChangeService, GroupAdminPinChangeService>();
builder.Services.AddScoped<ISaleApplicationService, SaleApplicationService>();
builder.Services.AddScoped<ISaleWorkflowService, SaleWorkflowService>();
builder.Services.AddScoped<ISaleOperationRepository, DapperSaleOperationRepository>();
builder.Services.AddScoped<IPaymentApplicationService, PaymentApplicationService>();
builder.Services.AddScoped<IInvoiceApplicationService, InvoiceApplicationService>();
builder.Services.AddScoped<IReturnApplicationService, ReturnApplicationService>();
builder.Services.AddScoped<IWaybillApplicationService, WaybillApplicationService>();
builder.Services.AddScoped<IDeliveryNoteApplicationService, DeliveryNoteApplicationService>();
builder.Services.AddScoped<IDocumentOutboxApplicationService, DocumentOutboxApplicationService>();
builder.Services.AddScoped<ICustomerApplicationService, CustomerApplicationService>();
// One implementation sits behind both the read and the write interface. Each registration creates
// its own instance, so within a scope the read and write repositories are different objects that
// share no fields.
builder.Services.AddScoped<ICustomerReadRepository, DapperCustomerRepository>();
builder.Services.AddScoped<ICustomerWriteRepository, DapperCustomerRepository>();
builder.Services.AddScoped<IPaymentReadRepository, DapperPaymentRepository>();
builder.Services.AddScoped<IPaymentWriteRepository, DapperPaymentRepository>();
builder.Services.AddScoped<IAddressBookReadRepository, DapperAddressBookRepository>();
builder.Services.AddScoped<IAddressBookWriteRepository, DapperAddressBookRepository>();
builder.Services.AddScoped<IFiscalOperationApplicationService, FiscalOperationApplicationService>();
builder.Services.AddScoped<IFieldSalesApplicationService, FieldSalesApplicationService>();
builder.Services.AddScoped<IReportDefinitionApplicationService, ReportDefinitionApplicationService>();
builder.Services.AddSingleton<ISaleRuleEngine, SaleRuleEngine>();
builder.Services.AddScoped<ISaleExecutionService, SaleExecutionService>();

// Catalog module
builder.Services.AddScoped<CatalogApplicationService>();
builder.Services.AddScoped<CatalogFilterService>();
builder.Services.AddScoped<CatalogFilterReadRepository>();
builder.Services.AddScoped<CatalogFilterWriteRepository>();
// DapperCatalogRepository backs most catalog interfaces. Each registration resolves its own scoped
// instance, so two catalog interfaces used in one request are separate objects.
// ICatalogCategoryReadRepository is the one read interface here with its own implementation.
builder.Services.AddScoped<ICatalogWriteRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogCategoryRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogProductCategoryRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogBarcodeRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogMediaRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogVariantRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogStockRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogPricingService, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogSyncService, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogFilterRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogReadRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogCategoryReadRepository, DapperCatalogCategoryReadRepository>();
builder.Services.AddScoped<ICatalogProductCategoryReadRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogBarcodeReadRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogMediaReadRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogVariantReadRepository, DapperCatalogRepository>();
builder.Services.AddScoped<ICatalogUnitReadRepository, DapperCatalogRepository>();
builder.Services.AddSingleton<ICatalogSettingsRepository, DapperCatalogSettingsRepository>();
builder.Services.AddScoped<ICatalogSharingRepository, DapperCatalogSharingRepository>();
// The routing repository is a singleton, while the printing routing service that uses it is
// scoped.
builder.Services.AddSingleton<Drabeno.LocalCore.Catalog.Routing.ICatalogRoutingRepository,
                               Drabeno.LocalCore.Data.Repositories.CatalogRoutingRepository>();
builder.Services.AddScoped<Drabeno.LocalCore.Catalog.Routing.DocumentPrintingRoutingService>();

builder.Services.AddSingleton<Drabeno.LocalCore.DocumentDesign.IDocumentDesignStore,
                              Drabeno.LocalCore.Data.Repositories.DocumentDesignStore>();
builder.Services.AddSingleton<Drabeno.LocalCore.DocumentDesign.IInvoiceDesignPrintService,
                              Drabeno.LocalCore.Data.Repositories.InvoiceDesignPrintService>();
builder.Services.AddSingleton<Drabeno.LocalCore.DocumentDesign.IInvoiceDesignHtmlRenderer,
                              Drabeno.LocalCore.DocumentDesign.Rendering.InvoiceDesignHtmlRenderer>();
builder.Services.AddSingleton<Drabeno.LocalCore.DocumentDesign.ILabelDesignHtmlRenderer,
                              Drabeno.LocalCore.DocumentDesign.Rendering.LabelDesignHtmlRenderer>();
builder.Services.AddSingleton<Drabeno.LocalCore.DocumentDesign.ISliderCatalogDocumentBuilder,
                              Drabeno.LocalCore.Catalog.SliderCatalogDocumentBuilder>();

builder.Services.AddSingleton<Drabeno.LocalCore.RuntimeSync.IRuntimeSyncRepository,
                               Drabeno.LocalCore.Data.Repositories.RuntimeSyncRepository>();

// Export/import modülü (servis-içi: ürün Excel + tenant yedek).
builder.Services.AddSingleton<ICatalogExportService,
                               Drabeno.LocalCore.Data.Repositories.CatalogExportService>();
builder.Services.AddSingleton<ICatalogExportJobStore,
                               Drabeno.LocalCore.Data.Repositories.CatalogExportJobStore>();
builder.Services.AddSingleton<ICatalogExcelExportService,
                               Drabeno.LocalCore.Data.Repositories.CatalogExcelExportService>();
builder.Services.AddSingleton<ICatalogImportService,
                               Drabeno.LocalCore.Data.Repositories.CatalogImportService>();
builder.Services.AddSingleton<ICatalogExcelImportService,
                               Drabeno.LocalCore.Data.Repositories.CatalogExcelImportService>();
builder.Services.AddSingleton<ITenantBackupService,
                               Drabeno.LocalCore.Data.Repositories.TenantBackupService>();
builder.Services.AddSingleton<ITenantSyncImportService,
                               Drabeno.LocalCore.Data.Repositories.TenantSyncImportService>();

builder.Services.AddScoped<ICatalogProductService, DapperCatalogProductService>();

// Built from the startup variables provider, connectionString, dialect and dbFactory rather than
// from configuration.
builder.Services.AddSingleton<IDatabaseHealthService>(_ =>
    new DatabaseHealthService(provider, connectionString, dialect, dbFactory));

builder.Services.AddSingleton<ISecurityCore, SecurityCore>();
// Group crypto files live under ConfigDirectory/group-discovery. The options come through
// IOptions<LocalSecurityOptions>, which is a different registration from the plain
// LocalSecurityOptions singleton registered further down.
builder.Services.AddSingleton<Drabeno.LocalCore.Security.GroupCrypto.IGroupCryptoCore>(sp =>
{
    var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Drabeno.LocalCore.Options.LocalSecurityOptions>>().Value;
    var path = System.IO.Path.Combine(opts.ConfigDirectory, "group-discovery");
    return new Drabeno.LocalCore.Security.GroupCrypto.GroupCryptoCore(new Drabeno.LocalCore.Security.GroupCrypto.AppDataGroupFileSetStore(path));
});
builder.Services.AddSingleton<Drabeno.LocalCore.Security.Discovery.IGroupDiscoveryCore, Drabeno.LocalCore.Security.Discovery.GroupDiscoveryCore>();
builder.Services.AddSingleton<Drabeno.LocalCore.Discovery.IDesktopDiscoveryService,
                             Drabeno.LocalCore.Discovery.DesktopDiscoveryService>();
builder.Services.AddHostedService<Drabeno.LocalCore.Security.Discovery.GroupDiscoveryHostedService>();
builder.Services.AddSingleton<RestaurantSettingsRepository>();
builder.Services.AddSingleton<IProducerIdentityStore, ProducerIdentityStore>();
builder.Services.AddSingleton<CustomerRepository>();
builder.Services.AddSingleton<IAaqSessionStore, AaqSessionStore>();
builder.Services.AddSingleton<AaqSessionService>();
builder.Services.AddSingleton<IAaqApprovalService, AaqApprovalService>();
builder.Services.AddScoped<ISalesPrintingRoutingService, SalesPrintingRoutingService>();
// Named client for the customer restore client. Requests made through it time out after 20
// seconds.
builder.Services.AddHttpClient(nameof(AzureCustomerRestoreClient), client =>
{
    client.Timeout = TimeSpan.FromSeconds(20);
});
builder.Services.AddSingleton<PrintSettings>(_ => new PrintSettings());
builder.Services.AddSingleton<IPrintModeProvider, ConfiguredPrintModeProvider>();
builder.Services.AddSingleton<IPrintQueueService, DapperPrintQueueService>();
builder.Services.AddSingleton<PrintService>();
builder.Services.AddSingleton<PrintJobService>();
builder.Services.AddSingleton<IIdempotencyStore, SqliteIdempotencyStore>();
// The transport is a singleton that holds one HttpClient taken from the factory under the
// CloudSyncTransport name for its whole lifetime.
builder.Services.AddSingleton<ICloudSyncTransport>(sp =>
{
    var httpClientFactory = sp.GetRequiredService<IHttpClientFactory>();
    var http = httpClientFactory.CreateClient(nameof(CloudSyncTransport));
    var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
    return new CloudSyncTransport(http, loggerFactory.CreateLogger<CloudSyncTransport>(), loggerFactory);
});
builder.Services.AddSingleton<CloudSyncService>();
{
    var baseUrlType = "SetSyncBaseUrl";
    builder.Services.AddSingleton<global::Drabeno.LocalCore.CloudSync.Commands.ICommandHandler>(sp =>
        new global::Drabeno.LocalCore.CloudSync.Commands.SetSyncBaseUrlHandler(
            sp.GetRequiredService<global::Drabeno.LocalCore.CloudSync.CloudSyncSettingsStore>(),
            builder.Configuration["CloudSync:AllowedBaseUrlSuffix"],
            sp.GetRequiredService<ILogger<global::Drabeno.LocalCore.CloudSync.Commands.SetSyncBaseUrlHandler>>(),
            baseUrlType));
}
builder.Services.AddSingleton<TerminalLicenseRetryErrorClassifier>();
builder.Services.AddSingleton<TerminalLicenseRetryPolicy>();
builder.Services.AddSingleton<TerminalLicenseActivationRetryClient>();
// The exit-code path is first built as UpdateDirectory, a separator and the file name, then joined
// to RootDirectory. With root R and update directory U on Windows it becomes
// R\U\terminal-license-retry-last-exit.txt. The retry state file sits directly under the same
// root.
builder.Services.AddSingleton<TerminalLicenseRetryScheduler>(sp =>
{
    var exitCodePath = string.Join(
        Path.DirectorySeparatorChar,
        AppDataPathLayout.UpdateDirectory,
        "terminal-license-retry-last-exit.txt");
    return new TerminalLicenseRetryScheduler(
        sp.GetRequiredService<TerminalLicenseRetryPolicy>(),
        sp.GetRequiredService<DatabaseLinkMonitor>(),
        sp.GetRequiredService<TerminalLicenseActivationRetryClient>(),
        sp.GetRequiredService<DiagnosticBundleWriter>(),
        sp.GetRequiredService<TimeProvider>(),
        Path.Combine(sp.GetRequiredService<IAppDataPaths>().RootDirectory, AppDataPathLayout.CloudRetryStateFile),
        Path.Combine(sp.GetRequiredService<IAppDataPaths>().RootDirectory, exitCodePath),
        sp.GetRequiredService<ILoggerFactory>().CreateLogger<TerminalLicenseRetryScheduler>());
});
// Registers IHttpClientFactory, which the named clients and the factories in this file resolve.
builder.Services.AddHttpClient();
// Device SDK options are bound from the application configuration before any device is added.
builder.Services.AddDeviceSdk(options =>
{
    options.BindConfiguration(builder.Configuration);
});

// The normalized mode drives the fiscal adapter selection below. Only the values "External" and
// "Internal" change the outcome.
var fiscalAdapterMode = NormalizeDeviceAdapterMode(builder.Configuration["Devices:Fiscal:AdapterMode"]);

// Positional arguments map configuration onto DeviceSettings, and most missing keys pass null.
// Port and NetPort default to 7791. Host falls back to the FISCAL_IP environment variable and then
// to 127.0.0.1. Several slots are fixed in code: 32000, 0, "Auto" and the null arguments.
builder.Services.AddSingleton<DeviceSettings>(sp =>
{
    var cfg = sp.GetRequiredService<IConfiguration>();

    return new DeviceSettings(
        cfg["Devices:Fiscal:Port"] ?? "7791",
        cfg["Devices:Fiscal:NetPort"] ?? "7791",
        cfg["Devices:Fiscal:Host"] ?? Environment.GetEnvironmentVariable("FISCAL_IP") ?? "127.0.0.1",
        MapBridgeProtocolToLocalCore(cfg["Devices:Fiscal:Protocol"]),
        MapBridgeSideToRole(cfg["Devices:Fiscal:Side"]),
        MapBridgeLineModelToMode(cfg["Devices:Fiscal:Brand"], cfg["Devices:Fiscal:LineModel"]),
        cfg["Devices:Fiscal:Options"] ?? string.Empty,
        32000,
        0,
        cfg["Devices:Fiscal:BridgeBaseUrl"],
        "Auto",
        cfg["Devices:Fiscal:BridgeCashierCode"],
        cfg["Devices:Fiscal:BridgeCashierPassword"],
        cfg["Devices:Fiscal:BridgeDepartment"],
        null,
        cfg["Devices:Fiscal:BinaryPath"],
        cfg["Devices:Fiscal:NonFinancialCommand"],
        cfg["Devices:Fiscal:FinancialCommand"],
        cfg["Devices:Fiscal:CancelCommand"],
        cfg["Devices:Fiscal:StatusCommand"],
        cfg["Devices:Fiscal:WorkingDirectory"],
        cfg["Devices:Fiscal:EfaturaApi"],
        cfg["Devices:Fiscal:SoftwarePath"],
        ParseIntOrNull(cfg["Devices:Fiscal:CategoryCode"]),
        ParseIntOrNull(cfg["Devices:Fiscal:ProductDepartment"]),
        cfg["Devices:Fiscal:BarcodeMode"],
        cfg["Devices:Fiscal:PluNoMode"],
        ParseIntOrNull(cfg["Devices:Fiscal:DepartmentMin"]),
        ParseIntOrNull(cfg["Devices:Fiscal:DepartmentMax"]),
        null,
        null,
        null,
        ParseIntOrNull(cfg["Devices:Fiscal:BridgeTrainingPortMax"]),
        cfg["Devices:Fiscal:DefaultPaymentAddress"] is { } dp && byte.TryParse(dp, out var dpb) ? dpb : (byte)0,
        cfg["Devices:Fiscal:DeviceModel"],
        cfg["Devices:Fiscal:BridgeForceGenericMappings"],
        cfg["Devices:Fiscal:BridgeEmbeddedPosMappings"],
        string.IsNullOrWhiteSpace(cfg["Devices:Fiscal:BridgeEmbeddedOperatorPassword"])
            ? "0000"
            : cfg["Devices:Fiscal:BridgeEmbeddedOperatorPassword"],
        ParseIntOrNull(cfg["Devices:Fiscal:BridgeSignatureReportDate"]));
});

// True only when Brand, LineModel and Interface all match the compared values, ignoring case.
var solusO400Network = string.Equals(builder.Configuration["Devices:Fiscal:Brand"], "Solus", StringComparison.OrdinalIgnoreCase)
    && string.Equals(builder.Configuration["Devices:Fiscal:LineModel"], "B400", StringComparison.OrdinalIgnoreCase)
    && string.Equals(builder.Configuration["Devices:Fiscal:Interface"], "Network", StringComparison.OrdinalIgnoreCase);

// Selection order: the brand, line and interface match forces native first. Otherwise "External"
// forces native, "Internal" forces embedded, and any other mode passes null, which leaves the
// choice to the device SDK. For example, mode "Internal" with Interface "Serial" gives
// ForceEmbedded.
builder.Services
    .AddDevice<IFiscalPrinter>(
        DeviceKind.FiscalPrinter,
        adapterSelectionMode: solusO400Network
            ? DeviceAdapterSelectionMode.ForceNative
            : fiscalAdapterMode == "External" ? DeviceAdapterSelectionMode.ForceNative
            : fiscalAdapterMode == "Internal" ? DeviceAdapterSelectionMode.ForceEmbedded
            : null,
        negotiateDeviceModel: false)
    .WithNative<SelesFiscalPrinterNativeAdapter>(AdapterKind.Network)
    .WithNative<AdapterStubNativeAdapter>(AdapterKind.Serial)
    .WithEmbedded<EmbeddedFiscalPrinterAdapter>();

builder.Services.AddSingleton<IPosDevice, BeyazEftPosDevice>();

builder.Services
    .AddDevice<IPosDevice>(DeviceKind.Pos)
    .WithEmbedded<EmbeddedPosAdapter>();
// Identity reading lists one HID USB adapter, one serial adapter and an embedded fallback. Model
// negotiation is turned off.
builder.Services
    .AddDevice<IIdentityDevice>(DeviceKind.NfcReader, negotiateDeviceModel: false)
    .WithNative<TurkishIdentityCardDevice>(AdapterKind.HidUsb)
    .WithNative<BelgeOkutucuHotplugHost>(AdapterKind.Serial)
    .WithEmbedded<BelgeOkutucuEmbeddedIdentityDevice>();
builder.Services
    .AddDevice<IBarcodeScanner>(DeviceKind.BarcodeScanner, negotiateDeviceModel: false)
    .WithNative<BarcodeScannerDevice>(AdapterKind.HidUsb);

// The concrete runner, receiver and notifier are singletons, and each interface forwards to the
// same instance.
builder.Services.AddSingleton<AsyncIoRunner>();
builder.Services.AddSingleton<IIoRunner>(sp => sp.GetRequiredService<AsyncIoRunner>());
builder.Services.AddSingleton<RuntimeMessageReceiver>();
builder.Services.AddSingleton<IRuntimeMessageReceiver>(sp => sp.GetRequiredService<RuntimeMessageReceiver>());
builder.Services.AddSingleton<RuntimeMessageNotifier>();
builder.Services.AddSingleton<IRuntimeMessageNotifier>(sp => sp.GetRequiredService<RuntimeMessageNotifier>());

// Caller ID uses a single protocol with a default baud rate of 38,400. Its capabilities declare
// caller-ID and status support, with no power, LED or buzzer control.
builder.Services
    .AddDevice<ICallerIdDevice>(DeviceKind.CallerId, negotiateDeviceModel: false)
    .WithProtocol<Drabeno.LocalCore.Ili.Phonebyte.PhonebytePbt01Protocol>(
        deviceModel: "Phonebyte",
        features: CallerIdFeatures.ReadsCallerId,
        defaultBaud: 38_400,
        capabilities: new DeviceCapabilities(
            SupportsCallerId: true,
            SupportsStatus: true,
            SupportsPowerControl: false,
            SupportsLedControl: false,
            SupportsBuzzerControl: false));

// Label scales list five network adapters and one serial adapter. The device SDK picks among them.
builder.Services
    .AddDevice<ILabelScale>(DeviceKind.LabelScale)
    .WithNative<ArobraScaleNativeAdapter>(AdapterKind.Network)
    .WithNative<AcaplusScaleNativeAdapter>(AdapterKind.Network)
    .WithNative<SelesArazuScaleNativeAdapter>(AdapterKind.Network)
    .WithNative<MettlerScaleNativeAdapter>(AdapterKind.Network)
    .WithNative<JadeScaleNativeAdapter>(AdapterKind.Network)
    .WithNative<Scale23NativeAdapter>(AdapterKind.Serial);

builder.Services
    .AddDevice<IReceiptPrinter>(DeviceKind.ReceiptPrinter)
    .WithNative<NetworkEscPosPrinterDevice>(AdapterKind.Network)
    .WithNative<SerialEscPosPrinterDevice>(AdapterKind.Serial);
builder.Services
    .AddDevice<ILabelPrinter>(DeviceKind.LabelPrinter)
    .WithNative<Drabeno.LocalCore.Drivers.LabelPrinter.NiimbotPrinter.NiimbotPrinterDevice>(AdapterKind.Serial);
builder.Services.AddSingleton<IPriceLabelScale, WtpPartnerPriceLabelScale>();
builder.Services.AddSingleton<IDevicePortCatalog, DevicePortCatalogService>();
builder.Services.AddSingleton<ISaleDeviceWorkflowRunner, SaleDeviceWorkflowRunner>();
builder.Services.AddSingleton<ISaleFiscalDocumentService, SaleFiscalDocumentService>();
builder.Services.AddSingleton<ISaleFiscalCloseACutter, Drabeno.LocalCore.Sales.Execution.SaleFiscalCloseACutter>();
builder.Services.AddSingleton<ISalePaymentDeviceCoordinator, SalePaymentDeviceCoordinator>();
builder.Services.AddSingleton<SqlBackedDeviceRuntime>();
builder.Services.AddSingleton<ISqlBackedDeviceRuntime>(sp => sp.GetRequiredService<SqlBackedDeviceRuntime>());
builder.Services.AddSingleton<IDeviceRuntimeController, SqlBackedDeviceRuntimeController>();
builder.Services.AddSingleton<Drabeno.LocalCore.Sales.Reports.ISaleScaleLabelRunner, Drabeno.LocalCore.Sales.Reports.SaleScaleLabelRunner>();
// DRABENO_LOCALCORE_MODE wins. DRABENO_LOCAL_CORE_MODE is read only when the first variable is
// unset (null), not when it is set to an empty value.
var localCoreModeValue = Environment.GetEnvironmentVariable("DRABENO_LOCALCORE_MODE")
    ?? Environment.GetEnvironmentVariable("DRABENO_LOCAL_CORE_MODE");
var localCoreMode = global::Drabeno.LocalCore.Sync.ModeTransitionPolicy.Resolve(localCoreModeValue);
var isLocalCoreProducerMode = localCoreMode == global::Drabeno.LocalCore.Sync.LocalCoreMode.Producer;
// Auto-assembly needs both the configuration flag, which counts as false when absent, and producer
// mode. Setting the flag in any other mode has no effect.
var producerAutoAssemblyEnabled =
    (builder.Configuration.GetValue<bool?>("RuntimeSync:ProducerOutbox:AutoAssemblyDev") ?? false)
    && isLocalCoreProducerMode;
// Logged once at startup when producer mode runs without auto-assembly.
if (isLocalCoreProducerMode && !producerAutoAssemblyEnabled)
    Serilog.Log.Information(
        "LC_RUNTIMESYNC_001: Producer assembly via sunucu kaydı PASİF (sabit-makine / VM akışı)"
      + " — sahte kimlik yazılmaz; dependency emit üretim yolu ayrı ve çalışır.");
builder.Services.AddSingleton<PrintDispatchService>();
builder.Services.AddSingleton<Drabeno.LocalCore.Devices.Setup.DeviceSetupEndpoints>();
builder.Services.AddSingleton<Drabeno.LocalCore.Devices.Setup.DeviceSetupGateway>();
// Diagnostic events are written to a journal file in ArchiveDirectory. The journal is also given
// RootDirectory and SupportDirectory.
builder.Services.AddSingleton<Drabeno.LocalCore.Devices.Diagnostics.IDeviceDiagnosticEventSink>(
    sp =>
    {
        var diagnosticPaths = sp.GetRequiredService<IAppDataPaths>();
        var diagnosticFilePath = Path.Combine(
            diagnosticPaths.ArchiveDirectory,
            DeviceDiagnosticsPaths.EventJournalFileName);
        var diagnosticJournal = new Drabeno.LocalCore.Devices.Diagnostics.Io.FileDeviceDiagnosticEventJournal(
            diagnosticFilePath,
            diagnosticPaths.RootDirectory,
            diagnosticPaths.SupportDirectory);

        return new Drabeno.LocalCore.Devices.Diagnostics.DeviceDiagnosticEventSink(diagnosticJournal);
    });
builder.Services.AddScoped<ReceiptPrintService>();
builder.Services.AddSingleton<IEarsivApiClient, NuclearEarsivApiClient>();
builder.Services.AddScoped<IFiscalDocumentService, FiscalDocumentService>();
builder.Services.AddScoped<IDocumentApplicationService, DocumentApplicationService>();
builder.Services.AddScoped<Drabeno.LocalCore.Service.WaiterTableInstanceCascadeService>();
builder.Services.AddScoped<IIncomingInvoiceApplicationService, IncomingInvoiceApplicationService>();
builder.Services.AddScoped<IIncomingInvoicePresentationService, IncomingInvoicePresentationService>();
builder.Services.AddScoped<IIncomingDocumentOperationCounter, DapperIncomingDocumentOperationCounter>();
builder.Services.AddScoped<IIdentityRepository, DapperIdentityRepository>();
builder.Services.AddScoped<IOperatorIdentityReader, DapperIdentityRepository>();
builder.Services.AddScoped<IOperatorAccessService, OperatorAccessService>();
builder.Services.AddSingleton<IInstallationIdentityService, InstallationIdentityService>();
builder.Services.AddSingleton<ILicensingPublicApiClient, LicensingPublicApiClient>();
builder.Services.AddSingleton<IInstallationHardwareFingerprintProvider, EphemeralHardwareFingerprintProvider>();
// Updates stay off unless Update:Enabled is true. A missing base URL becomes an empty string,
// while the key path and thumbprint stay null.
builder.Services.AddSingleton(sp =>
{
    var configuration = sp.GetRequiredService<IConfiguration>();
    return new UpdateOptions
    {
        Enabled = configuration.GetValue("Update:Enabled", false),
        BaseUrl = configuration["Update:BaseUrl"] ?? string.Empty,
        PublicKeyPemPath = configuration["Update:PublicKeyPemPath"],
        TrustedPublisherThumbprintSha256 = configuration["Update:TrustedPublisherThumbprintSha256"],
    };
});
builder.Services.AddSingleton<LicenseTokenService>();
builder.Services.AddSingleton<ManualUnlockCodeService>();
// Get returns null when the AdminApi section is missing, and a default AdminApiOptions is used in
// that case.
builder.Services.AddSingleton(sp =>
{
    var configuration = sp.GetRequiredService<IConfiguration>();
    return configuration.GetSection("AdminApi").Get<AdminApiOptions>() ?? new AdminApiOptions();
});
builder.Services.AddSingleton<LicensingSurfaceGuard>();
builder.Services.AddScoped<ISalesPaymentOperationRunner, SalesPaymentOperationRunner>();
builder.Services.AddScoped<ISaleFinancialDocumentOperationRunner, SaleFinancialDocumentOperationRunner>();
builder.Services.AddScoped<ISaleUmbrellaOperationRunner, SaleUmbrellaOperationRunner>();
builder.Services.AddScoped<ISaleFieldSalesOperationRunner, SaleFieldSalesOperationRunner>();
builder.Services.AddScoped<ISalesReportApplicationService, SalesReportApplicationService>();
builder.Services.AddScoped<ISalesReportPrintService, SalesReportPrintService>();

// Report jobs are stored under RootDirectory/app-data/sales-report-jobs. The store is a singleton,
// while the job runner is scoped.
builder.Services.AddSingleton<ISalesReportJobStore>(sp =>
{
    var rootDir = sp.GetRequiredService<IAppDataPaths>().RootDirectory;
    return new SalesReportJobStore(Path.Combine(rootDir, "app-data", "sales-report-jobs"));
});
builder.Services.AddScoped<ISalesReportJobRunner, SalesReportJobRunner>();

// Reports module
builder.Services.AddSingleton<IReportingRepository, DapperReportingRepository>();
builder.Services.AddScoped<ReportingApplicationService>();
builder.Services.AddScoped<ReportingExportArtifactService>();
builder.Services.AddScoped<ReportingScheduleService>();
builder.Services.AddScoped<ReportingPrintService>();
builder.Services.AddScoped<ReportingPrintJobService>();

// Restaurant module
builder.Services.AddScoped<ITableRepository, DapperTableRepository>();
builder.Services.AddScoped<ITableApplicationService, TableApplicationService>();

builder.Services.AddScoped<IWaiterTableInstanceApplicationService, WaiterTableInstanceApplicationService>();

// Licensing — background daily sync
builder.Services.AddHostedService<LicenseSyncHostedService>();
builder.Services.AddHostedService<GroupAdminPinSyncHostedService>();
builder.Services.AddHostedService<RestaurantSettingsSyncHostedService>();
builder.Services.AddHostedService<CustomerRestoreHostedService>();
builder.Services.AddHostedService<CustomerCatalogSyncHostedService>();
builder.Services.AddHostedService<Drabeno.LocalCore.Sync.RecoveryCoordinator>();
// This hosted-service registration resolves the singleton above, so the scheduler running in the
// background is the same instance injected elsewhere.
builder.Services.AddHostedService<TerminalLicenseRetryScheduler>(sp => sp.GetRequiredService<TerminalLicenseRetryScheduler>());
builder.Services.AddSingleton<TerminalLocalizationService>();
builder.Services.AddSingleton<StartupAuditWriter>();
builder.Services.AddSingleton<DiagnosticBundleWriter>();
builder.Services.AddSingleton<ReleaseDataDriftDiagnostic>();
// ValidateOnStart makes any validators registered for these options run when the host starts, so
// bad settings stop startup instead of failing on first use.
builder.Services.AddOptions<FiscalPrinterBackgroundWorkerOptions>()
    .Bind(builder.Configuration.GetSection("FiscalPrinterBackgroundWorker"))
    .ValidateOnStart();
builder.Services.AddSingleton<IFiscalPrinterBackgroundRunner, FiscalPrinterBackgroundRunner>();
builder.Services.AddHostedService<FiscalPrinterBackgroundWorker>();
builder.Services.AddSingleton<SqlConnectionHealthCoordinator>();
builder.Services.AddSingleton<ISqlConnectionHealthCoordinator>(
    sp => sp.GetRequiredService<SqlConnectionHealthCoordinator>());
builder.Services.AddSingleton<ProductionLicenseServerProbe>();
builder.Services.AddOptions<LicensingHookWorkerOptions>()
    .Bind(builder.Configuration.GetSection("LicensingHookWorker"))
    .ValidateOnStart();
builder.Services.AddSingleton<ILicensingHookRunner, LicensingHookRunner>();
builder.Services.AddHostedService<LicensingHookWorker>();
builder.Services.AddOptions<LicensingCompactionOptions>()
    .Bind(builder.Configuration.GetSection("LicensingCompaction"))
    .ValidateOnStart();
builder.Services.AddSingleton<OperationalSettingsAuditService>();
builder.Services.AddSingleton<ILicensingCompactionRunner, LicensingCompactionRunner>();
builder.Services.AddHostedService<LicensingCompactionWorker>();

// The factory runs once and returns Bootstrap. The query interface forwards to that object, so
// holders of either type see the same policy. The startup policy below follows the same pattern.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Licensing.DeploymentPolicy>(_ =>
    global::Drabeno.LocalCore.Licensing.DeploymentPolicy.Bootstrap);
builder.Services.AddSingleton<global::Drabeno.LocalCore.Licensing.IDeploymentPolicyQuery>(
    sp => sp.GetRequiredService<global::Drabeno.LocalCore.Licensing.DeploymentPolicy>());

builder.Services.AddSingleton<global::Drabeno.LocalCore.Licensing.LicensingStartupPolicy>(_ =>
    global::Drabeno.LocalCore.Licensing.LicensingStartupPolicy.Bootstrap);
builder.Services.AddSingleton<global::Drabeno.LocalCore.Licensing.ILicensingStartupPolicyQuery>(
    sp => sp.GetRequiredService<global::Drabeno.LocalCore.Licensing.LicensingStartupPolicy>());
builder.Services.AddSingleton<global::Drabeno.LocalCore.Licensing.LicensingScopeEvaluator>();
builder.Services.AddHostedService<global::Drabeno.LocalCore.Licensing.LicensingStartupHostedService>();

builder.Services.AddSingleton<
    global::Drabeno.LocalCore.Integrations.IntegrationModuleSettingsStore,
    global::Drabeno.LocalCore.Integrations.IntegrationModuleSettingsStore>();
builder.Services.AddSingleton<global::Drabeno.LocalCore.Integrations.IntegrationServiceSettingsStore>();
builder.Services.AddHttpClient(nameof(global::Drabeno.LocalCore.Integrations.IntegrationPushHttpClient));
// The push client gets its HttpClient from the factory under the IntegrationPushHttpClient name,
// which is registered just above.
builder.Services.AddSingleton<global::Drabeno.LocalCore.Integrations.IIntegrationPushClient>(sp =>
{
    var factory = sp.GetRequiredService<IHttpClientFactory>();
    var http = factory.CreateClient(nameof(global::Drabeno.LocalCore.Integrations.IntegrationPushHttpClient));
    var loggers = sp.GetRequiredService<ILoggerFactory>();
    return new global::Drabeno.LocalCore.Integrations.IntegrationPushHttpClient(
        http,
        loggers.CreateLogger<global::Drabeno.LocalCore.Integrations.IntegrationPushHttpClient>());
});

// Machine binding state is kept in SupportDirectory.
builder.Services.AddSingleton(sp =>
{
    var paths = sp.GetRequiredService<IAppDataPaths>();
    return new MachineBindingOptions
    {
        StateDirectory = paths.SupportDirectory
    };
});

builder.Services.AddSingleton(sp =>
{
    var cfg = sp.GetRequiredService<IConfiguration>();
    return ServiceTokenGuardOptions.FromConfiguration(cfg, fallbackToEnvironment: true);
});
// Security options are built from configuration together with the host's content root path.
builder.Services.AddSingleton(sp =>
{
    var configuration = sp.GetRequiredService<IConfiguration>();
    var env = sp.GetRequiredService<IHostEnvironment>();
    return LocalSecurityOptions.FromConfiguration(configuration, env.ContentRootPath);
});
// ApiRegistrationOptions is derived from LocalSecurityOptions and wrapped with Options.Create, so
// it is a fixed snapshot rather than a monitored option. BranchDiscoveryService builds its own
// snapshot the same way.
builder.Services.AddSingleton(sp =>
{
    var opts = sp.GetRequiredService<LocalSecurityOptions>();
    var regOpts = Microsoft.Extensions.Options.Options.Create(ApiRegistrationOptions.FromLocalSecurityOptions(opts));
    return new PrimaryRegistrationService(regOpts, sp.GetRequiredService<ILoggerFactory>());
});
builder.Services.AddSingleton(sp =>
{
    // The HttpClient is resolved straight from the container and is held for the lifetime of this
    // singleton.
    var http = sp.GetRequiredService<HttpClient>();
    var factory = sp.GetRequiredService<ILoggerFactory>();
    return new BranchDiscoveryApiClient(http, factory);
});
// The discovery service is wired to two callbacks. A runtime certificate rejection is passed to
// the SQL health coordinator, and an accepted registration marks the database link as reachable.
builder.Services.AddSingleton<BranchDiscoveryService>(sp =>
{
    var opts = sp.GetRequiredService<LocalSecurityOptions>();
    var regOpts = Microsoft.Extensions.Options.Options.Create(ApiRegistrationOptions.FromLocalSecurityOptions(opts));
    var regSvc = sp.GetRequiredService<PrimaryRegistrationService>();
    var disc = sp.GetRequiredService<BranchDiscoveryApiClient>();
    var trust = sp.GetRequiredService<IBranchTrustCache>();
    var sessions = sp.GetRequiredService<IMobileSessionStore>();
    var factory = sp.GetRequiredService<ILoggerFactory>();
    var coordinator = sp.GetRequiredService<SqlConnectionHealthCoordinator>();
    var monitor = sp.GetRequiredService<DatabaseLinkMonitor>();
    return new BranchDiscoveryService(
        opts,
        regOpts,
        regSvc,
        disc,
        trust,
        sessions,
        factory,
        onRuntimeRejectionDetected: coordinator.HandleRuntimeCertificateRejectionAsync,
        onRegistrationAccepted: monitor.MarkReachable);
});
// The hosted service resolves the same singleton, so the background discovery loop and its
// injected users share state.
builder.Services.AddHostedService(sp => sp.GetRequiredService<BranchDiscoveryService>());
// The empty name is the default client name, so these settings apply to clients created without a
// name: 10 seconds to connect and 30 seconds per request.
builder.Services.AddHttpClient(string.Empty)
    .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10)
    })
    .ConfigureHttpClient(http =>
    {
        http.Timeout = TimeSpan.FromSeconds(30);
    });

// These stores are registered after the discovery factory that uses them. That works because
// factories run only when services are resolved, after Build.
builder.Services.AddSingleton<IMobileSessionStore, MobileSessionStore>();
builder.Services.AddSingleton<IBranchTrustCache, FileBranchTrustCache>();

builder.Services.AddSingleton<IBranchDepartmentCache, BranchDepartmentCache>();
builder.Services.AddScoped<IDepartmentApplicationService, DepartmentApplicationService>();

builder.Services.AddScoped<IReceiptLineAutofillService, ReceiptLineAutofillService>();

builder.Services.AddSingleton<IIliAnswerReceiveCoordinator, IliAnswerReceiveCoordinator>();
// The publisher is the coordinator cast to a second interface. If the registered coordinator did
// not implement it, this resolve would throw InvalidCastException.
builder.Services.AddSingleton<IIliAnswerReceiverPublisher>(sp =>
    (IIliAnswerReceiverPublisher)sp.GetRequiredService<IIliAnswerReceiveCoordinator>());
builder.Services.AddSingleton<Drabeno.LocalCore.Hardware.ReceiveWaitRecoveryMonitor>();
builder.Services.AddSingleton<Drabeno.LocalCore.Hardware.IReceiveWaitRecoveryMonitor>(
    sp => sp.GetRequiredService<Drabeno.LocalCore.Hardware.ReceiveWaitRecoveryMonitor>());

builder.Services.AddSingleton(sp =>
    Drabeno.LocalCore.Hardware.Notifications.ServiceDeliveryGate.CreateDefault(
        sp.GetRequiredService<ILoggerFactory>()));

// The registry receives four boot protocols in this order: caller ID, scale, receipt printer and
// fiscal.
builder.Services.AddSingleton<IIliBootProtocolRegistry>(_ => new IliBootProtocolRegistry(
    new IIliBootProtocol[]
{
    new Drabeno.LocalCore.Devices.CallerId.IliCallerIdBootProtocol(),
    new Drabeno.LocalCore.Devices.Scale.IliScaleBootProtocol(),
    new Drabeno.LocalCore.Devices.ReceiptPrinter.IliReceiptPrinterBootProtocol(),
    new Drabeno.LocalCore.Devices.Fiscal.IliFiscalBootProtocol()
}));

builder.Services.AddSingleton<IliLanBeaconHub>();
builder.Services.AddSingleton<IIliLanBeaconFeed>(sp => sp.GetRequiredService<IliLanBeaconHub>());
builder.Services.AddHostedService<IliLanBeaconHost>();
builder.Services.AddSingleton<RuntimeSessionRegistry>();
builder.Services.AddSingleton<IRuntimeSessionQuery>(sp => sp.GetRequiredService<RuntimeSessionRegistry>());
builder.Services.AddSingleton<IliLanDeviceFeed>();
builder.Services.AddSingleton<IIliLanDeviceFeed>(sp => sp.GetRequiredService<IliLanDeviceFeed>());
builder.Services.AddSingleton<IliTcpMessageTransport>(sp =>
{
    var c = sp.GetRequiredService<IConfiguration>();
    var h = Drabeno.LocalCore.Devices.Ili.Lan.BranchLanBootOptions.DefaultTransportChallengeHex;
    var sec = Drabeno.LocalCore.Devices.Ili.Lan.BranchLanBootOptions.DefaultTransportSecurity;
    // Returns the first non-blank value among primary and fallback, or the default when both are
    // blank.
    static string PickString(string? primary, string? fallback, string @default)
        => !string.IsNullOrWhiteSpace(primary) ? primary!
            : !string.IsNullOrWhiteSpace(fallback) ? fallback!
            : @default;

    // Returns the first of primary and fallback that parses as an int, or null. Every call here
    // passes a null fallback.
    static int? PickInt(string? primary, string? fallback)
        => int.TryParse(primary, out var a) ? a
            : int.TryParse(fallback, out var b) ? b
            : null;

    // Precedence for both the key and the mode: the Devices:Ili value overrides the built-in
    // default, and ILI_LAN_KEY or ILI_LAN_MODE, when present in configuration, override that
    // result.
    var secHex = PickString(c["Devices:Ili:LanTransportChallengeHex"], null, h);
    var secMode = PickString(c["Devices:Ili:LanTransportSecurity"], null, sec);
    var secEnvHex = PickString(null, c["ILI_LAN_KEY"], secHex);
    var secEnvMode = PickString(null, c["ILI_LAN_MODE"], secMode);
    var rs = c["Devices:Ili:RequireSecureLanHello"];
    // Secure hello is required unless the setting parses as false. A missing value or an
    // unparsable one such as "yes" keeps it true.
    var requireSecure = bool.TryParse(rs, out var rsb) ? rsb : true;
    return new IliTcpMessageTransport(
        PickString(c["PosIli:Lan:BindHost"], null, "0.0.0.0"),
        PickInt(c["PosIli:Lan:BusPort"], null) ?? 7795,
        sp.GetRequiredService<IliLanDeviceFeed>(),
        PickInt(c["PosIli:Lan:MaxFrameBytes"], null) ?? 262144,
        PickInt(c["PosIli:Lan:IoSilenceTimeoutMs"], null) ?? 30000,
        transportSecurity: IliTransportSecurityFactory.Create(secEnvHex, secEnvMode),
        requireSecureHello: requireSecure);
});

builder.Services.AddSingleton<UpdateStateStore>();
builder.Services.AddHostedService<UpdateRestoreHostedService>();

// Registration ends here. Everything after this works on the built app and its root service
// provider.
var app = builder.Build();

if (isRemoteInstall)
{
    app.MapRemoteDeviceRoutes();
}

// Scoped backfill: the four devices are resolved and their implementation type names, with their
// ports or listen address, are written through the device runtime.
using (var scope = app.Services.CreateScope())
{
    var sp = scope.ServiceProvider;
    var setupRuntime = sp.GetRequiredService<ISqlBackedDeviceRuntime>();
    var catalog = sp.GetRequiredService<IDevicePortCatalog>();
    var fiscalPrinter = sp.GetRequiredService<IFiscalPrinter>();
    var paymentDevice = sp.GetRequiredService<IPosDevice>();
    var identityDevice = sp.GetRequiredService<IIdentityDevice>();
    var callerIdDevice = sp.GetRequiredService<ICallerIdDevice>();

    try
    {
        // The steps run in sequence. If one throws, the later ones are skipped, and the earlier
        // ones keep their effect.
        await setupRuntime.ConfigureDoctrineRuntimeAsync(
            DeviceKind.FiscalPrinter,
            fiscalPrinter.GetType().Name,
            catalog.InternalFiscalPrinterPort);
        await setupRuntime.ConfigureDoctrineRuntimeAsync(
            DeviceKind.Pos,
            paymentDevice.GetType().Name,
            catalog.InternalCardPaymentPort);
        await setupRuntime.ConfigureDoctrineRuntimeAsync(
            DeviceKind.NfcReader,
            identityDevice.GetType().Name,
            catalog.InternalIdentityReaderPort);
        // IPAddress.Parse throws a FormatException when CallerIdListenHost is not a literal IP
        // address, such as a host name. That exception lands in the catch below.
        await setupRuntime.ConfigureDoctrineRuntimeAsync(
            DeviceKind.CallerId,
            callerIdDevice.GetType().Name,
            IPAddress.Parse(catalog.CallerIdListenHost));
    }
    catch (Exception ex)
    {
        // Any backfill failure is logged as a warning and startup continues.
        var logger = sp.GetRequiredService<ILogger<Program>>();
        logger.LogWarning(ex, "Doctrine runtime metadata backfill failed; continuing startup.");
    }
}


// Waiter LAN: session-only handheld paths and per-branch waiter write capabilities.
app.Use(async (context, next) =>
{
    if (waiterLanEnabled && context.Connection.LocalPort == waiterLanPort)
    {
        // Marks requests that arrived on the waiter LAN port, so the write check below can
        // recognize them.
        context.Items["WaiterLanOrigin"] = true;
    }
    if (waiterLanEnabled && context.Connection.LocalPort == waiterLanPort)
    {
        var lanPath = context.Request.Path.Value ?? "/";
        // Session-only handheld paths on the LAN port answer 404 when session authorization fails,
        // and processing stops there.
        if (HandheldSurface.IsSessionOnlyApiPath(lanPath)
            && !await HandheldSurface.AuthorizeSessionOnlyAsync(context, lanPath, context.RequestAborted))
        {
            context.Response.StatusCode = 404;
            return;
        }
    }
    // Only write methods from the LAN port go on to the capability check. Reads, and requests on
    // other ports, go straight to the next middleware.
    if (!context.Items.ContainsKey("WaiterLanOrigin") || !IsWriteMethod(context.Request.Method))
    {
        await next();
        return;
    }
    var path = context.Request.Path.Value ?? "/";
    // Only "/restaurant" itself or paths under "/restaurant/" are gated. For example,
    // "/restaurants" passes through.
    if (!path.StartsWith("/restaurant/", StringComparison.OrdinalIgnoreCase)
        && !path.Equals("/restaurant", StringComparison.OrdinalIgnoreCase))
    {
        await next();
        return;
    }
    // Requests without a branch_id claim are not gated here and continue down the pipeline.
    var branchId = context.User.FindFirst("branch_id")?.Value;
    if (branchId == null)
    {
        await next();
        return;
    }
    // Outcome per classification: null leaves allowed false, which gives 403; a core capability is
    // allowed without a database read; any other capability is looked up in the branch settings.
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
            // The capability lookup hits the database on every gated request, using the request's
            // connection factory and dialect.
            var connectionFactory = context.RequestServices.GetRequiredService<IDbConnectionFactory>();
            var sqlDialect = context.RequestServices.GetRequiredService<SqlDialect>();
            var capabilities = await WaiterCapabilityGate.LoadAsync(connectionFactory, sqlDialect, branchId, context.RequestAborted);
            allowed = capabilities.Allows(required.Value);
        }
    }
    if (!allowed)
    {
        // The denial is a 403 with a JSON body: the code WAITER_CAPABILITY_DISABLED and a
        // user-facing message.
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

app.MapControllers();

        // Provisioning runs only for a Postgres provider with no provider-lock error. Task.Run is
        // not awaited, so startup carries on, and the token passed is CancellationToken.None.
        if (providerLockError == null && provider.Equals("Postgres", StringComparison.OrdinalIgnoreCase))
        {
            var pgProvisioning = startupScope.ServiceProvider.GetRequiredService<PgServerProvisioningService>();
            _ = Task.Run(async () =>
            {
                var status = await pgProvisioning.RunAsync(CancellationToken.None);
                // Logs the role, state and pending count, followed by the error, or else the
                // detail, or else an empty string.
                startupLogger.LogInformation(
                    "LC_PGPROV_STATUS: rol={Role} durum={State} bekleyen={Pending} {Detail}",
                    status.Role,
                    status.State,
                    status.PendingCount,
                    status.Error ?? status.Detail ?? "");
            });
        }

        // Seeding is skipped while the database is degraded or provider-locked. The three blocks
        // below each open their own connection, so a failure in one does not stop the others.
        if (!degraded.IsDegraded && providerLockError == null)
        {
            try
            {
                using var seedConn = dbFactory.Create();
                seedConn.Open();
                // Returns the number of rows added. A log line is written only when that number is
                // above zero.
                var templateCount = await SystemLabelTemplateCatalog.EnsureForAllTenantsAsync(seedConn, DateTimeOffset.UtcNow, CancellationToken.None);
                if (templateCount > 0)
                {
                    startupLogger.LogInformation("Eksik sistem etiket şablonları tamamlandı: {Count} satır.", templateCount);
                }
            }
            catch (Exception ex)
            {
                startupLogger.LogWarning(ex, "Sistem etiket şablonu tamamlaması başarısız; açılış sürüyor.");
            }

            try
            {
                using var seedConn = dbFactory.Create();
                seedConn.Open();
                // Returns the number of tenants topped up, logged only when it is above zero.
                var tenantCount = await MiscProductSeed.EnsureForAllTenantsAsync(seedConn, DateTimeOffset.UtcNow, CancellationToken.None);
                if (tenantCount > 0)
                {
                    startupLogger.LogInformation("Eksik muhtelif ürün tamamlandı: {Count} tenant.", tenantCount);
                }
            }
            catch (Exception ex)
            {
                startupLogger.LogWarning(ex, "Muhtelif ürün tamamlaması başarısız; açılış sürüyor.");
            }

            try
            {
                using var seedConn = dbFactory.Create();
                seedConn.Open();
                // Reports only: it counts categories deeper than two levels, logs a warning when
                // there are any, and changes no data.
                var deepCategoryCount = await CatalogEndpointRouteBuilderExtensions.CountCategoriesDeeperThanTwoAsync(seedConn, CancellationToken.None);
                if (deepCategoryCount > 0L)
                {
                    startupLogger.LogWarning("CATEGORY_DEPTH_REPORT count={Count} (2 seviyeyi aşan kategori; veri değiştirilmedi).", deepCategoryCount);
                }
                else
                {
                    startupLogger.LogInformation("CATEGORY_DEPTH_REPORT count=0");
                }
            }
            catch (Exception ex)
            {
                startupLogger.LogWarning(ex, "CATEGORY_DEPTH_REPORT sayımı başarısız; açılış sürüyor.");
            }
        }


        // The role comes from the provider, the connection string and the root directory. The
        // extra out value is discarded.
        var role = PgServerLocator.DetectRole(provider, connectionString, appDataPaths.RootDirectory, out _);
        // Client and Server get their own topology labels. Any other role gets the SQLite label.
        var topology = role switch
        {
            PgServerRole.Client => "ek-kasa(pg-istemci)",
            PgServerRole.Server => "ana-kasa(pg-sunucu)",
            _ => "tek-kasa(sqlite)"
        };
        // The banner is written last, after the seeding and the category report.
        await StartupBanner.WriteAsync(startupScope.ServiceProvider, startupLogger, provider, topology, startupCt);



// Production call sites target the visible root facade; keep extracted slices in
// child files without adding host boundaries.
public partial class Program
{

    private static LocalProducerCompatibility CreateDesktopCompatibility()
    {
        var version = typeof(global::Drabeno.LocalCore.Restaurant.WaiterSurface)
            .Assembly
            .GetName()
            .Version;

        return new LocalProducerCompatibility(
            BundleVersion: version is null
                ? "0.0.0"
                : $"{version.Major}.{version.Minor}.{version.Build}");
    }
}
