/*
 * The app's encryption, also compiled into AxKeyEncryptor, which links this file, so that a
 * value the tool encrypts is read by the app. The portable scheme is AES-256-CBC under one app-wide
 * key derived by PBKDF2 (SHA-256, 100,000 iterations), the same on every PC; its text is
 * Base64(IV + ciphertext). The file methods are not portable: their key is derived from this PC's
 * name and the user's as well, so conversation files open only on the PC and account that wrote them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TortaRio.Services;

public static class CryptoService
{
    private const string AppKey = "TortaRio.AppWideKey";
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("TortaRio.Settings");
    private static readonly Lazy<byte[]> Key = new(() => DeriveKey(AppKey));
    private static readonly Lazy<byte[]> LocalKey = new(() => DeriveKey($"{AppKey}|{Environment.MachineName}|{Environment.UserName}"));

    private static byte[] DeriveKey(string secret)
    {
        using var kdf = new Rfc2898DeriveBytes(secret, Salt, 100_000, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }

    /// <summary>Portable encryption: Base64(IV + AES-256-CBC ciphertext).</summary>
    public static string Encrypt(string plainText) => Encrypt(plainText, Key.Value);

    private static string Encrypt(string plainText, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var data = Encoding.UTF8.GetBytes(plainText);
        var cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
        var result = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(result, 0);
        cipher.CopyTo(result, aes.IV.Length);
        return Convert.ToBase64String(result);
    }

    /// <summary>Portable decryption; on failure Success is false and Text holds the reason.</summary>
    public static (bool Success, string Text) Decrypt(string cipherText) => Decrypt(cipherText, Key.Value);

    private static (bool Success, string Text) Decrypt(string cipherText, byte[] key)
    {
        try
        {
            var raw = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            var iv = new byte[aes.BlockSize / 8];
            Array.Copy(raw, iv, iv.Length);
            using var decryptor = aes.CreateDecryptor(key, iv);
            var plain = decryptor.TransformFinalBlock(raw, iv.Length, raw.Length - iv.Length);
            return (true, Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public static string PortableEncrypt(string plainText) => Encrypt(plainText);

    /// <summary>Returns "" when the text does not decrypt; callers treat that as unreadable.</summary>
    public static string PortableDecrypt(string cipherText)
    {
        var (success, text) = Decrypt(cipherText);
        return success ? text : "";
    }

    /// <summary>With the settings' encryption switch off, or an empty value, the text is kept as is.</summary>
    public static string EncryptIfEnabled(string plainText, bool enabled)
        => enabled && !string.IsNullOrEmpty(plainText) ? Encrypt(plainText) : plainText;

    public static string DecryptIfEnabled(string cipherText, bool enabled)
        => enabled && !string.IsNullOrEmpty(cipherText) ? PortableDecrypt(cipherText) : cipherText;

    public static void EncryptToFile(string path, string text)
        => File.WriteAllText(path, Encrypt(text, LocalKey.Value));

    /// <summary>Throws when the file was written on another PC or account, or was changed.</summary>
    public static string DecryptFromFile(string path)
    {
        var (success, text) = Decrypt(File.ReadAllText(path), LocalKey.Value);
        return success ? text : throw new CryptographicException(text);
    }
}
