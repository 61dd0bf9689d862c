namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Sır rotasyonunun sonucu: yeni ve önceki sırrın parmak izleri, rotasyon anı ve önceki sırrın geçerli kaldığı son an.
/// </summary>
public sealed record DeviceSecretRotationResult(
    string Fingerprint,
    string PreviousFingerprint,
    DateTimeOffset RotatedAt,
    DateTimeOffset PreviousValidUntil);
