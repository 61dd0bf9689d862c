/*
 * Wires the patron module and the services around it into the web application's container in one
 * extension call. It registers secret protection, installation and session services, stock and
 * invoice AI extraction, provisioning, the service auth filter, report renderers, attendance,
 * caller ID, online marketplace and WhatsApp components. Besides registering, it does real work at
 * build time: it creates the data-protection key folder and loads the online hub connection and
 * brand stores from disk, which yields gateway options and a boot state before the container
 * exists. Several IOnlineMarketplaceProvider implementations are added, so consumers resolving the
 * sequence get WhatsApp, then the optional mock, then one hub provider per code, in that order.
 */
using Drabeno.LocalCore.Features.Reports;
using Drabeno.LocalCore.Features.Reports.Export;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Attendance;
using Drabeno.LocalCore.CallerId;
using Drabeno.LocalCore.Catalog;
using Drabeno.LocalCore.Components;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Ordering;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Online.Providers;
using Drabeno.LocalCore.WhatsApp;
using Drabeno.LocalCore.Patron.InvoiceImport;
using Drabeno.LocalCore.Patron.StockAi;
using Drabeno.Patron.Shared;
using Drabeno.Reporting.Export;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.Patron;

public static class PatronServiceRegistration
{
    /// <summary>
    /// Must run before the app is built, because it reads configuration and environment and touches
    /// the file system; appDataPaths supplies the data directory for the key folder and the hub
    /// stores.
    /// </summary>
    public static WebApplicationBuilder AddPatronModule(this WebApplicationBuilder builder, IAppDataPaths appDataPaths)
    {
        builder.Services.AddSingleton<IPatronSecretProtector, PatronSecretProtector>();
        builder.Services.AddSingleton<IPatronSharedSecretProtector, PatronSharedSecretProtector>();
        builder.Services.AddSingleton<IPatronSharedSecretStore, PatronSharedSecretStore>();
        builder.Services.AddSingleton<IPatronTunnelTokenStore, PatronTunnelTokenStore>();
        builder.Services.AddSingleton<IPatronInstallationMetadataStore, PatronInstallationMetadataStore>();
        builder.Services.AddSingleton<IPatronInstallationService, PatronInstallationService>();
        builder.Services.AddSingleton<ITunnelConnectorProbe, CloudflaredServiceProbe>();
        builder.Services.AddSingleton<PatronTunnelReporter>();
        builder.Services.AddHostedService<PatronCompanionServicesManager>();
        builder.Services.AddSingleton<IPatronUserService, PatronUserService>();
        builder.Services.AddSingleton<IPatronSessionService, PatronSessionService>();
        builder.Services.AddSingleton<IPatronAuditService, PatronAuditService>();
        builder.Services.AddSingleton<IPatronIdempotencyService, PatronIdempotencyService>();
        builder.Services.AddSingleton<IPatronDashboardService, PatronDashboardService>();
        // Options objects here are built once from configuration at registration and added as
        // fixed instances, so later configuration changes do not reach them through these
        // registrations.
        builder.Services.AddSingleton(StockAiOptions.FromConfiguration(builder.Configuration));
        builder.Services.AddHttpClient("StockAiOllama");
        builder.Services.AddSingleton<IStockAiChatProvider, OllamaStockAiProvider>();
        builder.Services.AddSingleton<StockAiExtractor>();
        builder.Services.AddSingleton<StockProductMatcher>();
        builder.Services.AddSingleton<PackUnitResolver>();
        builder.Services.AddSingleton<StockPreviewService>();
        builder.Services.AddSingleton<StockAiConversationService>();

        builder.Services.AddSingleton(InvoiceImportOptions.FromConfiguration(builder.Configuration));
        builder.Services.AddHttpClient("InvoiceImportOllama");
        builder.Services.AddSingleton<IInvoiceExtractionLlm, OllamaInvoiceExtractionLlm>();
        builder.Services.AddSingleton<UblXmlInvoiceProvider>();
        builder.Services.AddSingleton<PdfTextInvoiceProvider>();
        builder.Services.AddSingleton<PhotoVisionInvoiceProvider>();
        builder.Services.AddSingleton<InvoiceExtractionRouter>();
        builder.Services.AddSingleton<InvoiceImportService>();
        builder.Services.AddSingleton(PatronProvisioningOptions.FromConfiguration(builder.Configuration));
        builder.Services.AddSingleton<IPatronProvisioningClient, PatronProvisioningClient>();
        // The license provider doubles as the grant source when it implements
        // IProvisioningGrantSource; otherwise NullProvisioningGrantSource.Instance is used. The
        // lookup runs when the source is first resolved, so ILicenseProvider must be registered by
        // then.
        builder.Services.AddSingleton<IProvisioningGrantSource>(sp =>
            sp.GetRequiredService<ILicenseProvider>() as IProvisioningGrantSource
            ?? NullProvisioningGrantSource.Instance);
        builder.Services.AddHttpClient("patron-provisioning", client =>
        {
            // Provisioning calls through this named client give up after 30 seconds instead of
            // HttpClient's default 100.
            client.Timeout = TimeSpan.FromSeconds(30);
        });
        builder.Services.AddSingleton<PatronServiceAuthFilter>();
        builder.Services.AddSingleton<IReportExcelRenderer, ClosedXmlReportExcelRenderer>();
        builder.Services.AddSingleton<IReportWordRenderer, OpenXmlReportWordRenderer>();
        builder.Services.AddSingleton<IReportTableExcelRenderer, ClosedXmlTableExportRenderer>();
        builder.Services.AddSingleton<IReportTablePdfRenderer, QuestPdfTableExportRenderer>();
        builder.Services.AddSingleton<IReportTableWordRenderer, OpenXmlTableWordRenderer>();
        builder.Services.AddSingleton<ICariStatementPdfRenderer, QuestPdfCariStatementRenderer>();
        // The factory reads ReportsOptions from the captured builder configuration when the
        // limiter is first resolved, not when this line runs.
        builder.Services.AddSingleton(sp => new ReportExportConcurrencyLimiter(
            ReportsOptions.FromConfiguration(builder.Configuration)));

        // The key folder is created eagerly under the data directory, and PersistKeysToFileSystem
        // keeps the data-protection key ring there so protected values can still be read after a
        // restart.
        var keysPath = Path.Combine(appDataPaths.DataDirectory, "Keys");
        Directory.CreateDirectory(keysPath);
        builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(keysPath));
        builder.Services.AddSingleton<IAttendancePinProtector, AttendancePinProtector>();
        builder.Services.AddSingleton<AttendanceService>();

