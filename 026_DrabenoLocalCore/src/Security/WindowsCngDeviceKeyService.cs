/*
 * Creates or opens one named, non-exportable ECDSA P-256 signing key through Windows CNG. From it,
 * it derives a device identity: the base64 SubjectPublicKeyInfo plus the lowercase hex SHA-256 of
 * those bytes as the fingerprint. Lookups and creation walk four candidates in a fixed order (TPM
 * machine, TPM user, software machine, software user), and the first that holds or can create the
 * key wins, with its provider class recorded. The identity is cached per installation id under a
 * lock, SignChallenge reopens the key on every call, and recovery deletion clears the cache so the
 * next EnsureDeviceIdentity generates a fresh key.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// <see cref="IDeviceKeyService"/>'in Windows/CNG uygulaması. Önce
/// "Microsoft Platform Crypto Provider" (TPM 2.0) ile dener; başarısız olursa
/// "Microsoft Software Key Storage Provider" sağlayıcısına düşer ve bunu
/// <see cref="DeviceKeyProvider.SoftwareProtected"/> olarak işaretler.
///
/// <para>
/// Her sağlayıcıda önce makine düzeyi (<c>MachineKey</c>), sonra kullanıcı düzeyi anahtar
/// denenir. Anahtar dışa aktarılamaz ve yalnız imza için kullanılır.
/// </para>
/// </summary>
public sealed class WindowsCngDeviceKeyService : IDeviceKeyService
{
    /// <summary>
    /// Used when the constructor gets a null, empty or whitespace name; a different name makes
    /// existing machines look keyless, so they generate a new key.
    /// </summary>
    public const string DefaultKeyName = "Drabeno.DeviceKey.v1";

    private static readonly CngProvider TpmProvider = new("Microsoft Platform Crypto Provider");
    private static readonly CngProvider SoftwareProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    private readonly string _keyName;
    private readonly ILogger<WindowsCngDeviceKeyService> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Holds the last identity built, guarded by _lock, and is reused only when the installation id
    /// matches exactly.
    /// </summary>
    private DeviceIdentity? _cached;

    public WindowsCngDeviceKeyService(ILogger<WindowsCngDeviceKeyService> logger, string? keyName = null)
    {
        _logger = logger;
        _keyName = string.IsNullOrWhiteSpace(keyName) ? DefaultKeyName : keyName;
    }

    public DeviceIdentity EnsureDeviceIdentity(string installationId, DateTimeOffset now)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new DeviceKeyUnavailableException(
                "Cihaz anahtarı yalnızca Windows'ta desteklenir (CNG/TPM).");
        }

        lock (_lock)
        {
            // The comparison is ordinal, so an id differing only in case rebuilds the identity.
            // The key is found by name and reused, so the fingerprint stays the same and only the
            // installation id and timestamp change.
            if (_cached is not null &&
                string.Equals(_cached.InstallationId, installationId, StringComparison.Ordinal))
            {
                return _cached;
            }

            var (key, provider) = OpenOrCreate();
            try
            {
                using var ecdsa = new ECDsaCng(key);
                var publicKeySpki = ecdsa.ExportSubjectPublicKeyInfo();
                // SHA-256 yields 32 bytes, so the fingerprint is 64 lowercase hex characters, of
                // which the log below shows only the first 16.
                var fingerprint = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(publicKeySpki)).ToLowerInvariant();

                var identity = new DeviceIdentity(
                    installationId,
                    Convert.ToBase64String(publicKeySpki),
                    fingerprint,
                    provider,
                    SchemaVersion: 1,
                    now);
                _cached = identity;

                _logger.LogInformation(
                    "Cihaz anahtarı hazır (provider={Provider}, fingerprint={Fingerprint}).",
                    provider, fingerprint[..16]);

                return identity;
            }
            finally
            {
                // The CngKey handle is closed after every call; only the derived identity is kept,
                // never an open key.
                key.Dispose();
            }
        }
    }

    public byte[] SignChallenge(ReadOnlySpan<byte> challenge)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new DeviceKeyUnavailableException(
                "Cihaz anahtarı yalnızca Windows'ta desteklenir (CNG/TPM).");
        }

        // This only opens an existing key and never creates one, so a machine without the key
        // cannot produce a challenge signature.
        var existed = TryOpenExisting()
            ?? throw new DeviceKeyUnavailableException(
                "Cihaz anahtarı bulunamadı — possession proof üretilemez (clone/eksik anahtar).");
        var (key, _) = existed;
        try
        {
            using var ecdsa = new ECDsaCng(key);
            // Signs the SHA-256 hash of the challenge in fixed-width r||s form rather than DER: 64
            // bytes for P-256, made of two 32-byte halves.
            return ecdsa.SignData(
                challenge,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        finally
        {
            key.Dispose();
        }
    }

    public bool DeviceKeyExists()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var existed = TryOpenExisting();
        if (existed is null)
        {
            return false;
        }

        // Existence is tested by actually opening the key, so a key that no candidate can open
        // counts as absent; the handle is closed at once.
        existed.Value.Key.Dispose();
        return true;
    }

    /// <summary>
    /// Recovery: cihaz anahtarını siler ve önbelleğe alınmış kimliği temizler.
    /// İdempotenttir (anahtar zaten yoksa no-op).
    /// </summary>
    public void DeleteDeviceKeyForRecovery()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        lock (_lock)
        {
            // Runs under _lock so EnsureDeviceIdentity cannot cache an identity for a key being
            // deleted; only the key of the first matching candidate is deleted.
            var existed = TryOpenExisting();
            if (existed is not null)
            {
                using var key = existed.Value.Key;
                key.Delete();
                _logger.LogWarning("Cihaz anahtarı SİLİNDİ (recovery/reactivation).");
            }

            _cached = null;
        }
    }

    [SupportedOSPlatform("windows")]
    private (CngKey Key, DeviceKeyProvider Provider) OpenOrCreate()
    {
        // An existing key under any candidate is kept, even if a higher-priority provider could
        // now create one.
        return TryOpenExisting() is { } existing ? (existing.Key, existing.Provider) : CreateNew();
    }

    [SupportedOSPlatform("windows")]
    private (CngKey Key, DeviceKeyProvider Provider)? TryOpenExisting()
    {
        foreach (var (provider, options, mapped) in Candidates())
        {
            try
            {
                if (CngKey.Exists(_keyName, provider, options))
                {
                    return (CngKey.Open(_keyName, provider, options), mapped);
                }
            }
            catch (CryptographicException)
            {
                // Sağlayıcı bu makinede kullanılamıyor veya anahtar açılamıyor — sonraki adayı dene.
            }
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private (CngKey Key, DeviceKeyProvider Provider) CreateNew()
    {
        Exception? lastError = null;
        foreach (var (provider, options, mapped) in Candidates())
        {
            try
            {
                var parameters = new CngKeyCreationParameters
                {
                    Provider = provider,
                    KeyCreationOptions = options == CngKeyOpenOptions.MachineKey
                        ? CngKeyCreationOptions.MachineKey
                        : CngKeyCreationOptions.None,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                };
                var key = CngKey.Create(CngAlgorithm.ECDsaP256, _keyName, parameters);
                _logger.LogInformation("Cihaz anahtarı üretildi (provider={Provider}).", mapped);
                return (key, mapped);
            }
            catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // Only the last candidate's error is kept, and it becomes the inner exception when
                // all four attempts fail.
                lastError = ex;
            }
        }

        throw new DeviceKeyUnavailableException(
            "Cihaz anahtarı hiçbir CNG sağlayıcıda üretilemedi.", lastError);
    }

    /// <summary>
    /// Aday sağlayıcı sırası: önce TPM, sonra yazılım-korumalı CNG; her birinde önce
    /// makine düzeyi, sonra kullanıcı düzeyi anahtar.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<(CngProvider Provider, CngKeyOpenOptions Options, DeviceKeyProvider Mapped)> Candidates()
    {
        // Lookup, creation and recovery deletion all stop at the first candidate that works, so
        // this order decides which provider a machine ends up using.
        yield return (TpmProvider, CngKeyOpenOptions.MachineKey, DeviceKeyProvider.HardwareBacked);
        yield return (TpmProvider, CngKeyOpenOptions.None, DeviceKeyProvider.HardwareBacked);
        yield return (SoftwareProvider, CngKeyOpenOptions.MachineKey, DeviceKeyProvider.SoftwareProtected);
        yield return (SoftwareProvider, CngKeyOpenOptions.None, DeviceKeyProvider.SoftwareProtected);
    }
}
