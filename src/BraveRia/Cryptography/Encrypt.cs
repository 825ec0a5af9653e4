using System;
using System.Security.Cryptography;
using System.Text;

namespace BraveRia.Cryptography;

/// <summary>
/// Encrypts the stored passwords of radar sources as Base64 text. The same text and key always
/// give the same result, so callers can compare a newly typed password with the stored one.
/// </summary>
public static class Encrypt
{
    public static string EncryptString(string plainText, string key)
    {
        using var aes = Create(key);
        byte[] data = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(aes.EncryptCbc(data, aes.IV));
    }

    public static string DecryptString(string cipherText, string key)
    {
        using var aes = Create(key);
        byte[] data = Convert.FromBase64String(cipherText);
        return Encoding.UTF8.GetString(aes.DecryptCbc(data, aes.IV));
    }

    /// <summary>
    /// AES-256 keyed by the SHA-256 of the key text; the IV is taken from the key too, which keeps
    /// the output deterministic.
    /// </summary>
    static Aes Create(string key)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        aes.IV = MD5.HashData(aes.Key);
        return aes;
    }
}
