using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Licensing;

public sealed class LicensingOptions
{
    public string Provider { get; init; } = "LocalMock";
    public int DefaultTrialDays { get; init; } = 14;
    public int DefaultGraceDays { get; init; } = 7;
    public int OfflineTrustHours { get; init; } = 72;
    public int CheckIntervalMinutes { get; init; } = 360;
    public bool EnableDeveloperSimulation { get; init; }
    public int ClockRollbackToleranceMinutes { get; init; } = 10;
    public string? SalesPhone { get; init; }
    public string? SalesWhatsApp { get; init; }

    public int HeartbeatIntervalMinutes { get; init; } = 5;

    /// <summary>
    /// Reads the "Licensing" section. Every missing key falls back to the same default as its
    /// property initializer, so an absent section yields all defaults.
    /// </summary>
    public static LicensingOptions FromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection("Licensing");

        return new LicensingOptions
        {
            Provider = section.GetValue<string>("Provider") ?? "LocalMock",
            DefaultTrialDays = section.GetValue("DefaultTrialDays", 14),
            DefaultGraceDays = section.GetValue("DefaultGraceDays", 7),
            OfflineTrustHours = section.GetValue("OfflineTrustHours", 72),
            CheckIntervalMinutes = section.GetValue("CheckIntervalMinutes", 360),
            EnableDeveloperSimulation = section.GetValue("EnableDeveloperSimulation", false),
            ClockRollbackToleranceMinutes = section.GetValue("ClockRollbackToleranceMinutes", 10),
            SalesPhone = section.GetValue<string?>("SalesPhone", null),
            SalesWhatsApp = section.GetValue<string?>("SalesWhatsApp", null),
            HeartbeatIntervalMinutes = section.GetValue("HeartbeatIntervalMinutes", 5),
        };
    }
}
