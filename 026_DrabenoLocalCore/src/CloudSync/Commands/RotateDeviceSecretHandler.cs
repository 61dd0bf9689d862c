using Drabeno.LocalCore.Licensing;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

/// <summary>
/// <c>RotateDeviceSecret</c>: cloud'a giden imzalı isteklerde kullanılan cihaz sırrını değiştirir.
///
/// <para>Yeni sır <b>hiçbir log, hata ya da sonuç metnine alınmaz</b>; dışarıya yalnızca parmak izi ve
/// zaman damgaları raporlanır.</para>
///
/// <para>Eski sır <see cref="CloudSyncSettingsStore.PreviousSecretWindow"/> boyunca geçerli kalır; yeni sır
/// hemen devreye alınır.</para>
///
/// <para>Aynı sır tekrar gelirse (redelivery) değişiklik yapılmadan <b>Applied</b> döner.</para>
/// </summary>
public sealed class RotateDeviceSecretHandler : ICommandHandler
{
    public const string SecretMissing = "SECRET_MISSING";
    public const string SecretTooShort = "SECRET_TOO_SHORT";

    /// <summary>
    /// Komut bu kasaya değil farklı bir kuruluma adresli; sır değiştirilmeden reddedilir.
    /// </summary>
    public const string WrongInstallation = "WRONG_INSTALLATION";

    /// <summary>
    /// Asgari sır uzunluğu.
    /// </summary>
    public const int MinSecretLength = 16;

    private readonly CloudSyncSettingsStore _settings;
    private readonly ILogger<RotateDeviceSecretHandler> _log;
    private readonly IInstallationIdentityService? _identity;

    /// <summary>
    /// Without an identity service the ownership check never runs.
    /// </summary>
    public RotateDeviceSecretHandler(CloudSyncSettingsStore settings, ILogger<RotateDeviceSecretHandler> log,
        string commandType = "RotateDeviceSecret", IInstallationIdentityService? identity = null)
    {
        _settings = settings;
        _log = log;
        CommandType = commandType;
        _identity = identity;
    }

    public string CommandType { get; }

    /// <summary>
    /// Envelope expectedVersion'ı kullanılmıyor.
    /// </summary>
    public bool RequiresExpectedVersion => false;

    /// <summary>
    /// SQL'e dokunmuyor; serializable işlem gerekmez.
    /// </summary>
    public bool RequiresSerializableTransaction => false;

