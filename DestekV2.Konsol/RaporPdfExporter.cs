/*
 * Kaydet builds a landscape A4 PDF one page at a time. YeniSayfa opens a page and draws the
 * heading block on the first page only, then the column header row. Satir draws one row of cells
 * and moves the shared y position down. Both local functions share gfx, y and genislik, so each
 * new page resets them. Ozet gives the summary line that the PDF prints under the heading.
 */
using DestekV2.Shared.Models;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace DestekV2.Konsol;

/// <summary>
/// Writes the report rows as a PDF table in the grid's columns (the admin-only ones only for
/// admins), with the period, who made it and the summary line, over as many pages as needed.
/// </summary>
public static class RaporPdfExporter
{
    /// <summary>
    /// These values are in points: the page margin, the row height and each cell's inner padding.
    /// </summary>
    private const double Margin = 30, RowHeight = 16, Pad = 3;
    /// <summary>A system font with the Turkish letters on each platform.</summary>
    private static readonly string Family = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";

    /// <summary>
    /// A width of 0 makes the column take whatever is left of the row.
    /// </summary>
    private sealed record Kolon(string Baslik, double Genislik, Func<OturumRaporDto, string> Deger, bool AdminOnly = false);

    private static readonly Kolon[] Kolonlar =
    {
        new("Kullanıcı", 90, r => r.KullaniciAdi, AdminOnly: true),
        new("Firma", 110, r => r.FirmaAdi),
        new("Bilgisayar", 100, r => r.PcAdi),
        new("Başlangıç", 90, r => $"{r.Baslangic:dd.MM.yyyy HH:mm}"),
        new("Bitiş", 90, r => $"{r.Bitis:dd.MM.yyyy HH:mm}"),
        new("Süre (dk)", 55, r => r.SureDakika.ToString()),
        new("Durum", 70, r => r.Durum),
        new("Puan", 40, r => r.MusteriPuan?.ToString() ?? "", AdminOnly: true),
        new("Yorum", 0, r => r.MusteriYorum ?? "", AdminOnly: true),
    };

    /// <summary>The summary line of the filtered rows, as the report screen shows it.</summary>
    public static string Ozet(IReadOnlyCollection<OturumRaporDto> liste, bool isAdmin)
    {
        var toplamDk = liste.Sum(x => x.SureDakika);
        var ozet = $"{liste.Count} oturum · toplam {toplamDk} dk";
        if (isAdmin)
        {
            // Only scores from 1 to 5 enter the average. For example, scores 4, 5 and null give
            // "ortalama 4.5 ★ (2 puan)".
            var puanli = liste.Where(x => x.MusteriPuan is >= 1 and <= 5).ToList();
            if (puanli.Count > 0)
                ozet += $" · ortalama {puanli.Average(x => x.MusteriPuan!.Value):0.0} ★ ({puanli.Count} puan)";
        }
        return ozet;
    }

    public static void Kaydet(string path, IReadOnlyList<OturumRaporDto> rows, DateTime from, DateTime to, string adSoyad, bool isAdmin)
    {
        // For non-admins the Kullanıcı, Puan and Yorum columns are dropped.
        var kolonlar = Kolonlar.Where(k => isAdmin || !k.AdminOnly).ToList();
        var baslikFont = new XFont(Family, 14, XFontStyle.Bold);
        var kalin = new XFont(Family, 9, XFontStyle.Bold);
        var font = new XFont(Family, 9, XFontStyle.Regular);

        using var doc = new PdfDocument();
        doc.Info.Title = "Destek raporu";
        XGraphics? gfx = null;
        double y = 0, genislik = 0;

        void YeniSayfa()
        {
            // The previous page's graphics are disposed before a new page is opened, because
            // drawing is bound to one page.
            gfx?.Dispose();
            var page = doc.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            gfx = XGraphics.FromPdfPage(page);
            // Landscape A4 is about 842 points wide, so genislik is about 782 after the two
            // 30-point margins.
            genislik = page.Width.Point - 2 * Margin;
            y = Margin;
            // The title, period, author and summary appear only on the first page; later pages
            // start directly with the column header.
            if (doc.PageCount == 1)
            {
                gfx.DrawString("Destek raporu", baslikFont, XBrushes.Black, Margin, y + 14);
                y += 24;
                foreach (var satir in new[] { $"Dönem: {from:dd.MM.yyyy} – {to:dd.MM.yyyy}", $"Hazırlayan: {adSoyad}", Ozet(rows.ToList(), isAdmin) })
                {
                    gfx.DrawString(satir, font, XBrushes.Black, Margin, y + 10);
                    y += 14;
                }
                y += 8;
            }
            // Every page repeats the header row on a light gray band.
            Satir(kolonlar.Select(k => k.Baslik), kalin, XBrushes.LightGray);
        }

        void Satir(IEnumerable<string> hucreler, XFont f, XBrush? zemin)
        {
            if (zemin is not null) gfx!.DrawRectangle(zemin, Margin, y, genislik, RowHeight);
            var x = Margin;
            var i = 0;
            foreach (var metin in hucreler)
            {
                // The zero-width column is sized here. For admins the fixed columns total 645, so
                // Yorum gets about 782 − 645 = 137 points.
                var w = kolonlar[i].Genislik > 0 ? kolonlar[i].Genislik : Margin + genislik - x;
                // Text is shortened to the cell width minus the padding on both sides.
                gfx!.DrawString(Sigdir(gfx, metin, f, w - 2 * Pad), f, XBrushes.Black,
                    new XRect(x + Pad, y, w - 2 * Pad, RowHeight), XStringFormats.CenterLeft);
                x += w;
                i++;
            }
            gfx!.DrawLine(XPens.LightGray, Margin, y + RowHeight, Margin + genislik, y + RowHeight);
            y += RowHeight;
        }

        YeniSayfa();
        foreach (var r in rows)
        {
            // A row that would cross the bottom margin starts a new page first. With no rows at
            // all, the PDF is one page holding the heading and the header row.
            if (y + RowHeight > gfx!.PageSize.Height - Margin) YeniSayfa();
            // A null cell value is drawn as empty.
            Satir(kolonlar.Select(k => k.Deger(r) ?? ""), font, null);
        }
        gfx?.Dispose();
        doc.Save(path);
    }

    /// <summary>Cuts the text with an ellipsis until it fits the cell.</summary>
    private static string Sigdir(XGraphics gfx, string metin, XFont font, double w)
    {
        // Text that fits is returned unchanged. Otherwise characters are dropped from the end
        // until the text plus the ellipsis fits; if nothing fits, the cell shows the ellipsis
        // alone.
        if (gfx.MeasureString(metin, font).Width <= w) return metin;
        while (metin.Length > 0 && gfx.MeasureString(metin + "…", font).Width > w)
            metin = metin[..^1];
        return metin + "…";
    }
}
