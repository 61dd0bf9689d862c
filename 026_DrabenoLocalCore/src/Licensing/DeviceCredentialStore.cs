/*
 * Stores one device credential in a file under the license directory: it is serialized to JSON,
 * wrapped for the platform, and written to a temp file that is then renamed into place. Load and
 * Save share one semaphore. Load returns null when the file is missing, unreadable, undecryptable
 * or malformed, so callers fall back to activation. Protect and Unprotect have to take the same
 * branch, because a file written under one scheme is unreadable under another.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;
using Drabeno.LocalCore.Platform;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Cihaz token'ını diskten okur/yazar. Dosya: lisans dizininde `device-credential.dat`.
///
/// <para>Windows: DPAPI makine kapsamlı ProtectedData. Windows dışında `DRABENO_SECRET_KEY_FILE`
/// ayarlıysa o anahtarla AES-GCM zarfı; ayarlı değilse içerik olduğu gibi yazılır.</para>
/// </summary>
public sealed class DeviceCredentialStore : IDeviceCredentialStore
{
    /// <summary>
    /// DPAPI receives this entropy on both Protect and Unprotect. If it changes, existing files
    /// fail with CryptographicException, which turns into a null load.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.LocalCore.DeviceCredential.v1");

    /// <summary>AEAD associated data (DPAPI entropy gibi domain binding).</summary>
    private static readonly byte[] AndroidAssociatedData =
        Encoding.UTF8.GetBytes("Drabeno.LocalCore.DeviceCredential.v1");

    private readonly string _path;
    private readonly Microsoft.Extensions.Logging.ILogger<DeviceCredentialStore> _logger;
    /// <summary>
    /// Capacity 1 makes Load and Save on this instance exclusive with each other. ClearAsync does
    /// not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DeviceCredentialStore(
        IAppDataPaths paths,
        Microsoft.Extensions.Logging.ILogger<DeviceCredentialStore> logger)
    {
        _path = Path.Combine(paths.LicenseDirectory, "device-credential.dat");
        _logger = logger;
    }

    public async Task<DeviceCredential?> LoadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A missing file is the normal state before activation, so it returns null without
            // logging a warning.
            if (!File.Exists(_path))
            {
                return null;
            }

            var wrapped = await File.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);
            var json = Unprotect(wrapped);
            // A null from Unprotect means decryption failed. If the bytes are not valid JSON, for
            // example ciphertext read back after the key variable was removed, Deserialize throws
            // JsonException, which the catch below handles.
            return json is null ? null : JsonSerializer.Deserialize<DeviceCredential>(json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Bozuk/okunmaz dosya: cihaz tekrar aktivasyona düşer; uygulamayı çökertme.
            _logger.LogWarning(ex, "Device credential dosyası okunamadı; token yok sayılıyor.");
            // Exceptions outside this filter propagate to the caller, cancellation included.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(DeviceCredential credential, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(credential);
            var wrapped = Protect(json);

            // Atomik yazım: önce tmp, sonra rename.
            var temp = _path + ".tmp";
            // The temp file sits beside the target, so a reader sees either the old file or the
            // new one, never a partial write. A crash can leave the .tmp file behind, and the next
            // save overwrites it.
            await File.WriteAllBytesAsync(temp, wrapped, ct).ConfigureAwait(false);
            File.Move(temp, _path, overwrite: true);
            _logger.LogInformation(
                "Device credential kaydedildi (installation_id={InstallationId}, token={MaskedToken}).",
                Mask(credential.InstallationId), MaskToken(credential.DeviceToken));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// No await is involved, so an exception other than IOException, such as
    /// UnauthorizedAccessException, is thrown directly to the caller instead of coming back in a
    /// faulted task.
    /// </summary>
    public Task ClearAsync(CancellationToken ct)
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (IOException)
        {
            // Temizlik best-effort; bir sonraki aktivasyon üzerine yazacak.
        }

        return Task.CompletedTask;
    }

    // Windows dışında `DRABENO_SECRET_KEY_FILE` ayarlıysa dosya anahtarıyla AES-GCM zarfı kullanılır.
    private static bool UseFileKey =>
        !OperatingSystem.IsWindows() &&
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRABENO_SECRET_KEY_FILE"));

    /// <summary>
    /// The Windows check runs first, so DRABENO_SECRET_KEY_FILE has no effect on Windows.
    /// </summary>
    private static byte[] Protect(byte[] data)
    {
        // Windows: DPAPI makine kapsamı.
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
        }

        // Anahtar yoksa içerik olduğu gibi yazılır.
        if (!UseFileKey)
        {
            return data;
        }

        return AesGcmEnvelope.Seal(EnvironmentFileSecretKeySource.Shared.GetKey(), AndroidAssociatedData, data);
    }

    private static byte[]? Unprotect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException)
            {
                // Başka makineden kopyalanmış / DPAPI çözemedi → token yok.
                return null;
            }
        }

        // This mirrors Protect. Without the variable, the stored bytes are already plain JSON.
        if (!UseFileKey)
        {
            return data;
        }

        try
        {
            return AesGcmEnvelope.Open(EnvironmentFileSecretKeySource.Shared.GetKey(), AndroidAssociatedData, data);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    // Token log maskesi: yalnızca ilk 3 karakter ve uzunluk gösterilir.
    private static string MaskToken(string token) => token.Length > 6 ? $"{token[..3]}…({token.Length} kar.)" : "***";

    /// <summary>
    /// For example, "abcdefghij" (10 characters) becomes "abcdefgh…". Values of 8 characters or
    /// fewer are logged in full.
    /// </summary>
    private static string Mask(string value) => value.Length > 8 ? value[..8] + "…" : value;
}
