/*
 * Builds the provider's connection settings from `Fiscal:Odeal:*` keys. From picks the base
 * address and sandbox flag, clamps the timing values, extends the status vocabulary with
 * configured lists and sets the journal path. ToOptions then combines these with per-call
 * credentials. It trims keys, turning null into empty, and clamps the request timeout to 5–60
 * seconds. It also attaches a delegate that resolves the customer address each time it runs.
 */
using Drabeno.Drivers.Fiscal.OdealD2D;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// ODeal yapılandırması — <c>Fiscal:Odeal:*</c>.
/// </summary>
public sealed class OdealSettings
{
    /// <summary>ODeal'ın yayınladığı iki ortam.</summary>
    public const string SandboxBaseUrl = "https://api.sandbox.odeal.com/integration/api/v1";
    public const string ProductionBaseUrl = "https://api.odeal.com/api/v1";

    /// <summary>
    /// <c>Fiscal:Odeal:BaseUrl</c> verilmişse o kullanılır; verilmemişse <c>sandbox|test|stage</c> ortam değeri
    /// sandbox adresini, diğer her değer üretim adresini seçer. Test ortamı istendiğinde ya da taban adres
    /// "sandbox" içerdiğinde ayar sandbox sayılır.
    /// </summary>
    public static OdealSettings From(IConfiguration c, string dataDirectory)
    {
        // A missing Environment defaults to production. The comparison below ignores case, so
        // "Stage" counts as a test request.
        var environment = (c["Fiscal:Odeal:Environment"] ?? "production").Trim();
        var testRequested =
            environment.Equals("sandbox", StringComparison.OrdinalIgnoreCase) ||
            environment.Equals("test", StringComparison.OrdinalIgnoreCase) ||
            environment.Equals("stage", StringComparison.OrdinalIgnoreCase);

        // An empty result means no explicit address. Trimming the trailing slash makes "…/v1/" and
        // "…/v1" the same.
        var rawBase = (c["Fiscal:Odeal:BaseUrl"] ?? string.Empty).Trim().TrimEnd('/');
        // An empty data directory falls back to a "Drabeno Retail" folder under common application
        // data. The journal is placed there.
        var root = string.IsNullOrWhiteSpace(dataDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Drabeno Retail")
            : dataDirectory;

        // Either signal is enough. For example, Environment=production with an explicit base
        // containing "sandbox" is still sandbox. Environment=test with a non-sandbox explicit base
        // is also sandbox.
        var isSandbox = testRequested ||
            rawBase.Contains("sandbox", StringComparison.OrdinalIgnoreCase);

        // Out-of-range values are pulled to the nearest bound. PollIntervalSeconds 0 gives 1 s and
        // 45 gives 30 s. SaleResultTimeoutSeconds 1000 gives 600 s. AbsentResolveMinutes 2 gives 5
        // minutes. With no assembly version, the agent suffix is "0".
        return new OdealSettings
        {
            BaseUrl = rawBase.Length > 0 ? rawBase : (isSandbox ? SandboxBaseUrl : ProductionBaseUrl),
            IsSandbox = isSandbox,
            AllowSandbox = c.GetValue("Fiscal:Odeal:AllowSandbox", false),
            DefaultCity = Blank(c["Fiscal:Odeal:DefaultCity"]),
            DefaultTown = Blank(c["Fiscal:Odeal:DefaultTown"]),
            PollInterval = TimeSpan.FromSeconds(Math.Clamp(c.GetValue("Fiscal:Odeal:PollIntervalSeconds", 2), 1, 30)),
            SaleResultTimeout = TimeSpan.FromSeconds(Math.Clamp(c.GetValue("Fiscal:Odeal:SaleResultTimeoutSeconds", 180), 5, 600)),
            AbsentResolveAfter = TimeSpan.FromMinutes(Math.Clamp(c.GetValue("Fiscal:Odeal:AbsentResolveMinutes", 15), 5, 240)),
            Statuses = OdealStatusVocabulary.WithAdditions(
                SplitList(c["Fiscal:Odeal:SuccessStatuses"]), SplitList(c["Fiscal:Odeal:FailedStatuses"]),
                SplitList(c["Fiscal:Odeal:CancelledStatuses"]), SplitList(c["Fiscal:Odeal:BasketCompletedStatuses"]),
                SplitList(c["Fiscal:Odeal:BasketCancelledStatuses"])),
            JournalPath = Path.Combine(root, "odeal", "baskets.jsonl"),
            Agent = "DrabenoPOS/" + (typeof(OdealSettings).Assembly.GetName().Version?.ToString(3) ?? "0"),
        };
    }

    /// <summary>
    /// Whitespace-only values become null, so a blank default city or town counts as unset in the
    /// address fallback.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Token + gizli anahtar + cihaz anahtarıyla bağlantı seçeneği. Müşteri adresi önce tenant ayarından
    /// (il ve ilçe doluysa), yoksa yapılandırmadaki varsayılan il/ilçeden alınır; ikisi de yoksa null döner.
    /// </summary>
    public OdealConnectionOptions ToOptions(string merchantKey, string secretKey, string deviceKey, int timeoutSeconds,
        Func<CancellationToken, Task<OdealCustomerAddress?>>? tenantAddress)
        => new(BaseUrl, IsSandbox, AllowSandbox, merchantKey?.Trim() ?? string.Empty, secretKey?.Trim() ?? string.Empty,
            deviceKey?.Trim() ?? string.Empty, JournalPath, Math.Clamp(timeoutSeconds, 5, 60), Agent)
        {
            PollInterval = PollInterval,
            SaleResultTimeout = SaleResultTimeout,
            AbsentResolveAfter = AbsentResolveAfter,
            Statuses = Statuses,
            CustomerAddress = async ct =>
            {
                // The tenant lookup runs on every call of the delegate; the result is not cached.
                var fromTenant = tenantAddress is null ? null : await tenantAddress(ct);
                // A tenant address missing either its city or its town falls through to the
                // configured defaults.
                if (fromTenant is not null && !string.IsNullOrWhiteSpace(fromTenant.City) && !string.IsNullOrWhiteSpace(fromTenant.Town))
                    return fromTenant;
                // Both defaults must be present; with only one of them set, the result is null.
                return DefaultCity is not null && DefaultTown is not null ? new OdealCustomerAddress(DefaultCity, DefaultTown) : null;
            },
        };

    /// <summary>
    /// These initializers matter only for instances built without From, which assigns every
    /// property.
    /// </summary>
    public string BaseUrl { get; init; } = ProductionBaseUrl;
    public bool IsSandbox { get; init; }
    public bool AllowSandbox { get; init; }
    public string? DefaultCity { get; init; }
    public string? DefaultTown { get; init; }
    public TimeSpan PollInterval { get; init; } = OdealConnectionOptions.DefaultPollInterval;
    public TimeSpan SaleResultTimeout { get; init; } = OdealConnectionOptions.DefaultSaleResultTimeout;
    /// <summary>Sorgu yapılamayan bir satırın kaç dakika sonra KESİN DEĞİL sınıfına alınacağı.</summary>
    public TimeSpan AbsentResolveAfter { get; init; } = TimeSpan.FromMinutes(15);
    public OdealStatusVocabulary Statuses { get; init; } = OdealStatusVocabulary.Default;
    public string JournalPath { get; init; } = string.Empty;
    public string Agent { get; init; } = "DrabenoPOS";

    /// <summary>
    /// Accepts commas or semicolons and drops blanks. For example, "a; b,,c" gives a, b, c, and
    /// null gives nothing.
    /// </summary>
    internal static IEnumerable<string> SplitList(string? value) =>
        (value ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
