/*
 * Disables the patron tunnel on this installation when the cloud sends a command to do so. The
 * handler first makes sure the installation identity is ready. It then checks the command's target
 * against this installation. Next it reads the current cloud-sync settings to choose an optional
 * cloud base URL, and passes that URL to the patron service's disable call. A failed central
 * revoke comes back as a retryable failure with local state left as is. Otherwise the result is
 * applied and reported as DISABLED or UNCHANGED.
 */
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Patron;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <c>PatronTunnelDisable</c> komutu: patrona ait tüneli iptal eder. Komutun
/// hedefi bu kasa değilse uygulanmaz; merkezi iptal başarısız olursa komut
/// yeniden denenir.
/// </summary>
public sealed class PatronTunnelDisableHandler(
    IPatronInstallationService patron,
    IInstallationIdentityService identity,
    ICloudSyncRuntime runtime,
    ILogger<PatronTunnelDisableHandler> log) : ICommandHandler
{
    /// <summary>
    /// Returned by CommandType and used as the prefix in every log line of this handler.
    /// </summary>
    public const string Type = "PatronTunnelDisable";
    /// <summary>
    /// Non-retryable failure code, returned when the command names a different installation.
    /// </summary>
    public const string WrongInstallation = "WRONG_INSTALLATION";
    /// <summary>
    /// Retryable failure code, returned when the patron service reports that the central revoke
    /// failed.
    /// </summary>
    public const string CentralRevokeFailed = "CENTRAL_REVOKE_FAILED";

    public string CommandType => Type;

    /// <summary>Idempotent aksiyon komutu (sürüm denetimi yok).</summary>
    public bool RequiresExpectedVersion => false;

    /// <summary>Serializable transaction'a ihtiyaç duymaz.</summary>
    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // Hedef doğrulaması: komutun hedefi (payload installationId, yoksa
        // aggregateId) bu kasa değilse uygulanmaz.
        InstallationRecord inst = await identity.EnsureInstallationAsync(ct);
        // A fallback identity cannot be compared against a target, so the command fails as
        // retryable instead of being applied or rejected.
        if (inst.IsFallback)
            return CommandOutcome.Failed("IDENTITY_NOT_READY", "Kasa kimliği henüz hazır değil.", retryable: true);
        // A whitespace-only installationId trims to empty, so the aggregate id is used in its
        // place.
        string? target = CommandPayload.Str(ctx.Payload, "installationId")?.Trim();
        if (string.IsNullOrEmpty(target))
            target = ctx.Command.AggregateId?.Trim();
        // When both sources are empty the command is applied without a target check. Otherwise the
        // comparison is ordinal and case-sensitive, so "ABC" and "abc" count as different
        // installations.
        if (!string.IsNullOrEmpty(target) && !string.Equals(target, inst.InstallationId, StringComparison.Ordinal))
        {
            log.LogWarning("PatronTunnelDisable başka kuruluma ait ({Target}); bu kasada uygulanmadı.", target);
            return CommandOutcome.Failed(WrongInstallation, "Komut bu kasaya ait değil.", retryable: false);
        }

        // Etkin bulut taban adresi; bulut çalışır durumda değilse null kalır
        // ve QR taban adresi değişmez.
        string? cloudBaseUrl = null;
        // Reading the runtime settings is best-effort. Any failure other than cancellation leaves
        // cloudBaseUrl null and the disable still goes ahead.
        try
        {
            CloudSyncEffective eff = runtime.Current();
            // A base URL is passed only when sync is operational and a non-blank device secret is
            // present.
            if (eff.IsOperational && !string.IsNullOrWhiteSpace(eff.DeviceSecret))
                cloudBaseUrl = eff.BaseUrl;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogDebug(ex, "Bulut ayarı okunamadı; QR taban adresi değiştirilmeyecek.");
        }

        // The reason is only written to the log and does not affect the disable.
        string? reason = CommandPayload.Str(ctx.Payload, "reason");
        PatronTunnelDisableResult result = await patron.DisableTunnelAsync(cloudBaseUrl, ct);

        // Merkezi iptal başarısız: yerel durum korunur, komut yeniden denenir.
        if (result.RevokeFailed)
        {
            log.LogWarning("PatronTunnelDisable (komut {Id}): merkezi tünel iptali başarısız; " +
                           "yerel durum korundu, yeniden denenecek.", ctx.Command.CommandId);
            return CommandOutcome.Failed(CentralRevokeFailed,
                "Merkezi tünel iptali (provisioning-api) başarısız; yeniden denenecek.", retryable: true);
        }

        log.LogInformation("PatronTunnelDisable (komut {Id}, neden: {Reason}): {Status}.",
            ctx.Command.CommandId, reason ?? "-", result.Changed ? "DISABLED" : "UNCHANGED");
        // Both result shapes carry the same four fields. The UNCHANGED shape fills them with a
        // null hostname, a null centralRevoked and false.
        return CommandOutcome.Applied(result.Changed
            ? new { status = "DISABLED", previousHostname = result.PreviousHostname,
                centralRevoked = result.CentralRevoked, qrBaseUrlMovedToCloud = result.QrBaseUrlMovedToCloud }
            : new { status = "UNCHANGED", previousHostname = (string?)null,
                centralRevoked = (bool?)null, qrBaseUrlMovedToCloud = false });
    }
}
