/*
 * Registers the e-invoice services with the app's dependency container through a single builder
 * extension. Every service here is a singleton, and a hosted background worker is added last; the
 * two options objects are built from configuration the first time they are resolved.
 */
using Drabeno.LocalCore.EInvoice.HizliEConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// 電子發票服務 DI 佈線。
/// </summary>
public static class EInvoiceServiceRegistration
{
    public static WebApplicationBuilder AddEInvoice(this WebApplicationBuilder builder)
    {
        builder.Services.AddHttpClient("hizli-econnect");
        builder.Services.AddSingleton(sp => HizliEConnectOptions.FromConfiguration(
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<IHostEnvironment>()));
        builder.Services.AddSingleton<EInvoiceSettingsStore>();
        // The interface resolves to the already registered store instance, so code using the
        // credential source and code using the store share one object and its state; mapping the
        // interface to the class directly would create a second, separate instance.
        builder.Services.AddSingleton<IEInvoiceCredentialSource>(sp => sp.GetRequiredService<EInvoiceSettingsStore>());
        builder.Services.AddSingleton<IHizliEConnectApi, HttpHizliEConnectApi>();
        builder.Services.AddSingleton<EInvoiceGibLookup>();
        builder.Services.AddSingleton<EInvoiceSeries>();
        builder.Services.AddSingleton<EInvoiceSaleChannel>();
        builder.Services.AddSingleton<SaleEInvoiceDocumentStore>();
        builder.Services.AddSingleton<EInvoiceJobStore>();
        builder.Services.AddSingleton<EInvoiceWorkerSignal>();
        builder.Services.AddSingleton(sp => EInvoiceWorkerOptions.FromConfiguration(sp.GetRequiredService<IConfiguration>()));
        builder.Services.AddSingleton<EInvoiceDispatcher>();
        builder.Services.AddSingleton<SaleEInvoiceService>();
        // The host starts this worker when the app runs.
        builder.Services.AddHostedService<EInvoiceWorker>();
        return builder;
    }
}
