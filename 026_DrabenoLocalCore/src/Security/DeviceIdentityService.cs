/*
 * Defines the data that describes a device identity and the registration request built from it,
 * along with an exception for when the device key cannot be used. The constructors only pass the
 * message and inner exception to the base class.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Drabeno.LocalCore.Security;

public sealed record DeviceIdentity(
    string InstallationId,
    string PublicKeyBase64,
    string PublicKeyFingerprint,
    DeviceKeyProvider Provider,
    int SchemaVersion,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>
    /// Schema version 1, which FromIdentity writes into every registration request.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}

public sealed record DeviceRegistrationRequest(
    string InstallationId,
    string PublicKeyBase64,
    string PublicKeyFingerprint,
    DeviceKeyProvider KeyProvider,
    string AppVersion,
    string Platform,
    int SchemaVersion)
{
    /// <summary>
    /// Copies the identity's key fields and sets the platform to the fixed "windows-x64". The
    /// schema version comes from CurrentSchemaVersion, not from identity.SchemaVersion.
    /// </summary>
    public static DeviceRegistrationRequest FromIdentity(DeviceIdentity identity, string appVersion)
        => new(identity.InstallationId, identity.PublicKeyBase64,
            identity.PublicKeyFingerprint, identity.Provider,
            appVersion, "windows-x64",
            DeviceIdentity.CurrentSchemaVersion);
}

public sealed class DeviceKeyUnavailableException : Exception
{
    public DeviceKeyUnavailableException(string message) : base(message)
    {
    }

    public DeviceKeyUnavailableException(string message, Exception inner) : base(message, inner)
    {
    }
}
