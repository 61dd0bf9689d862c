/*
 * Registers the fiscal device services on the web application builder. The driver name is read
 * from configuration during registration, but the single IFiscalDevice it selects is built only on
 * first resolve, so an unknown driver or a missing Hugin host throws then rather than at startup.
 * Alongside the device it adds the secret protector, reject sink, provider settings, device
 * factory, certificate-pinned HTTP clients and shared singletons.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Drabeno.DeviceSdk.Fiscal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drabeno.Drivers.Fiscal.HuginS1PcLink;
using Drabeno.Drivers.Fiscal.Mock;
using Drabeno.Drivers.Fiscal.PavoN86Rest;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Fiscal;

public static class FiscalServiceRegistration
{
    /// <summary>
    /// Mali cihaz servisleri. Yapılandırmadaki sürücü: "mock-fiscal" (varsayılan) ya da
    /// "hugin-s1-pclink". Diğer sağlayıcılar yalnız Ayarlar > Mali Cihaz profil sistemi
    /// üzerinden kullanılır.
    /// </summary>
    public static WebApplicationBuilder AddFiscalDevices(this WebApplicationBuilder builder)
    {
        // A missing Fiscal:Driver falls back to the mock driver; the switch below compares
        // case-sensitively, so "Mock-Fiscal" reaches the throwing default arm.
        var fiscalDriver = builder.Configuration["Fiscal:Driver"] ?? "mock-fiscal";
        // Registered for every driver, though only the mock arm resolves it; LatencyMs defaults to
        // 0 and the serial number has a fixed fallback.
        builder.Services.AddSingleton(_ => new MockFiscalOptions
        {
            SerialNumber = builder.Configuration["Fiscal:SerialNumber"] ?? "MOCK000000001",
            LatencyMs = builder.Configuration.GetValue("Fiscal:LatencyMs", 0)
        });
        // For the Hugin arm, Host is required while Port defaults to 4443, timeout to 15 seconds
        // and the customer copy to enabled; the duplicate copy is always off. The reject sink and
        // logger come from GetService, so either is null if not registered.
        builder.Services.AddSingleton<IFiscalDevice>(sp => fiscalDriver switch
        {
            "mock-fiscal" => new MockFiscalDevice(
                sp.GetRequiredService<MockFiscalOptions>()),
            "hugin-s1-pclink" => new HuginS1PcLinkFiscalDevice(
                sp.GetRequiredService<IHttpClientFactory>(),
                new HuginConnectionOptions(
                    Host: builder.Configuration["Fiscal:Hugin:Host"] ?? throw new InvalidOperationException(
                        "'hugin-s1-pclink' sürücüsü için Fiscal:Hugin:Host yapılandırması zorunludur."),
                    Port: builder.Configuration.GetValue("Fiscal:Hugin:Port", 4443),
                    SoftwareId: builder.Configuration["Fiscal:Hugin:SoftwareId"] ?? string.Empty,
                    HardwareId: builder.Configuration["Fiscal:Hugin:HardwareId"] ?? string.Empty,
                    SerialNumber: builder.Configuration["Fiscal:Hugin:SerialNumber"],
                    CertificateFingerprint: builder.Configuration["Fiscal:Hugin:CertificateFingerprint"],
                    TimeoutSeconds: builder.Configuration.GetValue("Fiscal:Hugin:TimeoutSeconds", 15),
                    CustomerCopyEnabled: builder.Configuration.GetValue(
                        "Fiscal:Hugin:CustomerCopyEnabled", true),
                    CustomerCopyDuplicate: false,
                    ExternalCardAsCash: builder.Configuration.GetValue(
                        "Fiscal:Hugin:ExternalCardAsCash", false)),
                sp.GetService<IFiscalRejectSink>(),
                sp.GetService<ILoggerFactory>()?.CreateLogger<HuginS1PcLinkFiscalDevice>()),
            _ => throw new InvalidOperationException(
                $"'{fiscalDriver}' sürücüsü mevcut değil. Geçerli değerler: 'mock-fiscal', 'hugin-s1-pclink'. " +
                "Diğer sağlayıcılar yalnızca Ayarlar > Mali Cihaz profil sistemi üzerinden kullanılabilir.")
        });
        builder.Services.AddSingleton<IFiscalSecretProtector, FiscalSecretProtector>();
        // This is the sink the Hugin arm picks up; registration order does not matter because the
        // device is resolved later.
        builder.Services.AddSingleton<IFiscalRejectSink, JsonlFiscalRejectSink>();
        // The data directory is null when IAppDataPaths is not registered, and that null is passed
        // on to From unchanged.
        builder.Services.AddSingleton(sp => OdealSettings.From(builder.Configuration,
            sp.GetService<IAppDataPaths>()?.DataDirectory));
        builder.Services.AddSingleton(sp => PlusPaySettings.From(builder.Configuration,
            sp.GetService<IAppDataPaths>()?.DataDirectory));
        // Unlike its neighbours, these settings are built from configuration immediately at
        // registration, not on first resolve.
        builder.Services.AddSingleton(TokenBridgeSettings.From(builder.Configuration));
        builder.Services.AddSingleton(sp => TokenCloudSettings.From(builder.Configuration,
            sp.GetService<IAppDataPaths>()?.DataDirectory));
        builder.Services.AddSingleton<IFiscalDeviceFactory, FiscalDeviceFactory>();
        // LAN cihazları kendinden imzalı sertifika kullanır; parmak izi sabitlemesi bu istemcilerde yapılır.
        builder.Services.AddHttpClient(PavoN86RestFiscalDevice.HttpClientName).ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler { ServerCertificateCustomValidationCallback = PavoCertificateValidator.Validate });
        // The Hugin device resolves this client through IHttpClientFactory by the same name, so
        // the pinned validator applies to its calls.
        builder.Services.AddHttpClient(HuginS1PcLinkFiscalDevice.HttpClientName).ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler { ServerCertificateCustomValidationCallback = HuginCertificateValidator.Validate });
        builder.Services.AddSingleton<FiscalDeviceActivityGate>();
        // Built through a factory so the configuration and typed logger are supplied explicitly
        // from the container.
        builder.Services.AddSingleton(sp => new FiscalCardFailureStreak(
            sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FiscalCardFailureStreak>>()));
        // The same builder is returned so calls can be chained.
        return builder;
    }
}
