/*
 * Encrypt and Decrypt work as a pair. Both turn the passed passphrase, or the one stored by
 * Configure, into the same 32-byte AES key, and Decrypt reads back the IV that Encrypt placed in
 * front of the cipher bytes. Null input gives null from both.
 */
using System.Security.Cryptography;
using System.Text;

namespace valdaRia.Core.Domain.Helpers;

// Reversible encryption of short secrets (PDF passwords, webhook client state): AES-256-CBC with
// a random IV. The key is a passphrase (hashed with SHA-256 into the AES key), given per call or
// set once at start with Configure (from AppSettings.EncryptionKey). Output: Base64(IV + cipher).
public static class EncryptionHelper
{
    /// <summary>
    /// Process-wide and read on every call that passes no key; until Configure sets it, such calls
    /// throw from DeriveKey.
    /// </summary>
    private static string defaultKey;

    public static void Configure(string key)
    {
        defaultKey = key;
    }

    public static string Encrypt(string plainText, string key = null)
    {
        if (plainText == null)
        {
            return null;
        }

        using var aes = Aes.Create();
        aes.Key = DeriveKey(key);
        // A fresh IV on each call makes the same text encrypt to different output every time.
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor();
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // With the default CBC mode and PKCS7 padding, the cipher length is the plain length
        // rounded up to whole 16-byte blocks, e.g. 5 bytes become 16 and 16 bytes become 32.
        var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        var result = new byte[aes.IV.Length + cipherBytes.Length];
        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
        Buffer.BlockCopy(cipherBytes, 0, result, aes.IV.Length, cipherBytes.Length);
        return Convert.ToBase64String(result);
    }

    public static string Decrypt(string cipherText, string key = null)
    {
        if (cipherText == null)
        {
            return null;
        }

        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = DeriveKey(key);

        // BlockSize is 128 bits, so the IV is the first 16 bytes.
        var ivLength = aes.BlockSize / 8;
        if (data.Length < ivLength)
        {
            throw new CryptographicException("The encrypted value is too short.");
        }

        var iv = new byte[ivLength];
        Buffer.BlockCopy(data, 0, iv, 0, ivLength);
        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor();
        var plainBytes = decryptor.TransformFinalBlock(data, ivLength, data.Length - ivLength);
        return Encoding.UTF8.GetString(plainBytes);
    }

    private static byte[] DeriveKey(string key)
    {
        var passphrase = key ?? defaultKey;
        if (string.IsNullOrEmpty(passphrase))
        {
            throw new InvalidOperationException("No encryption key: call EncryptionHelper.Configure with AppSettings:EncryptionKey at start, or pass a key.");
        }

        return SHA256.HashData(Encoding.UTF8.GetBytes(passphrase));
    }
}
