using Drabeno.Drivers.Fiscal.TokenXConnect;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// TX3 köprü yapılandırması — <c>Fiscal:Token:*</c>. Köprü anahtarı yapılandırmadan
/// (<c>Fiscal:Token:BridgeKey</c>) okunur; yoksa çalışma anında <see cref="Key"/> ile atanan değer kullanılır.
/// </summary>
public sealed class TokenBridgeSettings
{
    public const string DefaultBaseUrl = "http://127.0.0.1:8731";

    /// <summary>
    /// Yalnız local-loopback bridge adresi kabul edilir (<see cref="Uri.IsLoopback"/>) — diğer
    /// her değer <see cref="DefaultBaseUrl"/>'a sabitlenir; böylece bridge-key taşıyan istekler
    /// ağ üzerindeki bir adrese gitmez.
    /// </summary>
    public static TokenBridgeSettings From(IConfiguration c)
    {
        var baseUrl = c["Fiscal:Token:BridgeBaseUrl"];
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = DefaultBaseUrl;
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsed) || !parsed.IsLoopback)
            baseUrl = DefaultBaseUrl;

        // A missing or unrecognised mode falls back to kilograms.
        var quantityMode = Enum.TryParse<TokenQuantityMode>(c["Fiscal:Token:QuantityMode"], ignoreCase: true, out var mode)
            ? mode
            : TokenQuantityMode.WeightKilograms;
        // Clamped to 5–600 seconds: 2 becomes 5 and 900 becomes 600.
        var saleTimeout = Math.Clamp(c.GetValue("Fiscal:Token:SaleResultTimeoutSeconds", 180), 5, 600);
        return new TokenBridgeSettings
        {
            BaseUrl = baseUrl.TrimEnd('/'),
            ConfiguredKey = c["Fiscal:Token:BridgeKey"],
            AllowMock = c.GetValue("Fiscal:Token:AllowMock", false),
            QuantityMode = quantityMode,
            SaleResultTimeout = TimeSpan.FromSeconds(saleTimeout),
        };
    }

    /// <summary>
    /// Key is read at call time, so setting Key afterwards does not change options already built.
    /// </summary>
    public TokenConnectionOptions ToConnectionOptions(string serialNumber, int timeoutSeconds) =>
        new(BaseUrl, Key, serialNumber, timeoutSeconds, SaleResultTimeout, AllowMock, QuantityMode);

    public string BaseUrl { get; init; } = DefaultBaseUrl;

    /// <summary>
    /// Yapılandırmada verilen köprü anahtarı; doluysa <see cref="Key"/> her zaman bunu döndürür.
    /// </summary>
    public string? ConfiguredKey { get; init; }

    private string? _key;
    public string? Key
    {
        get
        {
            // A whitespace-only configured key is ignored and the runtime value is used instead.
            if (!string.IsNullOrWhiteSpace(ConfiguredKey))
                return ConfiguredKey;
            // Volatile access lets a key written on one thread be seen by readers on other threads
            // without a lock.
            return Volatile.Read(ref _key);
        }
        set => Volatile.Write(ref _key, value);
    }

    public bool AllowMock { get; init; }
    public TokenQuantityMode QuantityMode { get; init; } = TokenQuantityMode.WeightKilograms;

    /// <summary>
    /// Satış sonucunun beklenebileceği en uzun süre.
    /// </summary>
    public TimeSpan SaleResultTimeout { get; init; } = TokenConnectionOptions.DefaultSaleResultTimeout;
}
