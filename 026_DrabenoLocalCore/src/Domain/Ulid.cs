using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.Domain;

public static partial class Ulid
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const int Length = 26;

    public static string NewUlid() => NewUlid(DateTimeOffset.UtcNow);

    // Amaç ve kaynak kimliğinden deterministik kimlik: SHA-256 baytlarının ilk 26'sı
    // Crockford alfabesine (mod 32) eşlenir.
    public static string Derive(string purpose, string sourceId)
    {
        // The "\0" separator keeps ("ab","c") and ("a","bc") from hashing alike.
        var input = Encoding.UTF8.GetBytes(purpose + "\0" + sourceId);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(input, hash);

        Span<char> chars = stackalloc char[Length];
        // Only the first 26 of 32 bytes are used. Example: byte 75 gives 75 % 32 = 11, so 'B'.
        for (var i = 0; i < Length; i++)
            chars[i] = Alphabet[hash[i] % 32];

        return new string(chars);
    }

    /// <summary>
    /// Case-sensitive: lowercase letters fail. Only length and alphabet are checked.
    /// </summary>
    public static bool IsValid(string? value) =>
        value is { Length: Length } && value.All(c => Alphabet.IndexOf(c) >= 0);
}
