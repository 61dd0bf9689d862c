/*
 * Reads the cloud connection settings from configuration and converts them into the two option
 * objects the driver takes. From trims every value, drops trailing slashes from URLs, falls back
 * to defaults for missing keys and clamps the numeric intervals to fixed ranges. The terminal id
 * is not read here; the caller passes it to ToCloudOptions.
 */
using Drabeno.Drivers.Fiscal.TokenXConnect;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Token kablosuz (bulut) yapılandırması — <c>Fiscal:Token:Cloud:*</c>. Terminal numarası
/// profilden gelir; adresler ve client-id/client-secret yapılandırmadan.
/// </summary>
public sealed class TokenCloudSettings
{
    /// <summary>
    /// Used when the resource setting is missing or blank.
    /// </summary>
    public const string DefaultApplicationResource = "drabeno";

    public static TokenCloudSettings From(IConfiguration c, string? dataDirectory)
    {
        // Boş veri dizini, günlüğü ortak uygulama verisi klasörüne koyar (Ödeal/PlusPay gibi).
        var root = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Drabeno Retail")
            : dataDirectory;
        // A missing key means production. Only test or sandbox, in any letter case, mark a test
        // environment, and any other value counts as non-test.
        var environment = (c["Fiscal:Token:Cloud:Environment"] ?? "production").Trim();
        // An unset or unparsable value falls back to WeightKilograms.
        var quantityMode = Enum.TryParse<TokenQuantityMode>(c["Fiscal:Token:QuantityMode"], ignoreCase: true, out var mode)
            ? mode
            : TokenQuantityMode.WeightKilograms;
        // The poll interval is clamped to 1–30 seconds, so 0 becomes 1 and 45 becomes 30. The
        // sale-result timeout is clamped to 5–600 seconds, so 2 becomes 5 and 900 becomes 600. The
        // journal file always sits in a token subfolder under the chosen root.
        return new TokenCloudSettings
        {
            AuthBaseUrl = (c["Fiscal:Token:Cloud:AuthBaseUrl"] ?? string.Empty).Trim().TrimEnd('/'),
            BasketBaseUrl = (c["Fiscal:Token:Cloud:BasketBaseUrl"] ?? string.Empty).Trim().TrimEnd('/'),
            ClientId = c["Fiscal:Token:Cloud:ClientId"]?.Trim() ?? string.Empty,
            ClientSecret = c["Fiscal:Token:Cloud:ClientSecret"]?.Trim() ?? string.Empty,
            ApplicationResource = c["Fiscal:Token:Cloud:Resource"]?.Trim() is { Length: > 0 } r ? r : DefaultApplicationResource,
            IsTestEnvironment = environment.Equals("test", StringComparison.OrdinalIgnoreCase)
                || environment.Equals("sandbox", StringComparison.OrdinalIgnoreCase),
            AllowTestEnvironment = c.GetValue("Fiscal:Token:Cloud:AllowTestEnvironment", false),
            QuantityMode = quantityMode,
            PollInterval = TimeSpan.FromSeconds(Math.Clamp(c.GetValue("Fiscal:Token:Cloud:PollIntervalSeconds", 2), 1, 30)),
            SaleResultTimeout = TimeSpan.FromSeconds(Math.Clamp(c.GetValue("Fiscal:Token:SaleResultTimeoutSeconds", 180), 5, 600)),
            JournalPath = Path.Combine(root, "token", "cloud-baskets.jsonl"),
        };
    }

    public string AuthBaseUrl { get; init; } = string.Empty;
    public string BasketBaseUrl { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string ClientSecret { get; init; } = string.Empty;
    public string ApplicationResource { get; init; } = DefaultApplicationResource;
    public bool IsTestEnvironment { get; init; }

    /// <summary>Test ortamındaki terminal yalnız bu ayar açıksa kabul edilir.</summary>
    public bool AllowTestEnvironment { get; init; }
    public TokenQuantityMode QuantityMode { get; init; } = TokenQuantityMode.WeightKilograms;
    public TimeSpan PollInterval { get; init; } = TokenCloudOptions.DefaultPollInterval;
    public TimeSpan SaleResultTimeout { get; init; } = TokenConnectionOptions.DefaultSaleResultTimeout;
    public string? JournalPath { get; init; }

    /// <summary>Adresler ve kimlik bilgileri girilmiş mi (terminal numarası hariç).</summary>
    public bool IsConfigured =>
        AuthBaseUrl.Length > 0 && BasketBaseUrl.Length > 0 && ClientId.Length > 0 && ClientSecret.Length > 0;

    /// <summary>
    /// timeoutSeconds defaults to 15 when omitted. The unconfirmed-post grace always takes the
    /// driver's default value.
    /// </summary>
    public TokenCloudOptions ToCloudOptions(string terminalId, int timeoutSeconds = 15) =>
        new(AuthBaseUrl, BasketBaseUrl, ClientId, ClientSecret, terminalId, IsTestEnvironment, ApplicationResource,
            timeoutSeconds, PollInterval, JournalPath, TokenCloudOptions.DefaultUnconfirmedPostGrace);

    /// <summary>Kablosuz hatta köprü adresi, anahtarı ve seri kullanılmaz; test ortamı "mock" köprü gibi izne bağlıdır.</summary>
    public TokenConnectionOptions ToConnectionOptions(int timeoutSeconds) =>
        new(string.Empty, string.Empty, string.Empty, timeoutSeconds, SaleResultTimeout, AllowTestEnvironment, QuantityMode);
}
