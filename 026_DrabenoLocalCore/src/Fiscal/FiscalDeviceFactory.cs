/*
 * Builds a fiscal device driver from a stored profile row by switching on its provider string.
 * Each branch maps profile columns such as host, port, serial number, software and hardware ids
 * and timeout onto that driver's connection options. Missing optional columns get defaults, and
 * missing required ones throw InvalidOperationException. Settings for the Odeal, PlusPay and Token
 * drivers are fixed in the constructor and shared by every device the factory creates. The
 * two-argument Create passes the default behaviour flags, and only the Hugin branch reads those
 * flags.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Drabeno.Drivers.Fiscal.HuginS1PcLink;
using Drabeno.Drivers.Fiscal.InposM530;
using Drabeno.Drivers.Fiscal.Mock;
using Drabeno.Drivers.Fiscal.OdealD2D;
using Drabeno.Drivers.Fiscal.PavoN86Rest;
using Drabeno.Drivers.Fiscal.PlusPay;
using Drabeno.Drivers.Fiscal.TokenXConnect;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Device behaviour flags. <see cref="Default"/> has every flag switched off.
/// </summary>
public sealed record FiscalDeviceBehavior(bool SingleCardPreAdd)
{
    /// <summary>
    /// The two-argument Create overload uses this instance, so SingleCardPreAdd is false there.
    /// </summary>
    public static readonly FiscalDeviceBehavior Default = new(SingleCardPreAdd: false);
}

public sealed class FiscalDeviceFactory : IFiscalDeviceFactory
{
    /// <summary>
    /// Dapper fills these two properties from the City and Town column aliases in the tenant
    /// address query; either one may come back null or empty.
    /// </summary>
    private sealed class TenantAddressRow
    {
        public string? City { get; set; }
        public string? Town { get; set; }
    }

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly IFiscalRejectSink _rejectSink;
    /// <summary>
    /// Used for Inpos devices only when the configuration key Fiscal:Inpos:SidecarBaseUrl is
    /// absent.
    /// </summary>
    private const string DefaultInposSidecarBaseUrl = "http://127.0.0.1:8730";
    private readonly ILoggerFactory? _loggerFactory;
    private readonly OdealSettings _odealSettings;
    /// <summary>
    /// Optional; when it is null, Odeal devices are built without a customer address resolver.
    /// </summary>
    private readonly IDbConnectionFactory? _db;
    private readonly PlusPaySettings _plusPaySettings;
    private readonly TokenBridgeSettings _tokenSettings;
    private readonly TokenCloudSettings _tokenCloudSettings;

    /// <summary>
    /// Each settings argument left null is built from configuration once, here, so every device
    /// this instance creates sees the same settings object.
    /// </summary>
    public FiscalDeviceFactory(IHttpClientFactory httpClientFactory, IConfiguration configuration, IFiscalRejectSink rejectSink, ILoggerFactory? loggerFactory = null, OdealSettings? odealSettings = null, IDbConnectionFactory? db = null, PlusPaySettings? plusPaySettings = null, TokenBridgeSettings? tokenSettings = null, TokenCloudSettings? tokenCloudSettings = null)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _rejectSink = rejectSink;
        _loggerFactory = loggerFactory;
        _odealSettings = odealSettings ?? OdealSettings.From(configuration, null);
        _db = db;
        _plusPaySettings = plusPaySettings ?? PlusPaySettings.From(configuration, null);
        _tokenSettings = tokenSettings ?? TokenBridgeSettings.From(configuration);
        _tokenCloudSettings = tokenCloudSettings ?? TokenCloudSettings.From(configuration, null);
    }

    /// <summary>
    /// Maps the profile onto PlusPay credentials: SoftwareId becomes the API key, the decrypted key
    /// becomes the secret and HardwareId becomes the serial number, each trimmed and with null
    /// turned into an empty string.
    /// </summary>
    private IFiscalDevice CreatePlusPay(FiscalDeviceProfileRow profile, string decryptedApiKey)
    {
        var settings = _plusPaySettings;
        // The profile timeout is clamped to 5–60 seconds, so 90 becomes 60 and 2 becomes 5, and
        // the remaining options are copied from the shared PlusPay settings.
        var options = new PlusPayConnectionOptions(
            BaseUrl: settings.BaseUrl,
            IsSandbox: settings.IsSandbox,
            AllowSandbox: settings.AllowSandbox,
            ApiKey: profile.SoftwareId?.Trim() ?? string.Empty,
            SecretKey: decryptedApiKey?.Trim() ?? string.Empty,
            SerialNo: profile.HardwareId?.Trim() ?? string.Empty,
            JournalPath: settings.JournalPath,
            TimeoutSeconds: Math.Clamp(profile.TimeoutSeconds, 5, 60),
            MerchantId: settings.MerchantId,
            BranchCode: settings.BranchCode,
            Agent: settings.Agent)
        {
            PollInterval = settings.PollInterval,
            SaleResultTimeout = settings.SaleResultTimeout,
            AbsentResolveAfter = settings.AbsentResolveAfter,
            ZeroVatExemptionCode = settings.ZeroVatExemptionCode,
            CardPaymentType = settings.CardPaymentType,
            CardPaymentMethod = settings.CardPaymentMethod
        };
        return new PlusPayFiscalDevice(new HttpPlusPayApi(_httpClientFactory, options), options);
    }

    private IFiscalDevice CreateOdeal(FiscalDeviceProfileRow profile, string decryptedApiKey)
    {
        // Only the tenant id is captured, because the resolver runs later when the driver calls
        // it, not while the device is being created.
        var tenantId = profile.TenantId;
        // Fills the customer's City/Town from the tenant's registered address
        // (`il`/`ilce`); yields null when either part is missing.
        var customerAddressResolver = _db is null ? null : new Func<CancellationToken, Task<OdealCustomerAddress?>>(async ct =>
        {
            // Each resolver call opens its own connection and disposes it once the query finishes.
            using var conn = _db.Create();
            var address = await conn.QueryFirstOrDefaultAsync<TenantAddressRow>(
                new CommandDefinition("SELECT il AS \"City\", ilce AS \"Town\" FROM tenants WHERE id=@Id", new { Id = tenantId }, cancellationToken: ct));
            if (address is null || string.IsNullOrEmpty(address.City) || string.IsNullOrEmpty(address.Town))
            {
                return null;
            }

            return new OdealCustomerAddress(address.City!, address.Town!);
        });
        var options = _odealSettings.ToOptions(profile.SoftwareId, decryptedApiKey, profile.HardwareId, profile.TimeoutSeconds, customerAddressResolver);
        return new OdealFiscalDevice(new HttpOdealApi(_httpClientFactory, options), options);
    }

    /// <summary>
    /// Uses FiscalDeviceBehavior.Default, so callers of this overload always get SingleCardPreAdd
    /// switched off.
    /// </summary>
    public IFiscalDevice Create(FiscalDeviceProfileRow profile, string decryptedApiKey)
        => Create(profile, decryptedApiKey, FiscalDeviceBehavior.Default);

    /// <summary>
    /// Passes HardwareId to ResolveWirelessTerminal and takes the first item of the result as the
    /// terminal number. A null result throws before any client is built.
    /// </summary>
    private IFiscalDevice CreateWireless(FiscalDeviceProfileRow profile)
    {
        var terminalId = FiscalDeviceProfileEndpointRouteBuilderExtensions.ResolveWirelessTerminal(profile.HardwareId)?.Item1
            ?? throw new InvalidOperationException("Token kablosuz cihaz için terminal numarası (hardware_id) zorunludur.");
        var timeoutSeconds = profile.TimeoutSeconds;
        return new TokenFiscalAdapter(
            new TokenCloudClient(_httpClientFactory, _tokenCloudSettings.ToCloudOptions(terminalId, timeoutSeconds)),
            _tokenCloudSettings.ToConnectionOptions(timeoutSeconds),
            null,
            "token-x30-tr-wireless");
    }

    /// <summary>
    /// Matches the provider as an exact, case-sensitive string. A null or unlisted provider falls
    /// through to the last arm and throws, and a null shows as empty quotes in the message. Only
    /// the Hugin branch uses the behavior argument.
    /// </summary>
    public IFiscalDevice Create(FiscalDeviceProfileRow profile, string decryptedApiKey, FiscalDeviceBehavior behavior)
    {
        return profile.Provider switch
        {
            "mock-fiscal" => new MockFiscalDevice(new MockFiscalOptions { SerialNumber = profile.SerialNumber ?? "MOCK000000001" }),
            "hugin-s1-pclink" => new HuginS1PcLinkFiscalDevice(_httpClientFactory, new HuginConnectionOptions(
                Host: profile.Host ?? throw new InvalidOperationException("Hugin cihazı için IP adresi zorunludur."),
                Port: profile.Port ?? 4443,
                SoftwareId: profile.SoftwareId ?? string.Empty,
                HardwareId: profile.HardwareId ?? string.Empty,
                SerialNumber: profile.SerialNumber,
                CertificateFingerprint: profile.CertificateFingerprint,
                TimeoutSeconds: profile.TimeoutSeconds,
                CustomerCopyEnabled: profile.CustomerCopyEnabled,
                SingleCardPreAdd: behavior.SingleCardPreAdd,
                ExternalCardAsCash: profile.ExternalCardAsCash), _rejectSink, _loggerFactory?.CreateLogger<HuginS1PcLinkFiscalDevice>()),
            "pavo-n86-rest" => new PavoN86RestFiscalDevice(_httpClientFactory, new PavoConnectionOptions(
                Host: profile.Host ?? throw new InvalidOperationException("Pavo N86 cihazı için IP adresi zorunludur."),
                Port: profile.Port ?? 4567,
                SerialNumber: profile.SerialNumber,
                Fingerprint: string.IsNullOrWhiteSpace(profile.HardwareId) ? "MAYDAYPOS" : profile.HardwareId,
                CertificateFingerprint: profile.CertificateFingerprint,
                TimeoutSeconds: profile.TimeoutSeconds,
                CustomerCopyEnabled: profile.CustomerCopyEnabled), _rejectSink),
            "inpos-m530" => new InposM530FiscalDevice(_httpClientFactory, new InposM530ConnectionOptions(
                SidecarBaseUrl: _configuration["Fiscal:Inpos:SidecarBaseUrl"] ?? DefaultInposSidecarBaseUrl,
                SerialNumber: profile.SerialNumber ?? throw new InvalidOperationException("Inpos M530 için yazarkasa sicil no (serial_number) zorunludur."),
                DeviceNumber: uint.TryParse(profile.SoftwareId, out var deviceNumber) ? deviceNumber : 1,
                UdpLocalAddress: profile.Host ?? "0.0.0.0",
                UdpListenPort: profile.Port ?? 0,
                TimeoutSeconds: profile.TimeoutSeconds)),
            "odeal-d2d" => CreateOdeal(profile, decryptedApiKey),
            "pluspay-cloud" => CreatePlusPay(profile, decryptedApiKey),
            "token-x30-tr" => new TokenFiscalAdapter(
                new HttpTokenBridgeClient(_httpClientFactory, _tokenSettings.ToConnectionOptions(profile.SerialNumber, profile.TimeoutSeconds)),
                _tokenSettings.ToConnectionOptions(profile.SerialNumber, profile.TimeoutSeconds)),
            "token-x30-tr-wireless" => CreateWireless(profile),
            _ => throw new InvalidOperationException($"Bilinmeyen mali cihaz sağlayıcısı: '{profile.Provider}'.")
        };
    }
}
