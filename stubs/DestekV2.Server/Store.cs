// Stand-in for the support server: the in-memory records and the rules computed from them.
using System.Collections.Concurrent;
using DestekV2.Shared.Models;

namespace DestekV2.Server;

public sealed class Kullanici
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Kodu { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string Sifre { get; set; } = "";
    public bool IsAdmin { get; set; }
    public bool Aktif { get; set; } = true;
    public string? AgentToken { get; set; }
}

public sealed class Cihaz
{
    public Guid CihazId { get; set; } = Guid.NewGuid();
    public string AgentToken { get; set; } = "";
    public bool IsServis { get; set; }
    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string Surum { get; set; } = "";
    public string BaglantiKodu { get; set; } = "";
    public string? BaglantiSifre { get; set; }
    public DateTime? SonGorulme { get; set; }
}

public sealed class Talep
{
    public Guid TalepId { get; set; } = Guid.NewGuid();
    public Cihaz? Cihaz { get; set; }
    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string BaglantiKodu { get; set; } = "";
    public string? AgentToken { get; set; }
    public string Notu { get; set; } = "";
    public DateTime TalepTarihi { get; set; } = DateTime.Now;
    public string Durum { get; set; } = Store.Bekliyor;
    public Guid? HedefKullaniciId { get; set; }
}

public sealed class Oturum
{
    public Guid OturumId { get; set; } = Guid.NewGuid();
    public Guid DestekKullaniciId { get; set; }
    public Cihaz Cihaz { get; set; } = new();
    public DateTime Baslangic { get; set; } = DateTime.Now;
    public DateTime? Bitis { get; set; }
}

public sealed class Store
{
    public const string Bekliyor = "Bekliyor";
    public static readonly TimeSpan HeartbeatWindow = TimeSpan.FromSeconds(90);

    public object Gate { get; } = new();
    public List<Kullanici> Kullanicilar { get; } = new();
    public List<Cihaz> Cihazlar { get; } = new();
    public List<Talep> Talepler { get; } = new();
    public List<Oturum> Oturumlar { get; } = new();
    public List<FirmaDto> Firmalar { get; } = new();

    /// <summary>Agent token → the hub connection of the agent that serves it.</summary>
    public ConcurrentDictionary<string, string> AgentConnections { get; } = new();

    public bool IsOnline(string? token) => !string.IsNullOrEmpty(token) && AgentConnections.ContainsKey(token);

    public CihazDto ToDto(Cihaz c) => new()
    {
        CihazId = c.CihazId,
        FirmaAdi = c.FirmaAdi,
        PcAdi = c.PcAdi,
        AgentToken = c.AgentToken,
        BaglantiKodu = c.BaglantiKodu,
        IsServis = c.IsServis,
        SonGorulme = c.SonGorulme,
        Online = IsOnline(c.AgentToken) || DateTime.Now - c.SonGorulme < HeartbeatWindow
    };

    public TalepDto ToDto(Talep t) => new()
    {
        TalepId = t.TalepId,
        CihazId = t.Cihaz?.CihazId,
        FirmaAdi = t.Cihaz?.FirmaAdi ?? t.FirmaAdi,
        PcAdi = t.Cihaz?.PcAdi ?? t.PcAdi,
        Notu = t.Notu,
        TalepTarihi = t.TalepTarihi,
        Durum = t.Durum,
        AgentToken = t.Cihaz?.AgentToken ?? t.AgentToken,
        BaglantiKodu = t.Cihaz?.BaglantiKodu ?? t.BaglantiKodu,
        HedefKullaniciId = t.HedefKullaniciId,
        HedefKullaniciAdi = Kullanicilar.FirstOrDefault(k => k.Id == t.HedefKullaniciId)?.AdSoyad,
        FirmaAtandi = !string.IsNullOrWhiteSpace(t.Cihaz?.CariKod ?? t.CariKod)
    };

    public KullaniciDto ToDto(Kullanici k) => new()
    {
        Id = k.Id,
        Kodu = k.Kodu,
        AdSoyad = k.AdSoyad,
        IsAdmin = k.IsAdmin,
        Aktif = k.Aktif,
        AgentToken = k.AgentToken,
        Online = IsOnline(k.AgentToken)
    };

    public OturumRaporDto ToDto(Oturum o)
    {
        var kullanici = Kullanicilar.FirstOrDefault(k => k.Id == o.DestekKullaniciId);
        var dakika = (int)((o.Bitis ?? DateTime.Now) - o.Baslangic).TotalMinutes;
        return new OturumRaporDto
        {
            OturumId = o.OturumId,
            DestekKullaniciId = o.DestekKullaniciId,
            Baslangic = o.Baslangic,
            Bitis = o.Bitis,
            SureDakika = Math.Max(0, dakika),
            SureText = $"{Math.Max(0, dakika)} dk",
            CihazId = o.Cihaz.CihazId,
            KullaniciAdi = kullanici?.AdSoyad ?? "",
            KullaniciKodu = kullanici?.Kodu ?? "",
            FirmaAdi = o.Cihaz.FirmaAdi,
            PcAdi = o.Cihaz.PcAdi,
            BaglantiKodu = o.Cihaz.BaglantiKodu,
            Durum = o.Bitis is null ? "Devam" : "Tamamlandi"
        };
    }

    public string NewBaglantiKodu()
    {
        string kod;
        do kod = Random.Shared.Next(100_000_000, 999_999_999).ToString();
        while (Cihazlar.Any(c => c.BaglantiKodu == kod));
        return kod;
    }

    public OturumBaslatResponse StartOturum(Cihaz cihaz, Guid kullaniciId)
    {
        var oturum = new Oturum { Cihaz = cihaz, DestekKullaniciId = kullaniciId };
        Oturumlar.Add(oturum);
        return new OturumBaslatResponse { Ok = true, OturumId = oturum.OturumId, AgentToken = cihaz.AgentToken };
    }
}
