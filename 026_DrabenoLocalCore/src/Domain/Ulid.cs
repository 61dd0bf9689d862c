/*
 * Makes 26-character identifiers over a 32-symbol alphabet. NewUlid combines a millisecond
 * timestamp with 80 random bits. Derive hashes a purpose and a source id with SHA-256, so the same
 * inputs always give the same id. IsValid checks only the length and that every character is in
 * the alphabet.
 */
using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.Domain;

public static partial class Ulid
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public const int Length = 26;

    public static string NewUlid() => NewUlid(DateTimeOffset.UtcNow);

    // İlk 10 karakter milisaniye zaman damgası (48 bit), kalan 16 karakter 80 bit rastgele.
    public static string NewUlid(DateTimeOffset timestamp)
    {
        var ms = (ulong)timestamp.ToUnixTimeMilliseconds();
        Span<byte> random = stackalloc byte[10];
        RandomNumberGenerator.Fill(random);

        Span<char> chars = stackalloc char[Length];
        // The timestamp is filled from the tenth character backwards at 5 bits each, and 50 bits
        // cover the 48-bit milliseconds. Because the alphabet is in ascending character order, ids
        // sort by time.
        for (var i = 9; i >= 0; i--)
        {
            chars[i] = Alphabet[(int)(ms & 31)];
            ms >>= 5;
        }

        // 80 bit = 16 × 5 bit, baytlar büyük-endian okunur.
        var bits = 0;
        var buffer = 0;
        var pos = 10;
        foreach (var b in random)
        {
            // Ten bytes give 80 bits, exactly sixteen 5-bit groups, so no bits are left over and
            // pos ends at 26.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                chars[pos++] = Alphabet[(buffer >> bits) & 31];
            }
        }

        return new string(chars);
    }

    // Amaç ve kaynak kimliğinden deterministik kimlik: SHA-256 baytlarının ilk 26'sı
    // Crockford alfabesine (mod 32) eşlenir.
    public static string Derive(string purpose, string sourceId)
    {
        var input = Encoding.UTF8.GetBytes(purpose + "\0" + sourceId);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(input, hash);

        Span<char> chars = stackalloc char[Length];
        for (var i = 0; i < Length; i++)
            chars[i] = Alphabet[hash[i] % 32];

        return new string(chars);
    }

    /// <summary>
    /// The check is case-sensitive, so lowercase ids fail, while ids from Derive pass.
    /// </summary>
    public static bool IsValid(string? value) =>
        value is { Length: Length } && value.All(c => Alphabet.IndexOf(c) >= 0);
}