        builder.Services.AddSingleton<CallerIdEventBus>();
        builder.Services.AddSingleton<CallerIdDeviceRepository>();
        builder.Services.AddSingleton<CallerIdDeviceHealthStore>();
        builder.Services.AddSingleton<CallerIdCustomerResolver>();
        builder.Services.AddSingleton<CallerIdService>();

        builder.Services.AddSingleton<OnlineMarketplaceRepository>();
        builder.Services.AddSingleton<OnlineOrderEventBus>();
        builder.Services.AddSingleton<OnlineQueueSignal>();
        builder.Services.AddSingleton<RestaurantOrderBridge>();
        builder.Services.AddSingleton<ProviderRegistry>();
        builder.Services.AddSingleton<OnlineUnmappedStockService>();
        builder.Services.AddSingleton<OnlineMarketplaceService>();
        builder.Services.AddSingleton<OnlineItemsChangeService>();
        builder.Services.AddSingleton<ProductSoldOutService>();
        builder.Services.AddSingleton<ProductAliasStore>();
        builder.Services.AddSingleton<CartQuoteService>();
        builder.Services.AddSingleton<WhatsAppStore>();
        builder.Services.AddSingleton<WhatsAppOrderNotifier>();
        builder.Services.AddSingleton<ConversationEngine>();
        builder.Services.AddSingleton<IOnlineMarketplaceProvider, WhatsAppMarketplaceProvider>();
        builder.Services.AddSingleton<WhatsAppSidecarState>();
        builder.Services.AddSingleton<WhatsAppSidecarKeyStore>();
        builder.Services.AddSingleton<WhatsAppBridge>();
        builder.Services.AddSingleton<IWhatsAppSidecarLauncher, WhatsAppSidecarProcessLauncher>();
        builder.Services.AddHostedService<WhatsAppSidecarSupervisor>();
        // Component downloads through this named client may run up to 15 minutes.
        builder.Services.AddHttpClient("wa-component", c => c.Timeout = TimeSpan.FromMinutes(15));
        builder.Services.AddSingleton<WhatsAppComponentUpdater>();
        // One WhatsAppComponentUpdater instance serves as itself, as IComponentInventory and as a
        // hosted service. The forwarding factories make all three resolve the same singleton, so
        // the running background instance is the one the inventory reports from.
        builder.Services.AddSingleton<IComponentInventory>(sp =>
            sp.GetRequiredService<WhatsAppComponentUpdater>());
        builder.Services.AddHostedService(sp =>
            sp.GetRequiredService<WhatsAppComponentUpdater>());
        // Design-time tasarım/test: gerçek HTTP olmadan örnek pazar (appsettings/ortam).
        var useMock = builder.Configuration.GetValue<bool>("OnlineMarketplace:Mock:Enabled")
            || builder.Environment.IsDevelopment()
            || builder.Environment.IsEnvironment("Testing");
        // The mock provider is added when the config flag is on or the environment is Development
        // or Testing, alongside the real providers rather than in place of them.
        if (useMock)
        {
            builder.Services.AddSingleton<IOnlineMarketplaceProvider, MockFoodProvider>();
        }

