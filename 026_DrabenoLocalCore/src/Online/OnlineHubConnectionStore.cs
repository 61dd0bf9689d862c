/*
 * Stores a single hub pull connection (key, tenant and branch) as JSON in one file under the
 * config directory. On Windows the file is encrypted with DPAPI for the current user, and
 * elsewhere it is written as plain bytes. Save checks the key, serializes and protects the data,
 * then replaces the file through a temporary copy. Load reverses those steps and reports None,
 * Unreadable or Ok, and Clear deletes the file. All three take the same per-instance lock, so
 * reads and writes through one object never interleave. Static helpers check the key's shape and
 * build a masked hint and a SHA-256 hex fingerprint.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Hub pull bağlantısının (anahtar + tenant + şube) yerel kaydı (<c>config/online-hub.dat</c>).
/// Dosya DPAPI ile (CurrentUser scope) şifrelenir; Windows dışında düz yazılır.
/// </summary>
public sealed partial class OnlineHubConnectionStore
{
    public const string FileName = "online-hub.dat";

    private readonly object _gate = new();

    public OnlineHubConnectionStore(IAppDataPaths paths)
    {
        FilePath = Path.Combine(paths.ConfigDirectory, FileName);
    }

    public string FilePath { get; }

    /// <summary>Okuma sonucu: dosya yoksa <c>None</c>, çözülemiyor ya da geçersizse <c>Unreadable</c>.</summary>
    public OnlineHubConnectionLoadState Load(out OnlineHubConnection? connection)
    {
        connection = null;
        lock (_gate)
        {
            if (!File.Exists(FilePath)) return OnlineHubConnectionLoadState.None;
            try
            {
                var raw = File.ReadAllBytes(FilePath);
                var plain = Unprotect(raw);
                // A null result means DPAPI could not decrypt the bytes, for example a file
                // protected under another Windows account, and it is reported as Unreadable
                // instead of being thrown.
                if (plain == null) return OnlineHubConnectionLoadState.Unreadable;
                var c = JsonSerializer.Deserialize<OnlineHubConnection>(plain);
                // The decrypted content is checked again: a key that does not match the pattern,
                // or a blank tenant or branch, makes the whole record Unreadable, so callers never
                // receive a partial connection.
                if (c == null || !IsValidStoreKey(c.StoreKey) || string.IsNullOrWhiteSpace(c.TenantId) || string.IsNullOrWhiteSpace(c.BranchId))
                    return OnlineHubConnectionLoadState.Unreadable;
                connection = c;
                return OnlineHubConnectionLoadState.Ok;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Only I/O, JSON and access errors are mapped here; any other exception type
                // reaches the caller.
                return OnlineHubConnectionLoadState.Unreadable;
            }
        }
    }

    public void Save(OnlineHubConnection connection)
    {
        if (!IsValidStoreKey(connection.StoreKey))
            throw new ArgumentException("Geçersiz Hub pull anahtarı.", nameof(connection));
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var bytes = Protect(JsonSerializer.SerializeToUtf8Bytes(connection));
            // The new content is written to a sibling .tmp file and then moved over the target, so
            // FilePath always holds either the old or the new complete content, never a
            // half-written one.
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    /// <returns><c>true</c>=dosya vardı ve silindi; <c>false</c>=zaten yoktu.</returns>
    public bool Clear()
    {
        lock (_gate)
        {
            if (!File.Exists(FilePath)) return false;
            File.Delete(FilePath);
            return true;
        }
    }

    /// <summary>
    /// For example, "mhp_" followed by 24 letters passes, while a 19-character body, or one that
    /// contains a dot or a space, fails.
    /// </summary>
    [GeneratedRegex("^mhp_[A-Za-z0-9_-]{20,128}$")]
    private static partial Regex StoreKeyPattern();

    public static bool IsValidStoreKey(string? key) => key != null && StoreKeyPattern().IsMatch(key);

    /// <summary>Maskeli önizleme için: ilk 8 + son 4 karakter.</summary>
    public static string Hint(string key) => key.Length > 12 ? key[..8] + "…" + key[^4..] : "mhp_…";

    /// <summary>Anahtarın SHA-256 parmak izi (hex); düz anahtarı açığa çıkarmaz.</summary>
    public static string Fingerprint(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    internal static byte[]? Protect(byte[] data)
        => OperatingSystem.IsWindows()
            ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser)
            : data; // Windows dışı ortamda DPAPI yok

    internal static byte[]? Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows()) return data;
        try { return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// Protect and Unprotect both pass this same entropy, so changing it makes every existing file
    /// undecryptable and Load returns Unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Drabeno.LocalCore.OnlineHubConnection.v1");
}
