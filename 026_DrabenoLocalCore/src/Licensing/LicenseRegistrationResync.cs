/*
 * Requests a redo of the central license registration: it clears the stored device credential,
 * wakes the heartbeat trigger and logs the reason. Failures other than cancellation are logged as
 * warnings and swallowed, while cancellation propagates to the caller.
 */
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

public sealed class LicenseRegistrationResync : ILicenseRegistrationResync
{
    private readonly IDeviceCredentialStore _credentialStore;
    private readonly LicenseHeartbeatTrigger _heartbeatTrigger;
    private readonly ILogger<LicenseRegistrationResync> _logger;

    public LicenseRegistrationResync(
        IDeviceCredentialStore credentialStore,
        LicenseHeartbeatTrigger heartbeatTrigger,
        ILogger<LicenseRegistrationResync> logger)
    {
        _credentialStore = credentialStore;
        _heartbeatTrigger = heartbeatTrigger;
        _logger = logger;
    }

    public async Task RequestAsync(string reason, CancellationToken ct)
    {
        try
        {
            // The credential is cleared before Wake is called, so the heartbeat is not woken if
            // clearing throws.
            await _credentialStore.ClearAsync(ct).ConfigureAwait(false);
            _heartbeatTrigger.Wake();
            _logger.LogInformation("Merkezi lisans kaydı yenileme istendi ({Reason}); device token temizlendi, heartbeat uyandırıldı.", reason);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Merkezi lisans kaydı yenileme isteği uygulanamadı ({Reason}).", reason);
        }
    }
}
