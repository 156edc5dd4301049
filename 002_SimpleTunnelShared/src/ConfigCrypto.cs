using System.Security.Cryptography;
using System.Text;

namespace SimpleTunnel.Shared;

/// <summary>
/// Encrypts single frpc.ini values with AES-GCM under a key built into get_ports and the client.
/// An encrypted value is "ENC:" followed by Base64 of nonce, tag and ciphertext, so a loader can
/// tell it from a plain one.
/// </summary>
public static class ConfigCrypto
{
    private const string Prefix = "ENC:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Key = SHA256.HashData("SimpleTunnel frpc.ini values"u8);

    public static string Encrypt(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        var data = new byte[NonceSize + TagSize + plain.Length];
        var nonce = data.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagSize);
        aes.Encrypt(nonce, plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
        return Prefix + Convert.ToBase64String(data);
    }

    public static bool IsEncrypted(string value) => value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Throws FormatException when the value is not one that Encrypt wrote.
    /// </summary>
    public static string Decrypt(string value)
    {
        if (!IsEncrypted(value))
            throw new FormatException("Value is not encrypted");
        byte[] data;
        try
        {
            data = Convert.FromBase64String(value[Prefix.Length..]);
        }
        catch (FormatException)
        {
            throw new FormatException("Encrypted value is not valid Base64");
        }
        if (data.Length < NonceSize + TagSize)
            throw new FormatException("Encrypted value is too short");

        var plain = new byte[data.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(Key, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        }
        catch (CryptographicException)
        {
            throw new FormatException("Encrypted value could not be decrypted");
        }
        return Encoding.UTF8.GetString(plain);
    }
}
