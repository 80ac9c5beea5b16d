/*
 * Data contracts for device registration, support requests, session start and end, session
 * reports, firm assignment, remote input, and remote file and monitor operations. All of them are
 * property bags. The only logic is the display text on OturumRaporDto, and the integer code tables
 * give the numbers that both ends of remote input must read the same way.
 */
namespace DestekV2.Shared.Models;

public sealed class AgentKayitRequest
{
    public string? AgentToken { get; set; }

    /// <summary>
    /// Defaults to false, so a request that omits it deserializes with false.
    /// </summary>
    public bool IsServis { get; set; } = false;
    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string Surum { get; set; } = "";

    /// <summary>
    /// This is optional here, while AgentKayitResponse always carries a non-null BaglantiKodu that
    /// defaults to empty.
    /// </summary>
    public string? BaglantiKodu { get; set; }
    public string? BaglantiSifre { get; set; }
}

public sealed class AgentKayitResponse
{
    public bool Ok { get; set; }
    public Guid CihazId { get; set; }
    public string AgentToken { get; set; } = "";
    public string BaglantiKodu { get; set; } = "";
    public string Mesaj { get; set; } = "";
}

public sealed class AgentHeartbeatRequest
{
    public string AgentToken { get; set; } = "";
    public string? Surum { get; set; } // ör: "2.0.0"
}

public sealed class CihazDto
{
    public Guid CihazId { get; set; }
    public string FirmaAdi { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string AgentToken { get; set; } = "";
    public string BaglantiKodu { get; set; } = "";
    public bool IsServis { get; set; }
    public DateTime? SonGorulme { get; set; }
    public bool Online { get; set; }
}

public sealed class TalepDto
{
    public Guid TalepId { get; set; }
    public Guid? CihazId { get; set; }
    public string FirmaAdi { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string Notu { get; set; } = "";
    public DateTime TalepTarihi { get; set; }
    public string Durum { get; set; } = "";
    public string? AgentToken { get; set; }

    // pairing kodu
    public string BaglantiKodu { get; set; } = "";

    public Guid? HedefKullaniciId { get; set; }
    public string? HedefKullaniciAdi { get; set; }

    public bool FirmaAtandi { get; set; } = true; // ✅ default: atanmış sayılsın (eski akış bozulmasın)
}

public sealed class TalepOlusturRequest
{
    public string? AgentToken { get; set; }
    public Guid? CihazId { get; set; }          // agent için
    public string? BaglantiKodu { get; set; }   // service için

    // portal oturumunda hedef destek kullanıcısı
    public Guid? HedefKullaniciId { get; set; }

    public string FirmaAdi { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string PcAdi { get; set; } = "";
    /// <summary>
    /// Notu is nullable in this request but defaults to an empty string in TalepDto.
    /// </summary>
    public string? Notu { get; set; }
}

public sealed class ServisBaglanRequest
{
    public Guid DestekKullaniciId { get; set; }
    public string BaglantiKodu { get; set; } = "";
    public string Sifre { get; set; } = "";
}

public sealed class OturumBaslatResponse
{
    public bool Ok { get; set; }
    public Guid OturumId { get; set; }
    public string AgentToken { get; set; } = "";
    public string Mesaj { get; set; } = "";
}

public sealed class InputGonderRequest
{
    public string AgentToken { get; set; } = "";
    /// <summary>
    /// Starts as a new event, so Event is non-null unless a caller explicitly sets null.
    /// </summary>
    public RemoteInputEvent Event { get; set; } = new();
}

public sealed class TalepIptalRequest
{
    public Guid TalepId { get; set; }
}

public sealed class OturumBaslatRequest
{
    /// <summary>
    /// This is nullable, unlike CihazId, which is a plain Guid and so defaults to Guid.Empty when
    /// omitted.
    /// </summary>
    public Guid? TalepId { get; set; }
    public Guid CihazId { get; set; }         // zorunlu
    public Guid DestekKullaniciId { get; set; }
}

public sealed class OturumBitirRequest
{
    public Guid OturumId { get; set; }
}

public sealed class OturumRaporDto
{
    public Guid OturumId { get; set; }
    public Guid DestekKullaniciId { get; set; }
    public DateTime Baslangic { get; set; }
    public DateTime? Bitis { get; set; }
    public int SureDakika { get; set; }

    // ✅ Müşteri geri bildirimi (1..5 puan ve yorum)
    public int? MusteriPuan { get; set; }
    public string? MusteriYorum { get; set; }

    public Guid CihazId { get; set; }
    public string KullaniciAdi { get; set; } = "";
    public string KullaniciKodu { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
    public string PcAdi { get; set; } = "";
    public string Durum { get; set; } = "";
    public string SureText { get; set; } = "";
    public string BaglantiKodu { get; set; } = "";

    /// <summary>
    /// Shows the score with a star only for 1 through 5; for example, 4 gives "4 ★", while null, 0
    /// or 6 all give "—".
    /// </summary>
    public string PuanText => MusteriPuan is >= 1 and <= 5 ? $"{MusteriPuan} ★" : "—";
    /// <summary>
    /// The null-forgiving operator holds because the whitespace check has already ruled out null.
    /// </summary>
    public string YorumText => string.IsNullOrWhiteSpace(MusteriYorum) ? "—" : MusteriYorum!;
}

public sealed class FirmaDto
{
    public string CariKod { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
}

public sealed class FirmaAtaRequest
{
    public string BaglantiKodu { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
}

/// <summary>
/// These are plain integer codes rather than an enum, so both ends must agree on the numbers.
/// MouseDoubleClick takes 6, after the key codes, which leaves 0 to 5 unchanged.
/// </summary>
public static class RemoteInputKinds
{
    public const int MouseMove = 0;
    public const int MouseDown = 1;
    public const int MouseUp = 2;
    public const int MouseWheel = 3;
    public const int KeyDown = 4;
    public const int KeyUp = 5;
    public const int MouseDoubleClick = 6;
}

/// <summary>
/// None is 0, which is also the default of an unset int field.
/// </summary>
public static class RemoteMouseButtons
{
    public const int None = 0;
    public const int Left = 1;
    public const int Right = 2;
    public const int Middle = 3;
}

public sealed class RemoteDirListing
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string Path { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null, so a failed listing still has a list to enumerate.
    /// </summary>
    public List<RemoteFsEntry> Entries { get; set; } = new();
}

public sealed class FileTransferBegin
{
    /// <summary>
    /// FileTransferResult carries a TransferId property of the same form, which lets a result be
    /// matched to its begin message.
    /// </summary>
    public string TransferId { get; set; } = "";
    public string FileName { get; set; } = "";
    public string DestFolder { get; set; } = "";
    /// <summary>
    /// This is a long, so sizes beyond int.MaxValue bytes still fit.
    /// </summary>
    public long TotalBytes { get; set; }
}

public sealed class FileTransferResult
{
    public bool Ok { get; set; }
    public string? SavedPath { get; set; }
    public string? Error { get; set; }
    public string TransferId { get; set; } = "";
}

public sealed class CreateDirResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string Path { get; set; } = "";
}

public sealed class MonitorListResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// An int defaulting to 0, so an unset value points at the first entry in Monitors.
    /// </summary>
    public int SelectedIndex { get; set; }
    public List<RemoteMonitorInfo> Monitors { get; set; } = new();
}
