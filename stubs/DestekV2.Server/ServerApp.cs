// Stand-in for the support server: the REST endpoints, the hub and the media relay.
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace DestekV2.Server;

public static class ServerApp
{
    internal const string Destekci = "destekci";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        var store = new Store();
        foreach (var k in builder.Configuration.GetSection("Kullanicilar").Get<List<Kullanici>>() ?? new())
            store.Kullanicilar.Add(k);
        store.Firmalar.AddRange(builder.Configuration.GetSection("FirmaKaynak").Get<List<FirmaDto>>() ?? new());
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton<MediaRelay>();
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024);

        var app = builder.Build();
        app.UseWebSockets();
        app.MapHub<DestekHub>(HubRoutes.Hub);
        app.Map(HubRoutes.Media, (HttpContext ctx, MediaRelay relay) => relay.HandleAsync(ctx));
        MapApi(app, store);
        return app;
    }

    private static void MapApi(WebApplication app, Store s)
    {
        app.MapPost(ApiRoutes.Login, (LoginRequest r) =>
        {
            lock (s.Gate)
            {
                var k = s.Kullanicilar.FirstOrDefault(x => x.Aktif && x.Sifre == r.Sifre &&
                    string.Equals(x.Kodu, r.KullaniciKodu, StringComparison.OrdinalIgnoreCase));
                return k is null
                    ? new LoginResponse { Ok = false, Mesaj = "Kullanıcı kodu veya şifre hatalı." }
                    : new LoginResponse { Ok = true, KullaniciId = k.Id, KullaniciKodu = k.Kodu, AdSoyad = k.AdSoyad, IsAdmin = k.IsAdmin, Token = Guid.NewGuid().ToString("N") };
            }
        });

        app.MapGet(ApiRoutes.ServisCihazlar, () =>
        {
            lock (s.Gate) return s.Cihazlar.Where(c => c.IsServis).Select(s.ToDto).ToList();
        });

        app.MapGet(ApiRoutes.BekleyenTalepler, () =>
        {
            lock (s.Gate) return s.Talepler.Where(t => t.Durum == Store.Bekliyor).OrderBy(t => t.TalepTarihi).Select(s.ToDto).ToList();
        });

        app.MapPost(ApiRoutes.TalepOlustur, async (TalepOlusturRequest r, IHubContext<DestekHub> hub) =>
        {
            TalepDto dto;
            lock (s.Gate)
            {
                var cihaz = s.Cihazlar.FirstOrDefault(c =>
                    (r.CihazId is { } id && c.CihazId == id) ||
                    (!string.IsNullOrEmpty(r.AgentToken) && c.AgentToken == r.AgentToken) ||
                    (!string.IsNullOrEmpty(r.BaglantiKodu) && c.BaglantiKodu == r.BaglantiKodu));
                var talep = new Talep
                {
                    Cihaz = cihaz,
                    FirmaAdi = r.FirmaAdi,
                    CariKod = r.CariKod,
                    PcAdi = r.PcAdi,
                    AgentToken = r.AgentToken,
                    BaglantiKodu = r.BaglantiKodu ?? "",
                    Notu = r.Notu ?? "",
                    HedefKullaniciId = r.HedefKullaniciId
                };
                s.Talepler.Add(talep);
                dto = s.ToDto(talep);
            }
            var hedef = dto.HedefKullaniciId is { } h && h != Guid.Empty ? hub.Clients.Group(Destekci + ":" + h) : hub.Clients.Group(Destekci);
            await hedef.SendAsync(HubEvents.TalepYeni, dto);
            return dto;
        });

        app.MapPost(ApiRoutes.TalepIptal, (TalepIptalRequest r) =>
        {
            lock (s.Gate)
            {
                var t = s.Talepler.FirstOrDefault(x => x.TalepId == r.TalepId);
                if (t is null) return Results.NotFound();
                t.Durum = "Iptal";
                return Results.Ok();
            }
        });

        app.MapPost(ApiRoutes.OturumBaslat, (OturumBaslatRequest r) =>
        {
            lock (s.Gate)
            {
                var cihaz = s.Cihazlar.FirstOrDefault(c => c.CihazId == r.CihazId);
                if (cihaz is null) return new OturumBaslatResponse { Ok = false, Mesaj = "Cihaz bulunamadı." };
                var talep = s.Talepler.FirstOrDefault(t => t.TalepId == r.TalepId);
                if (talep is not null) talep.Durum = "Acildi";
                return s.StartOturum(cihaz, r.DestekKullaniciId);
            }
        });

        app.MapPost(ApiRoutes.ServisBaglan, (ServisBaglanRequest r) =>
        {
            lock (s.Gate)
            {
                var cihaz = s.Cihazlar.FirstOrDefault(c => c.BaglantiKodu == r.BaglantiKodu);
                if (cihaz is null || string.IsNullOrEmpty(cihaz.BaglantiSifre) || cihaz.BaglantiSifre != r.Sifre)
                    return new OturumBaslatResponse { Ok = false, Mesaj = "Bağlantı kodu veya şifre hatalı." };
                return s.StartOturum(cihaz, r.DestekKullaniciId);
            }
        });

        app.MapPost(ApiRoutes.FirmaAta, (FirmaAtaRequest r) =>
        {
            lock (s.Gate)
            {
                var cihaz = s.Cihazlar.FirstOrDefault(c => c.BaglantiKodu == r.BaglantiKodu);
                if (cihaz is null) return Results.NotFound();
                cihaz.CariKod = r.CariKod;
                cihaz.FirmaAdi = r.FirmaAdi;
                return Results.Ok();
            }
        });

        app.MapGet(ApiRoutes.FirmaListe, () => s.Firmalar);

        app.MapGet(ApiRoutes.OturumRapor, (Guid? kullaniciId, DateTime from, DateTime to, bool tumu) =>
        {
            lock (s.Gate)
                return s.Oturumlar
                    .Where(o => o.Baslangic.Date >= from.Date && o.Baslangic.Date <= to.Date)
                    .Where(o => tumu || o.DestekKullaniciId == kullaniciId)
                    .OrderByDescending(o => o.Baslangic)
                    .Select(s.ToDto)
                    .ToList();
        });

        app.MapPost(ApiRoutes.OturumBitir, (OturumBitirRequest r) => SetBitis(s, r.OturumId, null));
        app.MapPost(ApiRoutes.OturumBitisGuncelle, (OturumBitisGuncelleRequest r) => SetBitis(s, r.OturumId, r.Bitis));

        app.MapGet(ApiRoutes.Kullanicilar, () =>
        {
            lock (s.Gate) return s.Kullanicilar.Select(s.ToDto).ToList();
        });

        app.MapPost(ApiRoutes.Kullanicilar, (KullaniciOlusturRequest r) =>
        {
            lock (s.Gate)
            {
                if (string.IsNullOrWhiteSpace(r.Kodu) || string.IsNullOrWhiteSpace(r.AdSoyad) || string.IsNullOrWhiteSpace(r.Sifre))
                    return new KullaniciOlusturResponse { Ok = false, Mesaj = "Kod, ad soyad ve şifre zorunludur." };
                if (s.Kullanicilar.Any(k => string.Equals(k.Kodu, r.Kodu.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return new KullaniciOlusturResponse { Ok = false, Mesaj = "Bu kullanıcı kodu zaten var." };
                var yeni = new Kullanici { Kodu = r.Kodu.Trim(), AdSoyad = r.AdSoyad.Trim(), Sifre = r.Sifre };
                s.Kullanicilar.Add(yeni);
                return new KullaniciOlusturResponse { Ok = true, Id = yeni.Id };
            }
        });

        app.MapPost(ApiRoutes.KullaniciAdmin, (KullaniciAdminRequest r) =>
        {
            lock (s.Gate)
            {
                var k = s.Kullanicilar.FirstOrDefault(x => x.Id == r.KullaniciId);
                if (k is null) return Results.NotFound();
                k.IsAdmin = r.IsAdmin;
                return Results.Ok();
            }
        });

        app.MapPost(ApiRoutes.KullaniciAgentHazirla, (KullaniciAgentHazirlaRequest r) =>
        {
            lock (s.Gate)
            {
                var k = s.Kullanicilar.FirstOrDefault(x => x.Id == r.KullaniciId);
                if (k is null) return new KullaniciAgentHazirlaResponse { Ok = false, Mesaj = "Kullanıcı bulunamadı." };
                k.AgentToken ??= "k" + Guid.NewGuid().ToString("N");
                return new KullaniciAgentHazirlaResponse { Ok = true, AgentToken = k.AgentToken };
            }
        });

        app.MapPost(ApiRoutes.InputGonder, async (InputGonderRequest r, IHubContext<DestekHub> hub) =>
        {
            if (!s.AgentConnections.TryGetValue(r.AgentToken, out var conn)) return Results.NotFound();
            await hub.Clients.Client(conn).SendAsync(HubMethods.SendInput, r.Event);
            return Results.Ok();
        });

        app.MapPost(ApiRoutes.AgentKayit, (AgentKayitRequest r) =>
        {
            lock (s.Gate)
            {
                var cihaz = s.Cihazlar.FirstOrDefault(c => c.AgentToken == r.AgentToken);
                if (cihaz is null)
                {
                    cihaz = new Cihaz { AgentToken = "a" + Guid.NewGuid().ToString("N") };
                    s.Cihazlar.Add(cihaz);
                }
                cihaz.IsServis = r.IsServis;
                cihaz.FirmaAdi = r.FirmaAdi;
                cihaz.CariKod = r.CariKod;
                cihaz.PcAdi = r.PcAdi;
                cihaz.Surum = r.Surum;
                cihaz.BaglantiKodu = string.IsNullOrWhiteSpace(r.BaglantiKodu)
                    ? (string.IsNullOrEmpty(cihaz.BaglantiKodu) ? s.NewBaglantiKodu() : cihaz.BaglantiKodu)
                    : r.BaglantiKodu.Trim();
                if (r.BaglantiSifre is not null) cihaz.BaglantiSifre = r.BaglantiSifre;
                cihaz.SonGorulme = DateTime.Now;
                return new AgentKayitResponse { Ok = true, CihazId = cihaz.CihazId, AgentToken = cihaz.AgentToken, BaglantiKodu = cihaz.BaglantiKodu };
            }
        });

        app.MapPost(ApiRoutes.AgentHeartbeat, (AgentHeartbeatRequest r) =>
        {
            lock (s.Gate)
            {
                var cihaz = s.Cihazlar.FirstOrDefault(c => c.AgentToken == r.AgentToken);
                if (cihaz is null) return Results.NotFound();
                cihaz.SonGorulme = DateTime.Now;
                if (!string.IsNullOrEmpty(r.Surum)) cihaz.Surum = r.Surum;
                return Results.Ok();
            }
        });
    }

    private static IResult SetBitis(Store s, Guid oturumId, DateTime? bitis)
    {
        lock (s.Gate)
        {
            var o = s.Oturumlar.FirstOrDefault(x => x.OturumId == oturumId);
            if (o is null) return Results.NotFound();
            o.Bitis = bitis ?? o.Bitis ?? DateTime.Now;
            return Results.Ok();
        }
    }
}
