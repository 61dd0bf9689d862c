/*
 * Builds the payment provider's settings from `Fiscal:PlusPay:*` keys. The base address comes from
 * an explicit value, or else from an environment alias mapped to one of three known addresses. The
 * sandbox flag is derived from whether that address is the live one. Card payment type and method
 * fall back to "POS" and "CC" when blank. Timing values are clamped to fixed ranges, and the order
 * journal is placed under the data directory.
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Pluspay yapılandırması — <c>Fiscal:PlusPay:*</c>.
/// </summary>
public sealed class PlusPaySettings
{
    /// <summary>
    /// Bilinen üç ortam: canlı, staging ve development.
    /// </summary>
    public const string ProductionBaseUrl = "https://public-api-live.paymentapi.com.tr";
    public const string StagingBaseUrl = "https://public-api-staging.paymentapi.com.tr";
    public const string DevelopmentBaseUrl = "https://public-api-dev.paymentapi.com.tr";

    /// <summary>
    /// <c>Fiscal:PlusPay:BaseUrl</c> verilmezse <c>Environment</c>'a göre üç bilinen ortamdan biri seçilir:
    /// <c>staging|stage|test|sandbox</c> → staging, <c>development|dev</c> → development, diğerleri → canlı.
    /// Etkin adres canlı adres değilse ayar sandbox sayılır.
    /// </summary>
    public static PlusPaySettings From(IConfiguration c, string dataDirectory)
    {
        // Lowercasing lets the switch match any casing. A missing value means production.
        var environment = (c["Fiscal:PlusPay:Environment"] ?? "production").Trim().ToLowerInvariant();

        // Any unrecognized value, such as "prod" or a typo, selects the live address.
        var envBase = environment switch
        {
            "staging" or "stage" or "test" or "sandbox" => StagingBaseUrl,
            "development" or "dev" => DevelopmentBaseUrl,
            _ => ProductionBaseUrl,
        };

        var rawBase = (c["Fiscal:PlusPay:BaseUrl"] ?? string.Empty).Trim().TrimEnd('/');
        // An explicit base wins outright; Environment then has no effect on the address.
        var effective = rawBase.Length > 0 ? rawBase : envBase;

        // An empty data directory falls back to a "Drabeno Retail" folder under common application
        // data.
        var root = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Drabeno Retail")
            : dataDirectory;

        // IsSandbox is true for any address other than the live constant, so a custom explicit
        // base counts as sandbox. A trailing slash on the live address still matches, because it
        // was trimmed. The clamps behave as for the sibling settings: PollIntervalSeconds 0 gives
        // 1 s, and AbsentResolveMinutes 500 gives 240 minutes.
        return new PlusPaySettings
        {
            BaseUrl = effective,
            IsSandbox = !string.Equals(effective, ProductionBaseUrl, StringComparison.OrdinalIgnoreCase),
            AllowSandbox = c.GetValue("Fiscal:PlusPay:AllowSandbox", false),
            ZeroVatExemptionCode = Blank(c["Fiscal:PlusPay:ZeroVatExemptionCode"]),
            CardPaymentType = Blank(c["Fiscal:PlusPay:CardPaymentType"]) ?? "POS",
            CardPaymentMethod = Blank(c["Fiscal:PlusPay:CardPaymentMethod"]) ?? "CC",
            BranchCode = Blank(c["Fiscal:PlusPay:BranchCode"]),
            MerchantId = Blank(c["Fiscal:PlusPay:MerchantId"]),
            PollInterval = TimeSpan.FromSeconds(Math.Clamp(c.GetValue("Fiscal:PlusPay:PollIntervalSeconds", 2), 1, 30)),
            SaleResultTimeout = TimeSpan.FromSeconds(Math.Clamp(c.GetValue("Fiscal:PlusPay:SaleResultTimeoutSeconds", 180), 5, 600)),
            AbsentResolveAfter = TimeSpan.FromMinutes(Math.Clamp(c.GetValue("Fiscal:PlusPay:AbsentResolveMinutes", 15), 5, 240)),
            JournalPath = Path.Combine(root, "pluspay", "orders.jsonl"),
            Agent = "DrabenoPOS/" + (typeof(PlusPaySettings).Assembly.GetName().Version?.ToString(3) ?? "0"),
        };
    }

    /// <summary>
    /// Whitespace-only values become null so that the `??` defaults for card type and method apply.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// These initializers matter only for instances built without From, which assigns all thirteen
    /// properties.
    /// </summary>
    public string BaseUrl { get; init; } = ProductionBaseUrl;
    public bool IsSandbox { get; init; }
    public bool AllowSandbox { get; init; }
    public string? ZeroVatExemptionCode { get; init; }
    public string? BranchCode { get; init; }
    public string? MerchantId { get; init; }
    public string CardPaymentType { get; init; } = "POS";
    public string CardPaymentMethod { get; init; } = "CC";
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan SaleResultTimeout { get; init; } = TimeSpan.FromSeconds(180);
    public TimeSpan AbsentResolveAfter { get; init; } = TimeSpan.FromMinutes(15);
    public string JournalPath { get; init; } = string.Empty;
    public string Agent { get; init; } = "DrabenoPOS";
}
