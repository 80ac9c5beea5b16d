/*
 * Checks a remote manifest for a newer version of the running program and, if one exists,
 * downloads the executable, checks its size, version and Authenticode signer, and hands the file
 * swap to a hidden PowerShell script. CheckAndApplyAsync drives the whole path and turns every
 * failure into Result.CheckFailed. ReadJsonString and Normalize turn manifest text into comparable
 * four-part versions. Before returning Restarting it writes a flag file that
 * ConsumePendingTalepFlag later reads and deletes once. The script waits for this process to exit
 * before overwriting the stable executable path, so the caller is expected to shut down after
 * Restarting.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace DestekV2.Agent;

/// <summary>
/// Müşteri paketi uygulama içi güncelleme:
/// sürüm manifestini okur, daha yeni sürüm varsa exe'yi indirir,
/// doğrular ve betik ile değiştirip yeniden başlatır.
/// </summary>
public static class MusteriInAppUpdate
{
    private const string ManifestUrl = "https://setup.vendor.example/BusinessV4Destek.version.json";
    private const string DefaultExeUrl = "https://setup.vendor.example/BusinessV4Destek.exe";

    public static string PendingTalepFlagPath =>
        Path.Combine(Paths.Root, "pending-talep.flag");

    public static string StableBootstrapPath =>
        Path.Combine(Paths.Root, "BusinessV4Destek.exe");

    public enum Result
    {
        UpToDate,
        Restarting,
        CheckFailed,
    }

    /// <summary>
    /// Never throws: manifest, download and validation failures, including cancellation through ct,
    /// all end as CheckFailed, with progress text sent to status when it is given.
    /// </summary>
    public static async Task<Result> CheckAndApplyAsync(Action<string>? status = null, CancellationToken ct = default)
    {
        try
        {
            Paths.EnsureRoot();
            var current = GetCurrentVersion();
            status?.Invoke($"Sürüm kontrolü (v{current})...");

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // The no-cache headers and the tick-based query string added below keep intermediate
            // caches from serving an old manifest or executable.
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BusinessV4Destek-InAppUpdate/1.0");

            var json = await http.GetStringAsync(ManifestUrl, ct);
            var remoteStr = ReadJsonString(json, "version");
            if (string.IsNullOrWhiteSpace(remoteStr) || !Version.TryParse(Normalize(remoteStr), out var remote))
                return Result.CheckFailed;

            if (remote <= current)
            {
                status?.Invoke($"Güncel sürüm: v{current}");
                return Result.UpToDate;
            }

            var exeUrl = ReadJsonString(json, "url");
            if (string.IsNullOrWhiteSpace(exeUrl))
                exeUrl = DefaultExeUrl;
            // Appends t=ticks with '?' or '&' depending on whether the URL already has a query.
            // Example: ".../a.exe?x=1" becomes ".../a.exe?x=1&t=6381...".
            exeUrl = exeUrl + (exeUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;

            status?.Invoke($"Yeni sürüm v{remote} indiriliyor...");
            var updateDir = Path.Combine(Paths.Root, "Update");
            Directory.CreateDirectory(updateDir);
            var downloaded = Path.Combine(updateDir, "BusinessV4Destek.exe.new");
            // A leftover file is removed on a best-effort basis. File.Create below overwrites it
            // anyway, and if the file is locked that call throws into the outer catch.
            try
            {
                if (File.Exists(downloaded))
                    File.Delete(downloaded);
            }
            catch
            {
            }

            await using (var resp = await http.GetStreamAsync(exeUrl, ct))
            await using (var fs = File.Create(downloaded))
            {
                await resp.CopyToAsync(fs, ct);
            }

            // Files under 500,000 bytes are treated as an incomplete download.
            if (!File.Exists(downloaded) || new FileInfo(downloaded).Length < 500_000)
            {
                status?.Invoke("Güncelleme indirme eksik");
                return Result.CheckFailed;
            }

            var downloadedVersion = GetFileVersion(downloaded);
            // Accepted only if the file's own version is at least the manifest version and it is
            // signed validly by the same subject and issuer as the running executable. Otherwise
            // the file is deleted.
            if (downloadedVersion == null || downloadedVersion < remote || !IsSignedLikeCurrent(downloaded))
            {
                try
                {
                    File.Delete(downloaded);
                }
                catch
                {
                }

                status?.Invoke("İndirilen dosya geçersiz");
                return Result.CheckFailed;
            }

            status?.Invoke("Güncelleme uygulanıyor — uygulama yeniden açılacak...");
            // The flag is written before the script starts so the restarted program can see it
            // through ConsumePendingTalepFlag. Only its existence is checked there; the version
            // text inside is not read.
            File.WriteAllText(PendingTalepFlagPath, remote.ToString());

            var target = StableBootstrapPath;
            var pid = Environment.ProcessId;
            // Putting the process id in the name keeps scripts from separate runs from overwriting
            // each other.
            var scriptPath = Path.Combine(updateDir, "apply-inapp-" + pid + ".ps1");
            // The BOM makes Windows PowerShell read the script as UTF-8. Without it, non-ASCII
            // characters in the embedded paths would be read in the ANSI code page.
            File.WriteAllText(scriptPath, BuildApplyScript(pid, downloaded, target), new System.Text.UTF8Encoding(true));

            // Started fire-and-forget. The script, not this process, performs the copy and the
            // relaunch.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = updateDir,
            });

            BootLog.Write($"InAppUpdate restarting current={current} remote={remote}");
            return Result.Restarting;
        }
        catch (Exception ex)
        {
            BootLog.Write("InAppUpdate: " + ex.Message);
            status?.Invoke("Sürüm kontrolü yapılamadı");
            return Result.CheckFailed;
        }
    }

    /// <summary>
    /// Returns true once per flag file. If the delete fails it still returns true, and the file
    /// remains for the next call.
    /// </summary>
    public static bool ConsumePendingTalepFlag()
    {
        try
        {
            var path = PendingTalepFlagPath;
            if (!File.Exists(path))
                return false;
            try
            {
                File.Delete(path);
            }
            catch
            {
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// With SilentlyContinue, a failed step does not stop the later ones. The script waits up to 90
    /// × 400 ms = 36 s for the given pid to exit. It then force-stops both named processes and
    /// pauses 900 ms. Finally it copies over the target, starts it with /noupdate, and deletes the
    /// download and the script itself.
    /// </summary>
    private static string BuildApplyScript(int pid, string downloaded, string target)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
        sb.AppendLine($"$pidWait = {pid}");
        sb.AppendLine($"$src = '{EscapePs(downloaded)}'");
        sb.AppendLine($"$dst = '{EscapePs(target)}'");
        sb.AppendLine("$self = $MyInvocation.MyCommand.Path");
        sb.AppendLine("for ($i = 0; $i -lt 90; $i++) {");
        sb.AppendLine("  if (-not (Get-Process -Id $pidWait -ErrorAction SilentlyContinue)) { break }");
        sb.AppendLine("  Start-Sleep -Milliseconds 400");
        sb.AppendLine("}");
        sb.AppendLine("Stop-Process -Name 'BusinessV4Destek.App' -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("Stop-Process -Name 'BusinessV4Destek' -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("Start-Sleep -Milliseconds 900");
        sb.AppendLine("New-Item -ItemType Directory -Force -Path (Split-Path $dst) | Out-Null");
        sb.AppendLine("Copy-Item -LiteralPath $src -Destination $dst -Force");
        sb.AppendLine("Start-Process -FilePath $dst -ArgumentList '/noupdate'");
        sb.AppendLine("Remove-Item -LiteralPath $src -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("Remove-Item -LiteralPath $self -Force -ErrorAction SilentlyContinue");
        return sb.ToString();
    }

    /// <summary>
    /// Doubles single quotes for a PowerShell single-quoted literal. Example: C:\O'Brien becomes
    /// 'C:\O''Brien'.
    /// </summary>
    private static string EscapePs(string s) => (s ?? "").Replace("'", "''");

    /// <summary>
    /// Falls back from the entry assembly's version to the executing assembly's version, then to
    /// the process file's version, and finally to 0.0.0.0. In that last case any manifest version
    /// above zero counts as newer.
    /// </summary>
    private static Version GetCurrentVersion()
    {
        try
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version
                ?? Assembly.GetExecutingAssembly().GetName().Version;
            if (v != null)
                return v;
        }
        catch
        {
        }

        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe))
            {
                var fv = GetFileVersion(exe);
                if (fv != null)
                    return fv;
            }
        }
        catch
        {
        }

        return new Version(0, 0, 0, 0);
    }

    private static Version? GetFileVersion(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            // FileVersion is tried first. ProductVersion is used only when the normalized
            // FileVersion fails to parse.
            if (Version.TryParse(Normalize(info.FileVersion), out var fv))
                return fv;
            if (Version.TryParse(Normalize(info.ProductVersion), out var pv))
                return pv;
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The download is run only when its Authenticode signature is valid and its signer is the one
    /// that signed the running program.
    /// </summary>
    private static bool IsSignedLikeCurrent(string path)
    {
        try
        {
            var exe = Environment.ProcessPath;
            // An unsigned running executable or download makes CreateFromSignedFile throw, which
            // returns false. Only the Subject and Issuer strings are compared, not the certificate
            // itself.
            if (string.IsNullOrWhiteSpace(exe) || !VerifySignature(path))
                return false;
            var signer = X509Certificate.CreateFromSignedFile(path);
            var own = X509Certificate.CreateFromSignedFile(exe);
            return signer.Subject == own.Subject && signer.Issuer == own.Issuer;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// WinVerifyTrust returns zero only when the file's signature chain is trusted. The file info
    /// struct must live in unmanaged memory because WinTrustData refers to it by pointer.
    /// </summary>
    private static bool VerifySignature(string path)
    {
        var file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(file.cbStruct);
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2, // WTD_UI_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = filePtr,
            };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string that StructureToPtr
            // allocated, before the block itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential Unicode layout matches the native file-info struct, so the path is passed as a
    /// wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The field order must match the native structure exactly. Fields not set in VerifySignature
    /// stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Uses a regex instead of a JSON parser. The key is matched case-insensitively and the first
    /// match anywhere in the text wins. Only quoted values without inner quotes are returned, so a
    /// numeric value yields null. Example: {"version": "1.5.0"} gives "1.5.0".
    /// </summary>
    private static string? ReadJsonString(string json, string key)
    {
        var m = Regex.Match(
            json ?? "",
            "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]+)\"",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "0.0.0.0";
        s = s.Trim();
        var plus = s.IndexOf('+');
        if (plus > 0)
            s = s.Substring(0, plus);
        var parts = s.Split('.');
        if (parts.Length == 3)
            return s + ".0";
        if (parts.Length == 2)
            return s + ".0.0";
        if (parts.Length == 1)
            return s + ".0.0.0";
        if (parts.Length > 4)
            return string.Join(".", parts[0], parts[1], parts[2], parts[3]);
        return s;
    }
}
