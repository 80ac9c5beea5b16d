/*
 * Hosts the real server application in-process for one test, on a loopback port chosen by the
 * operating system. It gives tests helpers to build API clients, sign in as admin, register a
 * device, raise a help request and poll for a condition. StartAsync must run first: it reads the
 * bound address after startup, and both the ApiClient factory and the internal HttpClient use that
 * address. DisposeAsync releases the HttpClient and then stops the app.
 */
using System.Net.Http.Json;
using DestekV2.Konsol;
using DestekV2.Server;
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DestekV2.Tests;

/// <summary>The server stand-in on 127.0.0.1 with a free port, one per test.</summary>
public sealed class TestServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _http;

    public string Url { get; }

    private TestServer(WebApplication app, string url)
    {
        _app = app;
        Url = url;
        // The trailing slash keeps the base path, so relative routes are appended to it.
        _http = new HttpClient { BaseAddress = new Uri(url + "/") };
    }

    public static async Task<TestServer> StartAsync()
    {
        // Port 0 lets the operating system pick a free port, so tests can run side by side.
        var app = ServerApp.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        // The bound address is only known after StartAsync, so it is read from the server's
        // address feature, taking the first entry.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new TestServer(app, url);
    }

    /// <summary>
    /// Each call returns a new client, which the caller disposes.
    /// </summary>
    public ApiClient Api() => new(Url, "<API_KEY>");

    /// <summary>Signs in as the admin of appsettings.json.</summary>
    public async Task<(ApiClient Api, LoginResponse Login)> AdminAsync()
    {
        var api = Api();
        return (api, await api.LoginAsync("admin", "admin123"));
    }

    /// <summary>A device registers, as the customer's agent program does.</summary>
    public async Task<AgentKayitResponse> RegisterDeviceAsync(bool servis, string? sifre = null, string cariKod = "") =>
        await PostAsync<AgentKayitResponse>(ApiRoutes.AgentKayit,
            new AgentKayitRequest { IsServis = servis, PcAdi = "PC-1", FirmaAdi = "Müşteri", CariKod = cariKod, BaglantiSifre = sifre });

    /// <summary>A customer asks for help from a registered device.</summary>
    public async Task<TalepDto> AskForHelpAsync(AgentKayitResponse cihaz, Guid? hedef = null) =>
        await PostAsync<TalepDto>(ApiRoutes.TalepOlustur,
            new TalepOlusturRequest { CihazId = cihaz.CihazId, Notu = "Yazıcı çalışmıyor", HedefKullaniciId = hedef });

    private async Task<T> PostAsync<T>(string route, object body)
    {
        using var resp = await _http.PostAsJsonAsync(route, body);
        // A non-success status throws here, so a failed request fails the test instead of yielding
        // a default body.
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<T>())!;
    }

    public async ValueTask DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
    }

    /// <summary>Waits until the condition holds, for at most ten seconds.</summary>
    public static async Task Until(Func<Task<bool>> condition, string what)
    {
        // The condition is checked before each 50 ms pause, up to 200 times.
        for (var i = 0; i < 200; i++)
        {
            if (await condition()) return;
            await Task.Delay(50);
        }
        Assert.Fail("Timed out waiting for: " + what);
    }

    /// <summary>
    /// Wraps a synchronous check so both overloads share the same polling loop.
    /// </summary>
    public static Task Until(Func<bool> condition, string what) => Until(() => Task.FromResult(condition()), what);
}
