using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Terminal'in doğrulanmış kimliği.
/// </summary>
public sealed record KioskCredential(
    string TenantId,
    string TerminalId,
    string Secret,
    long Version,
    DateTimeOffset IssuedAtUtc);

/// <summary>
/// Credential'ın disk şifreli kopyası:
/// Windows'ta DPAPI <c>LocalMachine</c> scope; diğer platformlarda düz.
/// Dosya yolu: layout'un Config dizininde <c>kiosk-credential.dat</c>.
/// </summary>
public sealed class KioskCredentialStore : IKioskCredentialStore
{
    private readonly ILogger<KioskCredentialStore> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public KioskCredentialStore(IAppDataPaths paths, ILogger<KioskCredentialStore> logger) => (FilePath, _logger) =
        (Path.Combine(paths.ConfigDirectory, "kiosk-credential.dat"), logger);

    public string FilePath { get; }

    public async Task<KioskCredential?> LoadAsync(CancellationToken ct)
    {
        // The wait happens before try, so a cancelled wait throws without releasing a slot it
        // never took.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath)) return null;
            var encrypted = await File.ReadAllBytesAsync(FilePath, ct).ConfigureAwait(false);
            var plain = Unprotect(encrypted);
            // A literal JSON null also yields null; cancellation is not in the filter below, so it
            // propagates.
            return plain is null ? null : JsonSerializer.Deserialize<KioskCredential>(plain);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Bozuk/okunamaz credential = yok sayılır (yeniden enroll ister); çökme YOK (torn-file prensibi).
            _logger.LogWarning(ex, "Kiosk credential dosyası okunamadı; kimlik yok sayılıyor.");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(KioskCredential credential, CancellationToken ct)
    {
        // Unlike loading, save errors are not caught and reach the caller.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // FilePath always has a directory part, so the null-forgiving operator holds.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var plain = JsonSerializer.SerializeToUtf8Bytes(credential);
            var toWrite = Protect(plain);
            // AtomicJson gibi tmp → replace (yarım yazma torn-file yaratmaz).
            var tmp = FilePath + ".tmp";
            await File.WriteAllBytesAsync(tmp, toWrite, ct).ConfigureAwait(false);
            // Replaces the target in one step, so if writing fails the previous file stays; a
            // leftover .tmp is overwritten by the next save.
            File.Move(tmp, FilePath, overwrite: true);
            _logger.LogInformation("Kiosk credential kaydedildi (terminal={TerminalId}, version={Version}).",
                credential.TerminalId, credential.Version);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Does not take the gate, so it can run alongside a load or save; only IOException is
    /// swallowed, and access errors reach the caller.
    /// </summary>
    public Task ClearAsync(CancellationToken ct)
    {
        try
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch (IOException) { /* kilitli/yoksa sorun değil — bir sonraki save üzerine yazar */ }
        return Task.CompletedTask;
    }

    /// <summary>Secret'ın geri dönüşsüz hash'i.</summary>
    public static string Hash(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>Yeni, kriptografik rastgele Secret.</summary>
    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    // DPAPI: LocalMachine scope. Scope/entropi değişirse mevcut credential dosyası çözülemez ve tüm
    // kiosk terminalleri baştan enroll olur — HİÇBİR ZAMAN değiştirme.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.LocalCore.KioskCredential.v1");

    private static byte[] Protect(byte[] data) =>
        OperatingSystem.IsWindows()
            ? ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine)
            : data; // DPAPI yalnız Windows — diğer host'larda düz.

    private static byte[]? Unprotect(byte[] data)
    {
        // Off Windows the bytes are stored and read unencrypted; a DPAPI file read there fails as
        // JSON and counts as missing.
        if (!OperatingSystem.IsWindows()) return data;
        try
        {
            return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            // Başka bir makineden/scope'tan kopyalanmış veya hasar görmüş dosya — yok sayılır.
            return null;
        }
    }
}
