/*
 * Keeps one encrypted password per scope in a JSON dictionary file. Each Save reads the whole
 * file, replaces that scope's entry and rewrites the file, all under one lock so that saves in
 * this process do not drop each other's entries. TryLoad returns false with an empty password when
 * the scope is missing or blank, fails to decrypt, or decrypts to whitespace.
 */
using System.Text.Json;

namespace CYVATIX.Services;

/// <summary>
/// TSM otomatik oturum parolalarını "sunucu|e-posta" kapsamına göre şifreli saklar
/// (BRATEDOR/tsm_credentials.json, PasswordVaultService ile AES-GCM; anahtarı da aynı klasörde,
/// ÖKC ayarları gibi müşteri profilleri arasında ortak).
/// </summary>
public static class TsmCredentialStore
{
    private static readonly object Gate = new();
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRATEDOR");
    private static string FilePath => Path.Combine(Folder, "tsm_credentials.json");

    public static bool TryLoad(string scope, out string password)
    {
        password = "";
        lock (Gate)
        {
            try
            {
                if (!ReadAll().TryGetValue(scope, out var cipher) || string.IsNullOrWhiteSpace(cipher)) return false;
                password = PasswordVaultService.Decrypt(cipher, Folder);
                return !string.IsNullOrWhiteSpace(password);
            }
            catch { password = ""; return false; }
        }
    }

    public static void Save(string scope, string password)
    {
        lock (Gate)
        {
            var all = ReadAll();
            all[scope] = PasswordVaultService.Encrypt(password, Folder);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }

    private static Dictionary<string, string> ReadAll()
    {
        // A missing, unreadable or corrupt file reads as an empty dictionary, so the next Save
        // rewrites it with only the new entry.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }
}
