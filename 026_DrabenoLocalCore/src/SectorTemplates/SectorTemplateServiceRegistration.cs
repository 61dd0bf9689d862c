/*
 * Registers the sector-template catalog, preview, image-matching, import and remove services in
 * the host's container, each as a singleton, so every consumer shares one instance for the
 * application's lifetime. It returns the same builder so the call can be chained.
 */
using Drabeno.LocalCore.Catalog.ImageMatching;

namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Sektör Başlangıç (Hazır) Paketleri DI yüzeyi. Host projesi
/// Program.cs'den tek satırla çağırır; registration tek bir helper'da kalır.
/// </summary>
public static class SectorTemplateServiceRegistration
{
    public static WebApplicationBuilder AddSectorTemplates(this WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<SectorTemplateOptions>();
        builder.Services.AddSingleton<SectorTemplateCatalog>();
        builder.Services.AddSingleton<SectorTemplatePreviewService>();
        builder.Services.AddSingleton<ProductImageAliasCatalog>();
        builder.Services.AddSingleton<ProductImageCatalogIndex>();
        builder.Services.AddSingleton<LocalProductImageIndex>();
        builder.Services.AddSingleton<ProductImageResolver>();
        // Built through a factory lambda rather than by the container, so the parameterless
        // constructor is always used and nothing is injected into it.
        builder.Services.AddSingleton<ProductTemplateAssetService>(_ => new ProductTemplateAssetService());
        builder.Services.AddSingleton<IImportFaultInjector, NoOpImportFaultInjector>();
        builder.Services.AddSingleton<SectorTemplateImportService>();
        // Şablon Kaldırma (geri alma).
        builder.Services.AddSingleton<SectorTemplateRemoveService>();
        return builder;
    }
}
