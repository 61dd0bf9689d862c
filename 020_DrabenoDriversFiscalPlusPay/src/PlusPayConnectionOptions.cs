/*
 * Holds the PlusPay connection settings as a positional record, with optional tuning values that
 * can only be set through object initializers or `with` expressions. MissingConfiguration checks
 * the required connection fields in a fixed order and returns the first problem as a Turkish
 * message, or null when they all pass.
 */
namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// PlusPay bağlantı bilgileri.
/// </summary>
public sealed record PlusPayConnectionOptions(
    string BaseUrl,
    bool IsSandbox,
    bool AllowSandbox,
    string ApiKey,
    string SecretKey,
    string SerialNo,
    string JournalPath,
    int TimeoutSeconds = 15,
    string? MerchantId = null,
    string? BranchCode = null,
    string? Agent = null)
{
    /// <summary>İşlem sorgulama yoklama aralığı (contract 2.2 §3: 2000 ms).</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// POS isteğinin kendi içindeki sonuç süresi (contract 2.2 §6.1: <c>transactionTimeout=180</c>).
    /// </summary>
    public static readonly TimeSpan DefaultSaleResultTimeout = TimeSpan.FromSeconds(180);

    /// <summary>
    /// These explicit declarations replace the properties the compiler would generate from the
    /// positional parameters, and each one is initialised from its parameter. The string properties
    /// are nullable, so an `init` or `with` can still set them to null even though the constructor
    /// parameters are non-nullable; MissingConfiguration therefore treats null and blank alike.
    /// </summary>
    public string? BaseUrl { get; init; } = BaseUrl;

    public bool IsSandbox { get; init; } = IsSandbox;

    public bool AllowSandbox { get; init; } = AllowSandbox;

    public string? ApiKey { get; init; } = ApiKey;

    public string? SecretKey { get; init; } = SecretKey;

    public string? SerialNo { get; init; } = SerialNo;

    public string? JournalPath { get; init; } = JournalPath;

    public int TimeoutSeconds { get; init; } = TimeoutSeconds;

    public string? MerchantId { get; init; } = MerchantId;

    public string? BranchCode { get; init; } = BranchCode;

    public string? Agent { get; init; } = Agent;

    /// <summary>
    /// These settings and the ones below are not constructor parameters. Unless an initializer or a
    /// `with` expression overrides them, they keep their defaults: 2 s polling, 180 s sale result,
    /// 30 s, 10 s and 15 min.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = DefaultPollInterval;

    public TimeSpan SaleResultTimeout { get; init; } = DefaultSaleResultTimeout;

    public TimeSpan StartDiscoveryGrace { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan InvoiceGrace { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan AbsentResolveAfter { get; init; } = TimeSpan.FromMinutes(15);

    public string CardPaymentType { get; init; } = "POS";

    public string CardPaymentMethod { get; init; } = "CC";

    public string? ZeroVatExemptionCode { get; init; }

    /// <summary>
    /// Checks are made in order and stop at the first failure, so a record that is missing both
    /// BaseUrl and ApiKey reports only the BaseUrl message. Only these fields are checked.
    /// </summary>
    public string? MissingConfiguration()
    {
        if (string.IsNullOrWhiteSpace(BaseUrl))
        {
            return "PlusPay API adresi (Fiscal:PlusPay:BaseUrl) tanımlı değil.";
        }

        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var parsed))
        {
            return "PlusPay API adresi geçerli bir URL değil.";
        }

        if (parsed.Scheme != Uri.UriSchemeHttps && !parsed.IsLoopback)
        {
            return "PlusPay API adresi https olmalıdır.";
        }

        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            return "PlusPay API anahtarı (api_key) girilmemiş.";
        }

        if (string.IsNullOrWhiteSpace(SecretKey))
        {
            return "PlusPay gizli anahtarı (secret_key) girilmemiş.";
        }

        if (string.IsNullOrWhiteSpace(SerialNo))
        {
            return "PlusPay cihaz seri numarası girilmemiş.";
        }

        if (string.IsNullOrWhiteSpace(JournalPath))
        {
            return "PlusPay gönderim günlüğü yolu tanımlı değil.";
        }

        return null;
    }
}
