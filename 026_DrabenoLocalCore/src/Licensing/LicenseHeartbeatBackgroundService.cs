/*
 * Runs one loop after startup readiness. Each round builds a payload from the installation
 * identity, the stored license state, the terminal health text and the device capabilities, then
 * sends it to the provider. A successful result goes to the refresh service. Each failed round is
 * logged and the loop continues. Rounds are paced by the trigger, which ends a wait early when
 * woken and otherwise times out after the interval.
 */
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Kiosk;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Lisans heartbeat'i: hazır olunca, sonra her HeartbeatIntervalMinutes'ta ve
/// <see cref="LicenseHeartbeatTrigger"/> uyandırdıkça sağlayıcıya gönderilir; yanıttaki imzalı belge
/// yenilemedeki gibi uygulanır. Başarısız tur yalnız loglanır.
/// </summary>
public sealed class LicenseHeartbeatBackgroundService(
    ILicenseProvider provider, IInstallationIdentityService identity, ILicenseRepository repo,
    ILicenseRefreshService refresh, DeviceCapabilitiesCollector capabilities, ITerminalHealthReporter terminalHealth,
    LicenseHeartbeatTrigger trigger, LicensingOptions options, DegradedModeState degraded, StartupState startup,
    ILogger<LicenseHeartbeatBackgroundService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the readiness wait returns false, the service stops without ever sending a
        // heartbeat.
        if (!await StartupReadiness.WaitAsync(startup, degraded, logger, "lisans heartbeat", stoppingToken)) return;
        // Clamped to at least one minute: a configured 0 or -5 still waits 1 minute, so the loop
        // never spins.
        var interval = TimeSpan.FromMinutes(Math.Max(1, options.HeartbeatIntervalMinutes));
        while (true)
        {
            try
            {
                var installation = await identity.EnsureInstallationAsync(stoppingToken);
                var state = await repo.GetStateAsync(installation.InstallationId, stoppingToken);
                // With no stored state yet, the payload carries document version 0, status
                // "Unknown" and no last validation time.
                var payload = new HeartbeatPayload(installation.ApplicationVersion, installation.OsVersion,
                    state?.LicenseDocumentVersion ?? 0, state?.Status.ToString() ?? "Unknown",
                    state?.LastSuccessfulValidationAtUtc, await terminalHealth.DescribeAsync(stoppingToken),
                    Capabilities: await capabilities.CollectAsync(stoppingToken));
                var result = await provider.SendHeartbeatAsync(installation.InstallationId, payload, stoppingToken);
                // Only successful results reach ApplyProviderResultAsync. On a rejected heartbeat
                // this loop only logs the reason code.
                if (result.Success) await refresh.ApplyProviderResultAsync(result, stoppingToken);
                else logger.LogWarning("Lisans heartbeat kabul edilmedi: {Code}", result.ReasonCode);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded from this catch, so during shutdown it propagates out
                // instead of being logged as a failed round.
                logger.LogWarning(ex, "Lisans heartbeat gönderilemedi; sonraki turda yeniden denenecek.");
            }
            // The wake-or-timeout result is ignored, because both cases start the next round. Only
            // cancellation ends the service.
            try { await trigger.WaitAsync(interval, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
