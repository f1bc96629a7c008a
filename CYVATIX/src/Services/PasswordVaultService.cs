using System.Security.Cryptography;
using System.Text;

namespace CYVATIX.Services;

/// <summary>
/// Reversible password store for Users.PasswordCipher: AES-GCM with a random key kept in the
/// profile folder (vault.key), so it works the same on every platform. A store kept outside the
/// profile passes its own folder as keyFolder, so its key stays beside it.
/// </summary>
public static class PasswordVaultService
{
    public static string Encrypt(string plain, string? keyFolder = null)
    {
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var data = Encoding.UTF8.GetBytes(plain ?? "");
        var cipher = new byte[data.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(LoadKey(keyFolder ?? TestModeService.ProfileFolder), tag.Length))
            aes.Encrypt(nonce, data, cipher, tag);
        return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    public static string Decrypt(string cipherText, string? keyFolder = null)
    {
        var all = Convert.FromBase64String(cipherText);
        var nonceSize = AesGcm.NonceByteSizes.MaxSize;
        var tagSize = AesGcm.TagByteSizes.MaxSize;
        var plain = new byte[all.Length - nonceSize - tagSize];
        using (var aes = new AesGcm(LoadKey(keyFolder ?? TestModeService.ProfileFolder), tagSize))
            aes.Decrypt(all.AsSpan(0, nonceSize), all.AsSpan(nonceSize + tagSize), all.AsSpan(nonceSize, tagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] LoadKey(string folder)
    {
        var keyFile = Path.Combine(folder, "vault.key");
        if (File.Exists(keyFile)) return Convert.FromBase64String(File.ReadAllText(keyFile).Trim());
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(folder);
        File.WriteAllText(keyFile, Convert.ToBase64String(key));
        return key;
    }
}
