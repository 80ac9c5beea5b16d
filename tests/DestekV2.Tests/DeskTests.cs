using DestekV2.Konsol;
using DestekV2.Shared.Models;

namespace DestekV2.Tests;

/// <summary>The console's REST jobs through ApiClient against the server stand-in.</summary>
public class DeskTests
{
    [Fact]
    public async Task Sign_in_accepts_the_admin_and_refuses_a_wrong_password()
    {
        await using var server = await TestServer.StartAsync();
        using var api = server.Api();

        var ok = await api.LoginAsync("ADMIN", "admin123");
        Assert.True(ok.Ok);
        Assert.True(ok.IsAdmin);
        Assert.NotEqual(Guid.Empty, ok.KullaniciId);

        // A failed sign-in comes back as a response with Ok false and a message, not as an
        // exception.
        var wrong = await api.LoginAsync("admin", "yanlis");
        Assert.False(wrong.Ok);
        Assert.False(string.IsNullOrWhiteSpace(wrong.Mesaj));
    }

    [Fact]
    public async Task The_desk_lists_service_devices_and_pending_requests()
    {
        await using var server = await TestServer.StartAsync();
        var (api, _) = await server.AdminAsync();
        using var _api = api;
        var servis = await server.RegisterDeviceAsync(servis: true, sifre: "1234");
        var musteri = await server.RegisterDeviceAsync(servis: false);
        var talep = await server.AskForHelpAsync(musteri);

        var cihaz = Assert.Single(await api.GetServisCihazlarAsync());
        Assert.Equal(servis.BaglantiKodu, cihaz.BaglantiKodu);
        Assert.True(cihaz.Online);

        var bekleyen = Assert.Single(await api.GetBekleyenTaleplerAsync());
        Assert.Equal(talep.TalepId, bekleyen.TalepId);
        // The request was matched to the registered device, so its token comes from that device.
        // FirmaAtandi stays false as long as the helper registers the device without a company
        // code.
        Assert.Equal(musteri.AgentToken, bekleyen.AgentToken);
        Assert.False(bekleyen.FirmaAtandi);
    }

    [Fact]
    public async Task A_new_request_is_pushed_to_staff_and_a_targeted_one_only_to_its_target()
    {
        await using var server = await TestServer.StartAsync();
        var (api, login) = await server.AdminAsync();
        using var _api = api;
        await using var hub = new HubClient();
        var gelen = new List<TalepDto>();
        // The handler may run on a hub thread, so the list is only touched under its own lock.
        hub.TalepYeni += t => { lock (gelen) gelen.Add(t); };
        await hub.ConnectAsync(server.Url);
        await hub.RegisterDestekciAsync(login.KullaniciId);
        var cihaz = await server.RegisterDeviceAsync(servis: false);

        await server.AskForHelpAsync(cihaz, hedef: Guid.NewGuid());
        var acik = await server.AskForHelpAsync(cihaz);
        var bana = await server.AskForHelpAsync(cihaz, hedef: login.KullaniciId);

        // Waits for the two expected pushes, then gives a stray third push 200 ms to arrive. The
        // exact, ordered list check then also proves the first request was never delivered.
        await TestServer.Until(() => { lock (gelen) return gelen.Count >= 2; }, "two pushes");
        await Task.Delay(200);
        lock (gelen)
            Assert.Equal(new[] { acik.TalepId, bana.TalepId }, gelen.Select(t => t.TalepId));
    }

    [Fact]
    public async Task Service_connect_checks_the_device_password()
    {
        await using var server = await TestServer.StartAsync();
        var (api, login) = await server.AdminAsync();
        using var _api = api;
        var servis = await server.RegisterDeviceAsync(servis: true, sifre: "1234");

        // The right password opens a session; the reply carries the device's agent token and a new
        // session id.
        var ok = await api.ServisBaglanAsync(servis.BaglantiKodu, "1234", login.KullaniciId);
        Assert.True(ok.Ok);
        Assert.Equal(servis.AgentToken, ok.AgentToken);
        Assert.NotEqual(Guid.Empty, ok.OturumId);

        var wrong = await api.ServisBaglanAsync(servis.BaglantiKodu, "9999", login.KullaniciId);
        Assert.False(wrong.Ok);
        Assert.False(string.IsNullOrWhiteSpace(wrong.Mesaj));
    }

