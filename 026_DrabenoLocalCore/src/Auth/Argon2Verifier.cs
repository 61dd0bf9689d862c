using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Isopoh.Cryptography.Argon2;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Argon2id doğrulaması. libsodium yüklenebiliyorsa doğrulama yerel kütüphaneyle yapılır;
/// yerel doğrulama yapılamazsa ya da eşleşme bulunmazsa yönetilen Isopoh.Argon2 doğrulamasına düşülür.
/// </summary>
public static partial class Argon2Verifier
{
    private const string Lib = "libsodium";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int sodium_init();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int crypto_pwhash_argon2id_str_verify(byte[] str, byte[] passwd, ulong passwdlen);

    /// <summary>
    /// Önce libsodium ile doğrular; eşleşme yoksa yönetilen Isopoh.Argon2 doğrulamasını kullanır.
    /// </summary>
    public static bool Verify(string encoded, string secret)
    {
        // matched only counts when TryVerifyNative returns true. Any native mismatch or failure
        // falls through, so a wrong password runs both the native and the managed check.
        if (TryVerifyNative(encoded, secret, out var nativeMatch) && nativeMatch)
        {
            return true;
        }

        return Argon2.Verify(encoded, secret);
    }

    /// <summary>libsodium başarıyla açıldıysa true.</summary>
    public static bool NativeAvailable => Native.Value;

    /// <summary>Kullanılan doğrulama motorunun adı (loglarda).</summary>
    public static string EngineName => NativeAvailable ? "yerel" : "yönetilen";

    /// <summary>
    /// Desteklenen biçimdeki argon2id kodlu hash'i libsodium ile doğrular. Yerel doğrulama
    /// yapılamadıysa false döner.
    /// </summary>
    internal static bool TryVerifyNative(string? encoded, string secret, out bool matched)
    {
        matched = false;

        if (DisableNativeForTests.Value)
        {
            return false;
        }

        // The format check runs before NativeAvailable, so null, empty or unsupported hashes never
        // cause libsodium to load. \z rather than $ rejects a trailing newline.
        if (string.IsNullOrEmpty(encoded) || secret is null || !SupportedFormat().IsMatch(encoded))
        {
            return false;
        }

        if (!NativeAvailable)
        {
            return false;
        }

        // One extra byte gives libsodium its NUL terminator, since a new array starts zeroed.
        // ASCII is lossless here because SupportedFormat admits only ASCII characters.
        var encodedBuffer = new byte[Encoding.ASCII.GetByteCount(encoded) + 1];
        Encoding.ASCII.GetBytes(encoded, 0, encoded.Length, encodedBuffer, 0);
        var secretBuffer = Encoding.UTF8.GetBytes(secret);

        try
        {
            matched = crypto_pwhash_argon2id_str_verify(
                          encodedBuffer,
                          secretBuffer,
                          (ulong)secretBuffer.Length) == 0;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // The secret bytes are wiped on every path, including a native exception. The encoded
            // hash is not secret and is left alone.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(secretBuffer);
        }
    }

    /// <summary>
    /// Yalnızca v=19, p=1 ve sıfırdan büyük m/t değerli argon2id dizeleri yerel doğrulamaya gönderilir.
    /// </summary>
    [GeneratedRegex(@"^\$argon2id\$v=19\$m=[1-9][0-9]{0,9},t=[1-9][0-9]{0,9},p=1\$[A-Za-z0-9+/]{11,}\$[A-Za-z0-9+/]{22,}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SupportedFormat();

    /// <summary>
    /// AsyncLocal scopes the switch to the current async flow, so parallel tests do not affect each
    /// other.
    /// </summary>
    internal static readonly AsyncLocal<bool> DisableNativeForTests = new();

    /// <summary>libsodium yükleme ayrıntısı (VC çalışma zamanı durumu ve varsa hata).</summary>
    public static string EngineDetail
    {
        get
        {
            // Reading Native forces the one-time load that sets _loadDetail; otherwise callers
            // could see the initial "-".
            _ = Native.Value;
            return _loadDetail;
        }
    }

    /// <summary>
    /// The factory catches every exception and returns false. A missing library therefore caches
    /// false once instead of throwing on each access.
    /// </summary>
    private static readonly Lazy<bool> Native = new(() =>
    {
        var vc = OperatingSystem.IsWindows() ? VcRuntimePreload.EnsureLoaded() : "gerekmez";
        try
        {
            // sodium_init returns 0 on first success, 1 if already initialised and -1 on failure,
            // so only negative means unusable.
            var ok = sodium_init() >= 0;
            _loadDetail = ok ? "vcrt=" + vc : $"vcrt={vc} sodium_init=-1";
            return ok;
        }
        catch (Exception ex)
        {
            _loadDetail = $"vcrt={vc} hata={ex.GetType().Name}: {FirstSentence(ex.Message)}";
            return false;
        }
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    private static string _loadDetail = "-";

    private static string FirstSentence(string message)
    {
        // İleti tek satıra indirilir ve en fazla 160 karakter tutulur.
        var flat = message.ReplaceLineEndings(" ").Trim();
        // For example, a 300-character message keeps its first 160 characters.
        return flat.Length <= 160 ? flat : flat[..160];
    }
}
