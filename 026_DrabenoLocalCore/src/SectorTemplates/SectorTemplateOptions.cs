using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Ürün şablon root'u için config tabanlı seçenekler.
/// Config değeri yoksa → System.AppContext.BaseDirectory\product-templates.
/// </summary>
public sealed class SectorTemplateOptions
{
    public const string ConfigKey = "DRABENO_PRODUCT_TEMPLATES_ROOT";

    public string TemplatesRoot { get; }

    public SectorTemplateOptions(IConfiguration configuration)
    {
        var configured = configuration[ConfigKey];
        // A blank or whitespace-only config value is ignored, so the templates root falls back to
        // the product-templates folder under the app base directory.
        TemplatesRoot = !string.IsNullOrWhiteSpace(configured)
            ? configured
            : Path.Combine(AppContext.BaseDirectory, "product-templates");
    }
}