    [Fact]
    public async Task Opening_a_request_assigns_a_company_and_starts_a_session_that_ends_the_pending_state()
    {
        await using var server = await TestServer.StartAsync();
        var (api, login) = await server.AdminAsync();
        using var _api = api;
        var cihaz = await server.RegisterDeviceAsync(servis: false);
        var talep = await server.AskForHelpAsync(cihaz);

        var firma = (await api.GetFirmaListeAsync()).First();
        // The request's connection code is the linked device's, so the device record is updated.
        // The pending request shows the change through that link: FirmaAtandi turns true and
        // FirmaAdi becomes the company's name.
        await api.FirmaAtaAsync(talep.BaglantiKodu, firma.CariKod, firma.FirmaAdi);
        var atanmis = Assert.Single(await api.GetBekleyenTaleplerAsync());
        Assert.True(atanmis.FirmaAtandi);
        Assert.Equal(firma.FirmaAdi, atanmis.FirmaAdi);

        // Passing the request id marks the request opened, which takes it off the pending list.
        var oturum = await api.StartOturumAsync(login.KullaniciId, talep.TalepId, cihaz.CihazId);
        Assert.True(oturum!.Ok);
        Assert.Equal(cihaz.AgentToken, oturum.AgentToken);
        Assert.Empty(await api.GetBekleyenTaleplerAsync());

        // An unknown device id gives Ok false rather than an error status; no request id is passed
        // here.
        var yok = await api.StartOturumAsync(login.KullaniciId, null, Guid.NewGuid());
        Assert.False(yok!.Ok);
    }

    [Fact]
    public async Task Deleting_a_request_removes_it_and_an_unknown_one_throws()
    {
        await using var server = await TestServer.StartAsync();
        var (api, _) = await server.AdminAsync();
        using var _api = api;
        var talep = await server.AskForHelpAsync(await server.RegisterDeviceAsync(servis: false));

        await api.IptalTalepAsync(talep.TalepId);

        Assert.Empty(await api.GetBekleyenTaleplerAsync());
        await Assert.ThrowsAsync<HttpRequestException>(() => api.IptalTalepAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Reports_show_ended_and_fixed_sessions_and_one_users_rows()
    {
        await using var server = await TestServer.StartAsync();
        var (api, admin) = await server.AdminAsync();
        using var _api = api;
        using var destekApi = server.Api();
        var destek = await destekApi.LoginAsync("destek1", "destek123");
        var cihaz = await server.RegisterDeviceAsync(servis: false);
        // Two open sessions on the same device, one for each user.
        var bizim = await api.StartOturumAsync(admin.KullaniciId, null, cihaz.CihazId);
        await api.StartOturumAsync(destek.KullaniciId, null, cihaz.CihazId);

        // Filtered to the admin without the all flag, only the admin's session shows; having no
        // end time, it reads Devam.
        var acik = Assert.Single(await api.GetOturumRaporAsync(admin.KullaniciId, DateTime.Today, DateTime.Today, false));
        Assert.Equal("Devam", acik.Durum);
        Assert.Null(acik.Bitis);

        // Ending sets the end time to now because none was set, which turns the state to
        // Tamamlandi.
        await api.BitirOturumAsync(bizim!.OturumId);
        var bitmis = Assert.Single(await api.GetOturumRaporAsync(admin.KullaniciId, DateTime.Today, DateTime.Today, false));
        Assert.Equal("Tamamlandi", bitmis.Durum);

        await api.GuncelleOturumBitisAsync(bizim.OturumId, bitmis.Baslangic.AddMinutes(30));
        // With the all flag, the user id can be null and both sessions come back.
        var duzeltilmis = (await api.GetOturumRaporAsync(null, DateTime.Today, DateTime.Today, true))
            .Single(r => r.OturumId == bizim.OturumId);
        Assert.Equal(30, duzeltilmis.SureDakika);
        // The user name is looked up from the session's user, here the seeded admin's full name.
        Assert.Equal("Sistem Yöneticisi", duzeltilmis.KullaniciAdi);

        Assert.Equal(2, (await api.GetOturumRaporAsync(null, DateTime.Today, DateTime.Today, true)).Count);
        // The range compares dates only, so tomorrow to the day after leaves out today's sessions.
        Assert.Empty(await api.GetOturumRaporAsync(admin.KullaniciId, DateTime.Today.AddDays(1), DateTime.Today.AddDays(2), false));
    }

    [Fact]
    public async Task Users_are_added_refused_when_duplicate_and_made_admin()
    {
        await using var server = await TestServer.StartAsync();
        var (api, _) = await server.AdminAsync();
        using var _api = api;

        var yeni = await api.KullaniciOlusturAsync("mehmet", "Mehmet Kaya", "gizli");
        Assert.True(yeni.Ok);
        // User codes are compared ignoring case after trimming, so "MEHMET" collides with
        // "mehmet".
        var ayni = await api.KullaniciOlusturAsync("MEHMET", "Başka", "gizli");
        Assert.False(ayni.Ok);
        Assert.False(string.IsNullOrWhiteSpace(ayni.Mesaj));

        await api.KullaniciAdminSetAsync(yeni.Id!.Value, true);
        var mehmet = (await api.GetKullanicilarAsync()).Single(k => k.Kodu == "mehmet");
        Assert.True(mehmet.IsAdmin);
        Assert.True(mehmet.Aktif);
        // A new user is active by default, and the admin flag also shows in the next sign-in
        // response.
        Assert.True((await api.LoginAsync("mehmet", "gizli")).IsAdmin);
    }
}
