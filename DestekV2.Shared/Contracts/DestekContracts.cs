namespace DestekV2.Shared.Contracts;

/// <summary>REST routes of the support server, relative to the API address.</summary>
public static class ApiRoutes
{
    public const string Login = "api/auth/login";
    public const string ServisCihazlar = "api/cihazlar/servis";
    public const string BekleyenTalepler = "api/talepler/bekleyen";
    public const string TalepOlustur = "api/talepler";
    public const string TalepIptal = "api/talepler/iptal";
    public const string OturumBaslat = "api/oturum/baslat";
    public const string OturumBitir = "api/oturum/bitir";
    public const string OturumBitisGuncelle = "api/oturum/bitis";
    /// <summary>Query: kullaniciId (optional), from, to (yyyy-MM-dd), tumu.</summary>
    public const string OturumRapor = "api/oturum/rapor";
    public const string ServisBaglan = "api/servis/baglan";
    public const string FirmaAta = "api/firma/ata";
    public const string FirmaListe = "api/firma/liste";
    public const string Kullanicilar = "api/kullanicilar";
    public const string KullaniciAdmin = "api/kullanicilar/admin";
    public const string KullaniciAgentHazirla = "api/kullanicilar/agent";
    public const string InputGonder = "api/input";
    public const string AgentKayit = "api/agent/kayit";
    public const string AgentHeartbeat = "api/agent/heartbeat";
}

/// <summary>
/// The SignalR hub and the media WebSocket. The media socket takes the query keys token, role
/// (viewer or agent) and key.
/// </summary>
public static class HubRoutes
{
    public const string Hub = "/hubs/destek";
    public const string Media = "/media";
    public const string RoleAgent = "agent";
    public const string RoleViewer = "viewer";
}

/// <summary>Methods that the console and the agent call on the hub.</summary>
public static class HubMethods
{
    // viewer -> server
    public const string RegisterDestekci = "RegisterDestekci";
    public const string JoinViewer = "JoinViewer";
    public const string StartStream = "StartStream";
    public const string StopStream = "StopStream";
    public const string IsAgentOnline = "IsAgentOnline";
    public const string SendInput = "SendInput";
    public const string SendInputReliable = "SendInputReliable";
    public const string PasteText = "PasteText";
    public const string SetClipboard = "SetClipboard";
    public const string SendChat = "SendChat";
    public const string GetMonitors = "GetMonitors";
    public const string SetMonitor = "SetMonitor";
    public const string ListDir = "ListDir";
    public const string CreateDir = "CreateDir";
    public const string FileBegin = "FileBegin";
    public const string FileChunk = "FileChunk";
    public const string FileComplete = "FileComplete";
    public const string FileInfo = "FileInfo";
    public const string FileRead = "FileRead";
    public const string PresenterFrame = "PresenterFrame";
    public const string PresenterStop = "PresenterStop";

    // agent -> server
    public const string RegisterAgent = "RegisterAgent";
    public const string AgentStatus = "AgentStatus";
    public const string AgentFrame = "AgentFrame";
    public const string AgentInputTrace = "AgentInputTrace";
    public const string AgentClipboard = "AgentClipboard";
    public const string AgentChat = "AgentChat";
}

/// <summary>
/// Methods that the server calls on its clients. Calls to the agent use the same names as the
/// viewer's hub methods (StartStream, ListDir, ...); those that expect an answer are client results.
/// The agent's unacknowledged input arrives as SendInput, its acknowledged input as SendInputReliable.
/// </summary>
public static class HubEvents
{
    public const string TalepYeni = "TalepYeni";
    public const string AcceptStatus = "AcceptStatus";
    public const string AgentReady = "AgentReady";
    public const string AgentDisconnected = "AgentDisconnected";
    public const string Frame = "Frame";
    public const string InputTrace = "InputTrace";
    public const string Chat = "Chat";
    public const string Clipboard = "Clipboard";
}