    public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
    {
        // Sahiplik (WRONG_INSTALLATION): payload.installationId veya (yoksa) AggregateId bu komutu geçerli
        // kurulumun InstallationId'siyle karşılaştırır. Eşleşmezse sır ve kurulum durumuna dokunmadan reddet.
        // identity null ise kontrol atlanır.
        if (_identity is not null)
        {
            // The payload field takes precedence over AggregateId, even when the two differ.
            string? target = CommandPayload.Str(ctx.Payload, "installationId")?.Trim();
            if (string.IsNullOrEmpty(target))
            {
                target = ctx.Command.AggregateId?.Trim();
            }

            // When neither installationId nor AggregateId is present, the ownership check is
            // skipped and rotation goes ahead.
            if (!string.IsNullOrEmpty(target))
            {
                InstallationRecord installation = await _identity.EnsureInstallationAsync(ct);
                // A fallback record cannot confirm ownership. The command fails as retryable so it
                // is retried later, rather than being judged a mismatch and rejected for good.
                if (installation.IsFallback)
                {
                    // Kimlik hazır değil — sır dokunulmadan retryable bırak.
                    return CommandOutcome.Failed("IDENTITY_NOT_READY", "Kasa kimliği henüz hazır değil.", retryable: true);
                }
                // Comparison is ordinal, so it is case-sensitive after trimming.
                if (!string.Equals(target, installation.InstallationId, StringComparison.Ordinal))
                {
                    _log.LogWarning("RotateDeviceSecret {Id} başka kuruluma ait; sır değiştirilmedi.", ctx.Command.CommandId);
                    return CommandOutcome.Failed(WrongInstallation, "Komut bu kasaya ait değil; sır değiştirilmedi.", retryable: false);
                }
            }
        }

        // payload.newSecret birincil; deviceSecret/secret geriye dönük alternatif. Bu değer hiçbir çıktıya
        // (sonuç, log, hata metni) geçirilmez.
        var newSecret = CommandPayload.Str(ctx.Payload, "newSecret")
                        ?? CommandPayload.Str(ctx.Payload, "deviceSecret")
                        ?? CommandPayload.Str(ctx.Payload, "secret");

        // Geçersiz girdide mevcut sır korunur; komut kalıcı hata (retryable:false) ile kapanır.
        if (string.IsNullOrWhiteSpace(newSecret))
        {
            return CommandOutcome.Failed(SecretMissing, "Yeni cihaz sırrı payload'da yok (newSecret).",
                retryable: false);
        }

        // Trimming happens before the length check and before comparing or storing. Padding
        // therefore never counts toward the minimum: "  abc  " is 3 characters and is rejected.
        newSecret = newSecret.Trim();
        if (newSecret.Length < MinSecretLength)
        {
            // Asla mevcut sırrı veya girdiğin değeri açıklamaz — yalnızca eşiğin kuralı.
            return CommandOutcome.Failed(SecretTooShort,
                $"Yeni cihaz sırrı en az {MinSecretLength} karakter olmalı.", retryable: false);
        }

        // Zaten güncel mi? Aynı sırla tekrar gelen bir komut sırrı değiştirmez — PreviousSecretWindow uzatılmaz,
        // yalnızca mevcut parmak izi raporlanır.
        CloudSyncSettings before = await _settings.GetAsync(ct);
        // Ordinal comparison against the trimmed value, so a redelivery that differs only by
        // surrounding whitespace counts as the same secret. If GetAsync returns null, the command
        // falls through to a real rotation.
        if (before is not null && string.Equals(before.DeviceSecret, newSecret, StringComparison.Ordinal))
        {
            // Only the fingerprint is logged and returned, never the secret.
            var currentFingerprint = CloudRequestSignature.Fingerprint(newSecret);
            _log.LogInformation("RotateDeviceSecret {Id}: sır zaten güncel (parmak izi {Fingerprint}); değişiklik yapılmadı.",
                ctx.Command.CommandId, currentFingerprint);
            return CommandOutcome.Applied(new
            {
                fingerprint = currentFingerprint,
                rotatedAt = before.SecretRotatedAt,
                previousValidUntil = before.SecretRotatedAt is { } rotated ? rotated + CloudSyncSettingsStore.PreviousSecretWindow : (DateTimeOffset?)null,
                rotated = false,
            });
        }

        // ctx.Now becomes the rotation time, and the previous secret's validity window is measured
        // from it.
        var result = await _settings.RotateSecretAsync(newSecret, ctx.Now, ct);
        _log.LogInformation(
            "RotateDeviceSecret {Id}: cihaz sırrı döndürüldü (yeni parmak izi {New}, önceki {Old}); önceki sır {Until:O} tarihine kadar geçerli. Sır DPAPI ile korunarak saklandı, hiçbir yere düz yazılmadı.",
            ctx.Command.CommandId, result.Fingerprint, result.PreviousFingerprint ?? "(yok)", result.PreviousValidUntil);

        // Sonuç yalnızca RotateSecretAsync'in döndürdüğü parmak izi ve zamanlardan üretilir; yeni sırrı içermez.
        return CommandOutcome.Applied(new
        {
            fingerprint = result.Fingerprint,
            previousFingerprint = result.PreviousFingerprint,
            rotatedAt = result.RotatedAt,
            previousValidUntil = result.PreviousValidUntil,
            rotated = true,
        });
    }
}
