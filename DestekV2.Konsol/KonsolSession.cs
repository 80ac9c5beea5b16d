namespace DestekV2.Konsol;

/// <summary>The signed-in support user and the API client that the windows share.</summary>
public sealed class KonsolSession
{
    public Guid KullaniciId { get; init; }
    public string AdSoyad { get; init; } = "";
    public string KullaniciKodu { get; init; } = "";
    public bool IsAdmin { get; init; }
    public required ApiClient Api { get; init; }
}
