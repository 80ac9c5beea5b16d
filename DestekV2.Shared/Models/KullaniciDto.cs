/*
 * Request and response shapes for login, user creation, admin-flag changes and agent-token
 * preparation, plus the user row KullaniciDto. None of them hold logic except KullaniciDto's
 * read-only display strings, which come from Online and IsAdmin, and its ToString fallback.
 */
namespace DestekV2.Shared.Models;

public sealed class LoginRequest
{
    public string KullaniciKodu { get; set; } = "";
    public string Sifre { get; set; } = "";
}

public sealed class LoginResponse
{
    public bool Ok { get; set; }
    public string Mesaj { get; set; } = "";
    public Guid KullaniciId { get; set; }
    public string KullaniciKodu { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public bool IsAdmin { get; set; }
    public string Token { get; set; } = "";
}

public sealed class KullaniciDto
{
	public Guid Id { get; set; }
	public string Kodu { get; set; } = "";
	public string AdSoyad { get; set; } = "";

	// ✅ Admin durumu
	public bool IsAdmin { get; set; }

	public bool Online { get; set; }

	public bool Aktif { get; set; }

	/// <summary>
	/// This is nullable here, unlike the empty-string default of AgentToken in
	/// KullaniciAgentHazirlaResponse.
	/// </summary>
	public string? AgentToken { get; set; }

	/// <summary>
	/// These are computed on each read, so they follow Online and IsAdmin without needing separate
	/// updates.
	/// </summary>
	public string DurumText => Online ? "Çevrimiçi" : "Çevrimdışı";
	public string AdminButonText => IsAdmin ? "Yetkiyi kaldır" : "Yönetici yap";

	/// <summary>
	/// Falls back to Kodu when AdSoyad is empty or only whitespace; for example, AdSoyad "  " with
	/// Kodu "u1" shows "u1".
	/// </summary>
	public override string ToString()
	{
		return string.IsNullOrWhiteSpace(AdSoyad)
			? Kodu
			: AdSoyad;
	}
}

public sealed class KullaniciAgentHazirlaRequest
{
    public Guid KullaniciId { get; set; }
}

public sealed class KullaniciAgentHazirlaResponse
{
    public bool Ok { get; set; }
    public string Mesaj { get; set; } = "";
    public string AgentToken { get; set; } = "";
}

/// <summary>Kullanıcı oluşturma sonucu.</summary>
public sealed class KullaniciOlusturResponse
{
    public bool Ok { get; set; }
    public string Mesaj { get; set; } = "";
    public Guid? Id { get; set; }
}

public sealed class KullaniciOlusturRequest
{
    public string Kodu { get; set; } = "";
    public string AdSoyad { get; set; } = "";
    public string Sifre { get; set; } = "";
}

public sealed class KullaniciAdminRequest
{
    public Guid KullaniciId { get; set; }
    public bool IsAdmin { get; set; }
}
