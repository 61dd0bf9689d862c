using System.Security.Cryptography;
using System.Text;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Olay kimlikleri üzerinde zincirlenmiş sağlama toplamı — bulut tüketicisinin aralık bütünlüğü kıyası için.
///
/// Deterministik tanım: <c>hash&lt;0&gt; = ""</c>, <c>hash&lt;k&gt; = SHA256(hash_&lt;k-1&gt; ||
/// eventId_k)</c> — burada <c>||</c> string birleştirme (UTF-8). Çıkış 64 karakter küçük harf hex.
/// </summary>
public static class RollingHash
{
    /// <summary>Tohum — boş dizi; boş aralığın hash'i budur.</summary>
    public const string Seed = "";

    /// <summary>Zinciri bir olay kimliğiyle ileri sar.</summary>
    public static string Next(string previousHash, string eventId)
    {
        // The previous hash is joined as hex text, not raw bytes. The first step hashes only the
        // id, and later steps hash 64 hex characters plus the id. Changing the order of ids
        // changes the result.
        var bytes = Encoding.UTF8.GetBytes(previousHash + eventId);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>Sırasıyla verilen olay kimlikleri üzerinde katlanmış hash (boş = <see cref="Seed"/>).</summary>
    public static string Of(IEnumerable<string> eventIds)
    {
        var current = Seed;
        foreach (var id in eventIds) current = Next(current, id);
        return current;
    }
}
