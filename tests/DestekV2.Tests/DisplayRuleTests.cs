/*
 * Checks the text the shared display models derive from their raw fields: star labels for customer
 * scores, a dash for a missing score or a blank comment, user status and admin-button labels, and
 * a user's ToString that falls back to the code when the full name is blank.
 */
using DestekV2.Shared.Models;

namespace DestekV2.Tests;

public class DisplayRuleTests
{
    [Theory]
    [InlineData(null, "—")]
    [InlineData(0, "—")]
    [InlineData(1, "1 ★")]
    [InlineData(5, "5 ★")]
    [InlineData(6, "—")]
    public void PuanText_shows_a_star_only_for_scores_one_to_five(int? puan, string expected) =>
        Assert.Equal(expected, new OturumRaporDto { MusteriPuan = puan }.PuanText);

    [Theory]
    [InlineData(null, "—")]
    [InlineData("  ", "—")]
    [InlineData("İyi", "İyi")]
    public void YorumText_shows_a_dash_for_a_blank_comment(string? yorum, string expected) =>
        Assert.Equal(expected, new OturumRaporDto { MusteriYorum = yorum }.YorumText);

    [Fact]
    public void KullaniciDto_labels_follow_online_admin_and_name()
    {
        Assert.Equal("Çevrimiçi", new KullaniciDto { Online = true }.DurumText);
        Assert.Equal("Çevrimdışı", new KullaniciDto().DurumText);
        Assert.Equal("Yetkiyi kaldır", new KullaniciDto { IsAdmin = true }.AdminButonText);
        Assert.Equal("Yönetici yap", new KullaniciDto().AdminButonText);
        Assert.Equal("Ali Veli", new KullaniciDto { Kodu = "ali", AdSoyad = "Ali Veli" }.ToString());
        Assert.Equal("ali", new KullaniciDto { Kodu = "ali", AdSoyad = " " }.ToString());
    }
}
