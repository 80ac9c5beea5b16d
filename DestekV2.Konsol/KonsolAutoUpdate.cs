using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace DestekV2.Konsol;

/// <summary>
/// Compares this console's version with the version manifest ("version", "url") on the setup
/// host. The environment variable DESTEK_SETUP_URL points it at another host, such as this machine.
/// </summary>
public static class KonsolAutoUpdate
{
    public const string SetupUrlVariable = "DESTEK_SETUP_URL";
    private const string DefaultSetupUrl = "https://setup.destek.example";
    private const string ManifestName = "DestekKonsol.version.json";

    public sealed record CheckResult(bool Outdated, Version? Remote, string? DownloadUrl);

    public static Version CurrentVersion => typeof(KonsolAutoUpdate).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    public static string DisplayVersion => CurrentVersion.ToString(4);

    public static async Task<CheckResult> CheckRemoteAsync()
    {
        var setup = Environment.GetEnvironmentVariable(SetupUrlVariable);
        var manifestUrl = (string.IsNullOrWhiteSpace(setup) ? DefaultSetupUrl : setup).TrimEnd('/') + "/" + ManifestName;

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var doc = JsonDocument.Parse(await http.GetStringAsync(manifestUrl));

        var remoteText = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        if (!Version.TryParse(Normalize(remoteText), out var remote))
            return new CheckResult(false, null, null);
        var url = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
        // Only a web address is kept: the console hands it to the shell, which would run a file path.
        var web = Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        return new CheckResult(remote > CurrentVersion, remote, web ? url : null);
    }

    /// <summary>"2.1" and "2.1.3+abc" become four-part versions, so they compare with the assembly's.</summary>
    private static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var parts = s.Trim().Split('+')[0].Split('.').ToList();
        while (parts.Count < 4) parts.Add("0");
        return string.Join(".", parts.Take(4));
    }
}
