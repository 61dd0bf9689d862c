using Drabeno.DeviceSdk.PriceLabelScale;
using Drabeno.Drivers.PriceLabelScale.RongtaRls1000;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Scale.PriceLabel;

/// <summary>Etiket terazisi sağlayıcı fabrikası: builds the Rongta provider on demand; the agent token is
/// resolved lazily from configuration/file on first use.</summary>
public sealed class PriceLabelScaleProviderFactory
{
    /// <summary>Named HttpClientFactory client the provider uses.</summary>
    public const string AgentHttpClientName = "rongta-agent";

    private readonly IHttpClientFactory _httpFactory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Lazy<string?> _token;

    public PriceLabelScaleProviderFactory(IHttpClientFactory httpFactory,
        Microsoft.Extensions.Configuration.IConfiguration config,
        ILoggerFactory loggerFactory,
        IAppDataPaths? paths = null)
    {
        _httpFactory = httpFactory;
        _config = config;
        _loggerFactory = loggerFactory;
        // Lazy resolves the token at most once, on first use; a failure is cached too, so later
        // reads rethrow it.
        _token = new Lazy<string?>(() => RongtaAgentTokenStore.Resolve(
            config, paths, loggerFactory.CreateLogger("RongtaAgentTokenStore")));
    }

    /// <summary>Bearer token resolved from config/file (null if not configured).</summary>
    public string? AgentToken => _token.Value;

    /// <summary>Creates the Rongta provider with the configured file format, trigger and record layout.</summary>
    public IPriceLabelScaleProvider? Create(string vendor)
    {
        // Reads the cached token on every call; a null token is passed through as is.
        string? token = _token.Value;
        HttpClient http = _httpFactory.CreateClient(AgentHttpClientName);
        // Only "rongta-txu" (any case) selects Txu; a missing key or any other value gives Txt.
        ScaleFileFormat format = string.Equals(_config["Scale:PriceLabel:FileFormat"], "rongta-txu",
            StringComparison.OrdinalIgnoreCase) ? ScaleFileFormat.Txu : ScaleFileFormat.Txt;
        // The trigger is on unless the value is exactly "none" (any case), so a missing key leaves
        // it on.
        bool bilkurTrigger = !string.Equals(_config["Scale:PriceLabel:BilkurTrigger"], "none",
            StringComparison.OrdinalIgnoreCase);
        return new RongtaRls1000Provider(http, token, RongtaTxLayout.Default,
            _loggerFactory.CreateLogger<RongtaRls1000Provider>(),
            format, ResolveBilkurLayout(_config), bilkurTrigger);
    }

    /// <summary>Resolves the Bilkur record layout: the reference layout is selected by configuration value
    /// <c>fixed7</c>; anything else uses the default layout.</summary>
    internal static BilkurLayout ResolveBilkurLayout(Microsoft.Extensions.Configuration.IConfiguration config)
    {
        // Only "fixed7" (any case) selects the reference layout; a missing key gives Default.
        if (string.Equals(config["Scale:PriceLabel:BilkurDataLayout"], "fixed7",
                StringComparison.OrdinalIgnoreCase))
        {
            return BilkurLayout.ScaleReference7;
        }
        return BilkurLayout.Default;
    }
}
