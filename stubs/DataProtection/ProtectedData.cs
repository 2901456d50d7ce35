/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists on Windows
 * only; compiled into the tests alone, so that SessionStore runs there. It really encrypts: AES-GCM
 * under a key derived from the user's name (CurrentUser, the one scope SessionStore uses) and the
 * entropy, so data protected with one entropy fails to decrypt with another. The blob is nonce
 * (12 bytes), tag (16), then the cipher text.
 */
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize));
        return blob;
    }

    /// <summary>Throws CryptographicException when the entropy differs, or the blob was changed.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is too short.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy)
    {
        return SHA256.HashData([.. Encoding.UTF8.GetBytes(Environment.UserName + "\0"), .. entropy ?? []]);
    }
}