        // Hub stores are created and loaded directly, because their contents decide the options
        // and provider list registered below; the same instances are then registered so later
        // consumers share what was loaded.
        var hubConnectionStore = new OnlineHubConnectionStore(appDataPaths);
        hubConnectionStore.Load(out var hubProfile);
        var hubBrandStore = new OnlineHubBrandStore(appDataPaths);
        var (onlineOptions, bootState) = OnlineHubGatewayResolver.Resolve(
            builder.Configuration,
            hubProfile,
            hubBrandStore.Load());
        builder.Services.AddSingleton(hubConnectionStore);
        builder.Services.AddSingleton(hubBrandStore);
        builder.Services.AddSingleton(bootState);

        // One HubCanonicalProvider is registered per code that ResolveProviderCodes returns from
        // the configured list and the resolved enabled flag; when it returns none, no hub provider
        // is added.
        foreach (var code in HubCanonicalProvider.ResolveProviderCodes(
                     builder.Configuration["OnlineMarketplace:Hub:ProviderCodes"],
                     onlineOptions.Enabled))
        {
            builder.Services.AddSingleton<IOnlineMarketplaceProvider>(new HubCanonicalProvider(code));
        }

        builder.Services.AddHostedService<OnlineOutboxWorker>();
        builder.Services.AddHostedService<OnlinePgNotificationListener>();
        // Registered as a singleton first and then forwarded as a hosted service, as with
        // OnlineInboxProcessor, so the running worker is the same instance other services resolve.
        builder.Services.AddSingleton<OnlineAutoStatusWorker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<OnlineAutoStatusWorker>());

        builder.Services.AddHttpClient("OnlineGateway");
        // The options resolved at startup are registered as a single instance, so every consumer
        // sees the gateway settings chosen before the container was built.
        builder.Services.AddSingleton(onlineOptions);
        builder.Services.AddSingleton<IOnlineHubKeyVerifier, OnlineHubKeyVerifier>();
        builder.Services.AddHostedService<OnlineMarketplacePullWorker>();
        builder.Services.AddSingleton<OnlineHubChannelsClient>();
        builder.Services.AddHostedService<OnlineChannelDailyStatsWorker>();
        builder.Services.AddSingleton<OnlineMappingWizardService>();
        builder.Services.AddSingleton<OnlineInboxProcessor>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<OnlineInboxProcessor>());

        return builder;
    }
}
