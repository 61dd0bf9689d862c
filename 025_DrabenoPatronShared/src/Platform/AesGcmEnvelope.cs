/*
 * Seals and opens byte arrays with AES-GCM in a single buffer, using the given associated data.
 * Seal writes the nonce, tag and ciphertext in place, and Open reads them back from the same
 * offsets. Opening fails unless the key and the associated data both match those used to seal.
 */
using System.Security.Cryptography;

namespace Drabeno.LocalCore.Platform;

/// <summary>
/// AES-256-GCM zarfı: <c>nonce (12) | tag (16) | şifreli metin</c>. Açma başarısızsa
/// <see cref="CryptographicException"/> fırlar.
/// </summary>
public static class AesGcmEnvelope
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Seal(byte[] key, byte[] associatedData, byte[] plaintext)
    {
        // The ciphertext is as long as the plaintext, so a 10-byte plaintext yields a 38-byte
        // envelope.
        var envelope = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = envelope.AsSpan(0, NonceSize);
        // A fresh random nonce on each call means sealing the same input twice gives different
        // envelopes.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, envelope.AsSpan(NonceSize + TagSize), envelope.AsSpan(NonceSize, TagSize), associatedData);
        return envelope;
    }

    public static byte[] Open(byte[] key, byte[] associatedData, byte[] envelope)
    {
        // An envelope of exactly 28 bytes is accepted and opens to an empty plaintext.
        if (envelope.Length < NonceSize + TagSize)
            throw new CryptographicException("Zarf çok kısa.");
        var plaintext = new byte[envelope.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        // Decrypt throws a CryptographicException-derived error when the tag, key or associated
        // data do not match, and then no plaintext is returned.
        aes.Decrypt(envelope.AsSpan(0, NonceSize), envelope.AsSpan(NonceSize + TagSize), envelope.AsSpan(NonceSize, TagSize), plaintext, associatedData);
        return plaintext;
    }
}
