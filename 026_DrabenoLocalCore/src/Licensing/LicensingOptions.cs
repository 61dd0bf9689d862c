/*
 * Holds licensing settings with built-in defaults and builds them from the "Licensing"
 * configuration section. FromConfiguration reads each key and, when it is absent, falls back to
 * the same value the property initializer uses. A directly constructed instance therefore matches
 * one built from empty configuration. The optional fallback API URL passes through
 * NormalizeOptionalApiUrl before it is stored.
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Licensing;

public sealed class LicensingOptions
{
    public string Provider { get; init; } = "LocalMock";
    /// <summary>
    /// Trial and grace lengths are whole days; OfflineTrustHours and CheckIntervalMinutes carry
    /// their units in their names. None of these values is range-checked here, so zero or negative
    /// values pass through unchanged.
    /// </summary>
    public int DefaultTrialDays { get; init; } = 30;
    public int DefaultGraceDays { get; init; } = 7;
    public int OfflineTrustHours { get; init; } = 72;
    public int CheckIntervalMinutes { get; init; } = 360;
    public bool EnableDeveloperSimulation { get; init; }
    /// <summary>
    /// Shares its default with LicenseOperationalOptions.ClockRollbackToleranceMinutes, but the two
    /// are separate properties and nothing here copies one into the other.
    /// </summary>
    public int ClockRollbackToleranceMinutes { get; init; } = 10;
    public string? SalesPhone { get; init; }
    public string? SalesWhatsApp { get; init; }

    public int HeartbeatIntervalMinutes { get; init; } = 5;

    /// <summary>
    /// These public constants are used by both the property initializers below and the
    /// FromConfiguration fallbacks, so each retry default is defined once.
    /// </summary>
    public const int DefaultActivationRetryMinDelaySeconds = 5;
    public const int DefaultActivationRetryMaxDelaySeconds = 300;
    public const double DefaultActivationRetryMultiplier = 2.0;
    public const double DefaultActivationRetryJitterRatio = 0.2;
    public const int DefaultActivationRetryMaxTotalWaitSeconds = 3600;

    public string PublicApiBaseUrl { get; init; } = "https://licensing.example";
    /// <summary>
    /// Null means no fallback URL. EnableFallbackPublicApi defaults to true whether or not a URL is
    /// set.
    /// </summary>
    public string? FallbackPublicApiBaseUrl { get; init; }
    public bool EnableFallbackPublicApi { get; init; } = true;
    public string SupportEmail { get; init; } = "support@vendor.example";
    public int ActivationRetryMinDelaySeconds { get; init; } = DefaultActivationRetryMinDelaySeconds;
    public int ActivationRetryMaxDelaySeconds { get; init; } = DefaultActivationRetryMaxDelaySeconds;
    public double ActivationRetryMultiplier { get; init; } = DefaultActivationRetryMultiplier;
    public double ActivationRetryJitterRatio { get; init; } = DefaultActivationRetryJitterRatio;
    public int ActivationRetryMaxTotalWaitSeconds { get; init; } = DefaultActivationRetryMaxTotalWaitSeconds;
    public bool TrustAzureRootFallbackOnlyIfChainValid { get; init; }
    public bool AllowMissingActivationSignatureInDevelopment { get; init; }
    public string MockUnlockCode { get; init; } = "<mock-unlock-code>";

    /// <summary>
    /// The first keys are read through the section and the later ones through full "Licensing:..."
    /// paths on the root configuration; both address the same settings. If a key holds a value that
    /// cannot be converted to the property type, GetValue throws rather than falling back to the
    /// default.
    /// </summary>
    public static LicensingOptions FromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection("Licensing");

        // String settings read with the indexer (PublicApiBaseUrl, SupportEmail, MockUnlockCode)
        // take the default only when the key is missing. A present value is stored as-is, without
        // trimming.
        return new LicensingOptions
        {
            Provider = section.GetValue<string>("Provider") ?? "LocalMock",
            DefaultTrialDays = section.GetValue("DefaultTrialDays", 30),
            DefaultGraceDays = section.GetValue("DefaultGraceDays", 7),
            OfflineTrustHours = section.GetValue("OfflineTrustHours", 72),
            CheckIntervalMinutes = section.GetValue("CheckIntervalMinutes", 360),
            EnableDeveloperSimulation = section.GetValue("EnableDeveloperSimulation", false),
            ClockRollbackToleranceMinutes = section.GetValue("ClockRollbackToleranceMinutes", 10),
            SalesPhone = section.GetValue<string?>("SalesPhone", null),
            SalesWhatsApp = section.GetValue<string?>("SalesWhatsApp", null),
            HeartbeatIntervalMinutes = section.GetValue("HeartbeatIntervalMinutes", 5),
            PublicApiBaseUrl = configuration["Licensing:PublicApiBaseUrl"] ?? "https://licensing.example",
            FallbackPublicApiBaseUrl = NormalizeOptionalApiUrl(
                configuration["Licensing:FallbackPublicApiBaseUrl"]),
            EnableFallbackPublicApi = configuration.GetValue("Licensing:EnableFallbackPublicApi", true),
            SupportEmail = configuration["Licensing:SupportEmail"] ?? "support@vendor.example",
            ActivationRetryMinDelaySeconds = configuration.GetValue(
                "Licensing:ActivationRetryMinDelaySeconds",
                DefaultActivationRetryMinDelaySeconds),
            ActivationRetryMaxDelaySeconds = configuration.GetValue(
                "Licensing:ActivationRetryMaxDelaySeconds",
                DefaultActivationRetryMaxDelaySeconds),
            ActivationRetryMultiplier = configuration.GetValue(
                "Licensing:ActivationRetryMultiplier",
                DefaultActivationRetryMultiplier),
            ActivationRetryJitterRatio = configuration.GetValue(
                "Licensing:ActivationRetryJitterRatio",
                DefaultActivationRetryJitterRatio),
            ActivationRetryMaxTotalWaitSeconds = configuration.GetValue(
                "Licensing:ActivationRetryMaxTotalWaitSeconds",
                DefaultActivationRetryMaxTotalWaitSeconds),
            TrustAzureRootFallbackOnlyIfChainValid = configuration.GetValue(
                "Licensing:TrustAzureRootFallbackOnlyIfChainValid",
                false),
            AllowMissingActivationSignatureInDevelopment = configuration.GetValue(
                "Licensing:AllowMissingActivationSignatureInDevelopment",
                false),
            MockUnlockCode = configuration["Licensing:MockUnlockCode"] ?? "<mock-unlock-code>"
        };
    }

    /// <summary>Boş değer null olur; sondaki "/" atılır.</summary>
    private static string? NormalizeOptionalApiUrl(string? value)
    {
        // Trimming first makes whitespace-only input null as well, and TrimEnd removes every
        // trailing slash, so " /api// " becomes "/api".
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed.TrimEnd('/');
    }
}
