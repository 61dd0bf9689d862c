/*
 * Stands in for a license server: registration, refresh and heartbeat each complete at once with a
 * Configured result and send nothing anywhere. Registration and refresh first check the
 * configuration and log a warning when developer simulation is enabled outside the Development
 * environment; heartbeat skips that check. The injected options and environment are read again on
 * every such call.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

public sealed class LocalMockLicenseProvider : ILicenseProvider
{
    private readonly IHostEnvironment _environment;
    private readonly LicensingOptions _options;
    private readonly ILogger<LocalMockLicenseProvider> _logger;

    public LocalMockLicenseProvider(IHostEnvironment environment, LicensingOptions options, ILogger<LocalMockLicenseProvider> logger)
    {
        _environment = environment;
        _options = options;
        _logger = logger;
    }

    public Task<LicenseProviderResult> RegisterInstallationAsync(InstallationRegistration registration, CancellationToken ct)
    {
        LogIfSimulationDisabledOutsideDev();
        return Task.FromResult(LicenseProviderResult.Configured());
    }

    public Task<LicenseProviderResult> RefreshLicenseAsync(string installationId, CancellationToken ct)
    {
        LogIfSimulationDisabledOutsideDev();
        return Task.FromResult(LicenseProviderResult.Configured());
    }

    public Task<LicenseProviderResult> SendHeartbeatAsync(string installationId, HeartbeatPayload payload, CancellationToken ct)
        => Task.FromResult(LicenseProviderResult.Configured());

    private void LogIfSimulationDisabledOutsideDev()
    {
        // The warning repeats on each register or refresh call while the setting stays on; it
        // neither blocks the call nor changes its result.
        if (_options.EnableDeveloperSimulation && !_environment.IsDevelopment())
            _logger.LogWarning("Licensing:EnableDeveloperSimulation=true PRODUCTION ortamında ayarlanmış. Simülasyon endpoint'leri yine de Development dışında map edilmez, ancak bu yapılandırma düzeltilmelidir.");
    }
}
