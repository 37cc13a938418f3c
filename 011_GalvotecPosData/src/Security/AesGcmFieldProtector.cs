/*
 * Encrypts string fields with AES-GCM into a prefixed Base64 string laid out as nonce, then tag,
 * then ciphertext, and decrypts it back. It also produces keyed HMAC-SHA256 hashes, so equal
 * values can be matched without decrypting them.
 */
using System.Text;

namespace Galvotec.Pos.Data.Security;

public sealed class AesGcmFieldProtector : IFieldProtector
{
    public const string Prefix = "enc:v1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] _encryptionKey;
    private readonly byte[] _lookupKey;

    public AesGcmFieldProtector(byte[] encryptionKey, byte[] lookupKey)
    {
        if (encryptionKey is null || encryptionKey.Length != 32)
            throw new ArgumentException("Şifreleme anahtarı 32 bayt olmalı.", nameof(encryptionKey));
        if (lookupKey is null || lookupKey.Length != 32)
            throw new ArgumentException("Arama anahtarı 32 bayt olmalı.", nameof(lookupKey));
        // Copies the keys, so later changes to the caller's arrays do not affect this instance.
        _encryptionKey = [.. encryptionKey];
        _lookupKey = [.. lookupKey];
    }

    public string Protect(string plaintext)
    {
        var plain = Encoding.UTF8.GetBytes(plaintext);
        // Blob size is 28 bytes plus the UTF-8 length. For example, "abc" gives a 31-byte blob.
        var blob = new byte[NonceSize + TagSize + plain.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        var tag = blob.AsSpan(NonceSize, TagSize);
        var cipher = blob.AsSpan(NonceSize + TagSize);
        // A fresh random nonce on each call means the same plaintext encrypts differently every
        // time. This is why equality searches need LookupHash.
        System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
        using var gcm = new System.Security.Cryptography.AesGcm(_encryptionKey, TagSize);
        gcm.Encrypt(nonce, plain, cipher, tag);
        return Prefix + Convert.ToBase64String(blob);
    }

    public string Unprotect(string stored)
    {
        // Values without the prefix are returned unchanged.
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal)) return stored;
        var blob = Convert.FromBase64String(stored[Prefix.Length..]);
        // Anything shorter than 28 bytes cannot hold a nonce and a tag. An empty plaintext yields
        // exactly 28.
        if (blob.Length < NonceSize + TagSize)
            throw new System.Security.Cryptography.CryptographicException("Şifreli alan bozuk.");
        var plain = new byte[blob.Length - NonceSize - TagSize];
        using var gcm = new System.Security.Cryptography.AesGcm(_encryptionKey, TagSize);
        // Decrypt throws a CryptographicException when the tag does not verify, for example with a
        // wrong key or altered data.
        gcm.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Deterministic for a given key, and returns 64 uppercase hex characters.
    /// </summary>
    public string LookupHash(string normalizedValue) =>
        Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(_lookupKey, Encoding.UTF8.GetBytes(normalizedValue)));
}
