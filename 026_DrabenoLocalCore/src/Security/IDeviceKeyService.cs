namespace Drabeno.LocalCore.Security;

/// <summary>Dışa aktarılamayan cihaz anahtarı: kimlik üretimi, sahiplik imzası ve varlık sorgusu.</summary>
public interface IDeviceKeyService
{
    DeviceIdentity EnsureDeviceIdentity(string installationId, DateTimeOffset now);

    byte[] SignChallenge(ReadOnlySpan<byte> challenge);

    bool DeviceKeyExists();
}
