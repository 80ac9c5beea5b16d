using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Models;

namespace DestekV2.Konsol;

/// <summary>
/// The support server's REST calls. A failed HTTP status throws; a refusal comes back as Ok=false
/// with Mesaj.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;

    public string ApiUrl { get; }
    public string ApiKey { get; }

    public ApiClient(string apiUrl, string apiKey)
    {
        ApiUrl = apiUrl.Trim().TrimEnd('/');
        ApiKey = apiKey;
        _http = new HttpClient { BaseAddress = new Uri(ApiUrl + "/"), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Api-Key", apiKey);
    }

    public void Dispose() => _http.Dispose();

    public Task<LoginResponse> LoginAsync(string kod, string sifre) =>
        PostAsync<LoginResponse>(ApiRoutes.Login, new LoginRequest { KullaniciKodu = kod, Sifre = sifre });

    public Task<List<CihazDto>> GetServisCihazlarAsync() => GetAsync<List<CihazDto>>(ApiRoutes.ServisCihazlar);

    public Task<List<TalepDto>> GetBekleyenTaleplerAsync() => GetAsync<List<TalepDto>>(ApiRoutes.BekleyenTalepler);

    public Task<OturumBaslatResponse?> StartOturumAsync(Guid kullaniciId, Guid? talepId, Guid cihazId) =>
        PostAsync<OturumBaslatResponse?>(ApiRoutes.OturumBaslat,
            new OturumBaslatRequest { DestekKullaniciId = kullaniciId, TalepId = talepId, CihazId = cihazId });

    public Task<OturumBaslatResponse> ServisBaglanAsync(string kod, string sifre, Guid kullaniciId) =>
        PostAsync<OturumBaslatResponse>(ApiRoutes.ServisBaglan,
            new ServisBaglanRequest { BaglantiKodu = kod, Sifre = sifre, DestekKullaniciId = kullaniciId });

    public Task IptalTalepAsync(Guid talepId) => PostAsync(ApiRoutes.TalepIptal, new TalepIptalRequest { TalepId = talepId });

    public Task FirmaAtaAsync(string baglantiKodu, string cariKod, string firmaAdi) =>
        PostAsync(ApiRoutes.FirmaAta, new FirmaAtaRequest { BaglantiKodu = baglantiKodu, CariKod = cariKod, FirmaAdi = firmaAdi });

    public Task<List<FirmaDto>> GetFirmaListeAsync() => GetAsync<List<FirmaDto>>(ApiRoutes.FirmaListe);

    public Task<List<OturumRaporDto>> GetOturumRaporAsync(Guid? kullaniciId, DateTime from, DateTime to, bool tumu)
    {
        var kullanici = kullaniciId is { } id ? "&kullaniciId=" + id : "";
        var query = string.Create(CultureInfo.InvariantCulture,
            $"?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&tumu={(tumu ? "true" : "false")}{kullanici}");
        return GetAsync<List<OturumRaporDto>>(ApiRoutes.OturumRapor + query);
    }

    public Task BitirOturumAsync(Guid oturumId) => PostAsync(ApiRoutes.OturumBitir, new OturumBitirRequest { OturumId = oturumId });

    public Task GuncelleOturumBitisAsync(Guid oturumId, DateTime bitis) =>
        PostAsync(ApiRoutes.OturumBitisGuncelle, new OturumBitisGuncelleRequest { OturumId = oturumId, Bitis = bitis });

    public Task<List<KullaniciDto>> GetKullanicilarAsync() => GetAsync<List<KullaniciDto>>(ApiRoutes.Kullanicilar);

    public Task<KullaniciOlusturResponse> KullaniciOlusturAsync(string kodu, string adSoyad, string sifre) =>
        PostAsync<KullaniciOlusturResponse>(ApiRoutes.Kullanicilar,
            new KullaniciOlusturRequest { Kodu = kodu, AdSoyad = adSoyad, Sifre = sifre });

    public Task KullaniciAdminSetAsync(Guid id, bool isAdmin) =>
        PostAsync(ApiRoutes.KullaniciAdmin, new KullaniciAdminRequest { KullaniciId = id, IsAdmin = isAdmin });

    public Task<KullaniciAgentHazirlaResponse> KullaniciAgentHazirlaAsync(Guid kullaniciId) =>
        PostAsync<KullaniciAgentHazirlaResponse>(ApiRoutes.KullaniciAgentHazirla,
            new KullaniciAgentHazirlaRequest { KullaniciId = kullaniciId });

    public async Task SendInputHttpAsync(string agentToken, RemoteInputEvent input, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync(ApiRoutes.InputGonder,
            new InputGonderRequest { AgentToken = agentToken, Event = input }, ct);
        resp.EnsureSuccessStatusCode();
    }

    private async Task<T> GetAsync<T>(string route) =>
        (await _http.GetFromJsonAsync<T>(route))!;

    private async Task PostAsync(string route, object body)
    {
        using var resp = await _http.PostAsJsonAsync(route, body);
        resp.EnsureSuccessStatusCode();
    }

    private async Task<T> PostAsync<T>(string route, object body)
    {
        using var resp = await _http.PostAsJsonAsync(route, body);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<T>())!;
    }
}
