/*
 * Checks console features that run without the support server. The version check reads a manifest
 * from a throwaway local web host whose reply text each step swaps. The saved sign-in is written
 * and read back under a temporary per-user data folder. The PDF report and its summary line are
 * built from hand-made session rows. Any test that changes a process-wide environment variable
 * saves it first and puts it back in finally, because every other test in the process sees the
 * same variables.
 */
using DestekV2.Konsol;
using DestekV2.Shared.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PdfSharpCore.Pdf.IO;

namespace DestekV2.Tests;

/// <summary>What the console does on its own: the version check, the saved sign-in, the PDF report.</summary>
[Collection(nameof(ConsoleLocalTests))]
public class ConsoleLocalTests
{
    [Fact]
    public async Task The_version_check_reads_the_manifest_from_the_setup_host()
    {
        // The endpoint lambda captures this variable, so each later assignment changes what the
        // next version check downloads, with no restart of the host.
        var manifest = "";
        await using var app = WebApplication.CreateBuilder().Build();
        // Port 0 lets the system choose a free port; the real address is read back from the
        // server's address feature once the host has started.
        app.Urls.Add("http://127.0.0.1:0");
        app.MapGet("/DestekKonsol.version.json", () => Results.Text(manifest, "application/json"));
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var before = Environment.GetEnvironmentVariable(KonsolAutoUpdate.SetupUrlVariable);
        // Points the version check at the local host; the earlier value is kept in before and
        // restored in finally.
        Environment.SetEnvironmentVariable(KonsolAutoUpdate.SetupUrlVariable, url);
        try
        {
            manifest = """{ "version": "99.1", "url": "http://127.0.0.1/yeni.exe" }""";
            var eski = await KonsolAutoUpdate.CheckRemoteAsync();
            Assert.True(eski.Outdated);
            Assert.Equal(new Version(99, 1, 0, 0), eski.Remote);
            Assert.Equal("http://127.0.0.1/yeni.exe", eski.DownloadUrl);

            // The double-dollar raw string interpolates only inside {{ }}, so the JSON braces stay
            // literal. A manifest equal to the running version, cut to three parts, must not count
            // as outdated and gives no download URL.
            manifest = $$"""{ "version": "{{KonsolAutoUpdate.CurrentVersion.ToString(3)}}" }""";
            var guncel = await KonsolAutoUpdate.CheckRemoteAsync();
            Assert.False(guncel.Outdated);
            Assert.Null(guncel.DownloadUrl);

            // Inside the raw string the JSON escape \\ stands for one backslash, so the url is a
            // local Windows path. Even with a newer version, the check must refuse it and leave
            // DownloadUrl null.
            manifest = """{ "version": "99.1", "url": "C:\\Windows\\yeni.exe" }""";
            Assert.Null((await KonsolAutoUpdate.CheckRemoteAsync()).DownloadUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable(KonsolAutoUpdate.SetupUrlVariable, before);
        }
    }

    [Fact]
    public void The_last_sign_in_is_saved_and_loaded_per_user()
    {
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var dir = Directory.CreateTempSubdirectory("destek-");
        // On Unix, .NET takes the per-user local application data folder from XDG_DATA_HOME.
        // Pointing it at a fresh empty directory makes the first Load find nothing saved, and the
        // directory is deleted with its contents afterwards.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.FullName);
        try
        {
            // With nothing saved, Load gives three empty strings rather than nulls.
            Assert.Equal(("", "", ""), LoginCredentialStore.Load());
            LoginCredentialStore.Save("https://destek.example", "admin", "şifre");
            // The round trip includes a non-ASCII password, so the save format must keep such
            // characters intact.
            Assert.Equal(("https://destek.example", "admin", "şifre"), LoginCredentialStore.Load());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            dir.Delete(recursive: true);
        }
    }

    [Fact]
    public void The_pdf_report_holds_every_row_over_as_many_pages_as_needed()
    {
        // The 80 rows differ only in PcAdi and Bitis: even rows have an end time and odd rows
        // none, so both forms of the end value get drawn.
        var rows = Enumerable.Range(1, 80).Select(i => new OturumRaporDto
        {
            KullaniciAdi = "Ayşe Yılmaz",
            FirmaAdi = "Çağlar Tekstil Ltd. Şti. — uzun bir firma adı",
            PcAdi = "PC-" + i,
            Baslangic = new DateTime(2026, 12, 1, 9, 0, 0),
            Bitis = i % 2 == 0 ? new DateTime(2026, 12, 1, 9, 30, 0) : null,
            SureDakika = 30,
            Durum = "Tamamlandi",
            MusteriPuan = 5,
            MusteriYorum = "Teşekkürler"
        }).ToList();
        // A unique name in the temp folder. Both saves write to it, the second replacing the
        // first, and finally removes it.
        var path = Path.Combine(Path.GetTempPath(), $"rapor-{Guid.NewGuid():N}.pdf");
        try
        {
            RaporPdfExporter.Kaydet(path, rows.Take(3).ToList(), DateTime.Today, DateTime.Today, "Ayşe Yılmaz", isAdmin: false);
            // Three rows must fit on a single page.
            Assert.Equal(1, PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly).PageCount);

            // All 80 rows in the admin layout must spread over exactly three pages. The count
            // follows from the exporter's page size, margins and row height, so it changes
            // whenever any of those do.
            RaporPdfExporter.Kaydet(path, rows, DateTime.Today, DateTime.Today, "Sistem Yöneticisi", isAdmin: true);
            Assert.Equal(3, PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly).PageCount);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void The_report_summary_totals_minutes_and_averages_valid_scores_for_admins_only()
    {
        // Worked example: minutes 10+20+5+0 = 35 over 4 sessions. Only the scores 5 and 4 count as
        // valid, giving (5+4)/2 = 4.5 from 2 scores; the 9 and the row with no score are left out.
        var rows = new[]
        {
            new OturumRaporDto { SureDakika = 10, MusteriPuan = 5 },
            new OturumRaporDto { SureDakika = 20, MusteriPuan = 4 },
            new OturumRaporDto { SureDakika = 5, MusteriPuan = 9 },
            new OturumRaporDto { SureDakika = 0 }
        };

        // Without the admin flag the summary stops after the total minutes, with no rating part.
        Assert.Equal("4 oturum · toplam 35 dk", RaporPdfExporter.Ozet(rows, isAdmin: false));
        // The expected 4.5 is formatted with the current culture, so the summary must use the same
        // culture (a comma under Turkish settings).
        Assert.Equal($"4 oturum · toplam 35 dk · ortalama {4.5:0.0} ★ (2 puan)", RaporPdfExporter.Ozet(rows, isAdmin: true));
        // An empty list gives zero totals and, even for an admin, no average part.
        Assert.Equal("0 oturum · toplam 0 dk", RaporPdfExporter.Ozet(Array.Empty<OturumRaporDto>(), isAdmin: true));
    }
}
