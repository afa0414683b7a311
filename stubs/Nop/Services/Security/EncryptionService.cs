// Stand-in of nopCommerce's encryption service (Nop.Services.Security): salts, password hashes and text encryption.
using System.Security.Cryptography;
using System.Text;
using Nop.Services.Configuration;

namespace Nop.Services.Security;

/// <summary>Salts, hashes and encrypts.</summary>
public interface IEncryptionService
{
    /// <summary>A random salt of <paramref name="size"/> bytes, in Base64.</summary>
    string CreateSaltKey(int size);

    /// <summary>The hash (upper-case hex) of the password followed by the salt, with the named algorithm (SHA1, SHA256, SHA384, SHA512, MD5).</summary>
    string CreatePasswordHash(string password, string saltkey, string passwordFormat);

    /// <summary>The text encrypted (AES, random IV ahead of the cipher text, Base64) with the key, else the store's encryption key.</summary>
    string EncryptText(string plainText, string encryptionPrivateKey = "");
}

/// <summary>Encryption service; the store's encryption key is the setting <see cref="EncryptionKeySettingName"/>, made at first use.</summary>
public class EncryptionService : IEncryptionService
{
    /// <summary>Key of the setting that holds the store's encryption key.</summary>
    public static string EncryptionKeySettingName => "securitysettings.encryptionkey";

    protected readonly ISettingService _settingService;

    public EncryptionService(ISettingService settingService)
    {
        _settingService = settingService;
    }

    /// <summary>The store's encryption key; a new random one is saved when there is none.</summary>
    protected virtual string GetEncryptionKey()
    {
        var key = _settingService.GetSettingByKeyAsync<string>(EncryptionKeySettingName).GetAwaiter().GetResult();
        if (!string.IsNullOrEmpty(key))
            return key;

        key = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        _settingService.SetSettingAsync(EncryptionKeySettingName, key).GetAwaiter().GetResult();

        return key;
    }

    public virtual string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

    public virtual string CreatePasswordHash(string password, string saltkey, string passwordFormat)
    {
        var data = Encoding.UTF8.GetBytes(string.Concat(password, saltkey));
        var hash = (passwordFormat ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "SHA1" => SHA1.HashData(data),
            "SHA256" => SHA256.HashData(data),
            "SHA384" => SHA384.HashData(data),
            "SHA512" => SHA512.HashData(data),
            "MD5" => MD5.HashData(data),
            _ => throw new ArgumentException($"Unknown hash algorithm '{passwordFormat}'", nameof(passwordFormat))
        };

        return Convert.ToHexString(hash);
    }

    public virtual string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        if (string.IsNullOrEmpty(encryptionPrivateKey))
            encryptionPrivateKey = GetEncryptionKey();

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(encryptionPrivateKey));
        aes.GenerateIV();

        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);

        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }
}
