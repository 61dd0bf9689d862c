/*
 * Holds the settings for central catalog access and builds them from the "CentralCatalog"
 * configuration section. FromConfiguration reads each key with the same fallback that the property
 * initializers use, so a missing key gives the same value as a default-constructed instance.
 * Enabled defaults to false, while the contribute, demand signal and enrichment switches default
 * to true. BaseUrl and DeviceToken stay null when absent.
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.CentralCatalog;

public sealed class CentralCatalogOptions
{
    public string? BaseUrl { get; init; }
    public bool Enabled { get; init; }
    public int TimeoutSeconds { get; init; } = 3;
    public string? DeviceToken { get; init; }
    public bool ContributeEnabled { get; init; } = true;
    public bool DemandSignalsEnabled { get; init; } = true;
    public int ContributeIntervalMinutes { get; init; } = 15;
    public int DemandSignalIntervalHours { get; init; } = 6;
    public int DemandBackfillWeeks { get; init; } = 12;
    public bool EnrichmentEnabled { get; init; } = true;
    public int EnrichmentIntervalMinutes { get; init; } = 30;

    public static CentralCatalogOptions FromConfiguration(IConfiguration configuration)
    {
        // GetSection returns an empty section rather than null when the key is absent, so every
        // GetValue below falls back to its default.
        var section = configuration.GetSection("CentralCatalog");
        return new CentralCatalogOptions
        {
            BaseUrl = section.GetValue<string?>("BaseUrl"),
            Enabled = section.GetValue("Enabled", false),
            TimeoutSeconds = section.GetValue("TimeoutSeconds", 3),
            DeviceToken = section.GetValue<string?>("DeviceToken"),
            ContributeEnabled = section.GetValue("ContributeEnabled", true),
            DemandSignalsEnabled = section.GetValue("DemandSignalsEnabled", true),
            ContributeIntervalMinutes = section.GetValue("ContributeIntervalMinutes", 15),
            DemandSignalIntervalHours = section.GetValue("DemandSignalIntervalHours", 6),
            DemandBackfillWeeks = section.GetValue("DemandBackfillWeeks", 12),
            EnrichmentEnabled = section.GetValue("EnrichmentEnabled", true),
            EnrichmentIntervalMinutes = section.GetValue("EnrichmentIntervalMinutes", 30),
        };
    }
}
