using System.IO;
using System.Text.Json;

namespace DestekV2.Konsol;

/// <summary>
/// The last sign-in, kept per user under LocalApplicationData\DestekV2\login.json beside the theme
/// preference, in the same plain way.
/// </summary>
public static class LoginCredentialStore
{
    private sealed record Kayit(string Url, string Kod, string Sifre);

    private static string PrefPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DestekV2", "login.json");

    public static (string url, string kod, string sifre) Load()
    {
        try
        {
            // A missing, corrupt or partial file gives empty values. Null JSON fields become "".
            if (File.Exists(PrefPath) && JsonSerializer.Deserialize<Kayit>(File.ReadAllText(PrefPath)) is { } k)
                return (k.Url ?? "", k.Kod ?? "", k.Sifre ?? "");
        }
        catch { /* bozuk dosya: boş giriş */ }
        return ("", "", "");
    }

    public static void Save(string url, string kod, string sifre)
    {
        try
        {
            // The folder may not exist yet on first save. Failures to save are ignored.
            Directory.CreateDirectory(Path.GetDirectoryName(PrefPath)!);
            File.WriteAllText(PrefPath, JsonSerializer.Serialize(new Kayit(url, kod, sifre)));
        }
        catch { /* sessiz */ }
    }
}
