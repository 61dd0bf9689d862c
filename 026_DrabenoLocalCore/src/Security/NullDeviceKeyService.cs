using Drabeno.LocalCore.Licensing;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Windows-dışı (Linux/macOS) platformlar için cihaz anahtarı servisi — fail-closed.
/// LocalCore Windows'ta hedeflenir; bu sınıf diğer platformlarda DI'ın çözülebilmesi
/// için var olur, ancak gerçek anahtar işlemi güvenlik şartları (TPM) gereği desteklenmez
/// ve üretim yolunda asla kullanılmamalıdır.
/// </summary>
public sealed class NullDeviceKeyService : IDeviceKeyService
{
    public DeviceIdentity EnsureDeviceIdentity(string installationId, DateTimeOffset now) =>
        throw new DeviceKeyUnavailableException(
            "Cihaz anahtarı bu platformda kullanılamaz (Windows-dışı).");

    public byte[] SignChallenge(ReadOnlySpan<byte> challenge) =>
        throw new DeviceKeyUnavailableException(
            "Cihaz anahtarı bu platformda kullanılamaz (Windows-dışı).");

    /// <summary>
    /// Reports no key instead of throwing, so callers that only check for a key, such as the
    /// device-identity endpoint, still get a normal answer on this platform.
    /// </summary>
    public bool DeviceKeyExists() => false;
}
