// Stand-in for the support server: the hub that relays between viewers and the agent of a token.
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Models;
using Microsoft.AspNetCore.SignalR;

namespace DestekV2.Server;

public sealed class DestekHub(Store store) : Hub
{
    private const string Offline = "Agent çevrimdışı";
    private const string AgentTokenKey = "agentToken";

    private static string Viewers(string token) => "viewers:" + token;

    // ---- support staff and viewers

    public async Task RegisterDestekci(Guid kullaniciId)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, ServerApp.Destekci);
        await Groups.AddToGroupAsync(Context.ConnectionId, ServerApp.Destekci + ":" + kullaniciId);
    }

    public Task JoinViewer(string token) => Groups.AddToGroupAsync(Context.ConnectionId, Viewers(token));

    public bool IsAgentOnline(string token) => store.IsOnline(token);

    public Task<bool> StartStream(string token, string? requesterName, Guid oturumId) =>
        Ask(token, false, HubMethods.StartStream, requesterName, oturumId);

    public Task StopStream(string token) => Tell(token, HubMethods.StopStream);

    public Task SendInput(string token, RemoteInputEvent e) => Tell(token, HubMethods.SendInput, e);

    public Task<bool> SendInputReliable(string token, RemoteInputEvent e) =>
        Ask(token, false, HubMethods.SendInputReliable, e);

    public Task<bool> PasteText(string token, string text) => Ask(token, false, HubMethods.PasteText, text);

    public Task<bool> SetClipboard(string token, string text) => Ask(token, false, HubMethods.SetClipboard, text);

    public async Task<bool> SendChat(string token, ChatMessageDto message)
    {
        if (!store.IsOnline(token)) return false;
        await Tell(token, HubMethods.SendChat, message);
        return true;
    }

    public Task<MonitorListResult> GetMonitors(string token) =>
        Ask(token, new MonitorListResult { Ok = false, Error = Offline }, HubMethods.GetMonitors);

    public Task<MonitorListResult> SetMonitor(string token, int index) =>
        Ask(token, new MonitorListResult { Ok = false, Error = Offline }, HubMethods.SetMonitor, index);

    public Task<RemoteDirListing> ListDir(string token, string path) =>
        Ask(token, new RemoteDirListing { Ok = false, Error = Offline, Path = path }, HubMethods.ListDir, path);

    public Task<CreateDirResult> CreateDir(string token, string parent, string name) =>
        Ask(token, new CreateDirResult { Ok = false, Error = Offline }, HubMethods.CreateDir, parent, name);

    public Task<bool> FileBegin(string token, FileTransferBegin begin) => Ask(token, false, HubMethods.FileBegin, begin);

    public Task<bool> FileChunk(string token, string transferId, long offset, byte[] data) =>
        Ask(token, false, HubMethods.FileChunk, transferId, offset, data);

    public Task<FileTransferResult> FileComplete(string token, string transferId) =>
        Ask(token, new FileTransferResult { Ok = false, Error = Offline, TransferId = transferId }, HubMethods.FileComplete, transferId);

    public Task<RemoteFsEntry?> FileInfo(string token, string path) =>
        Ask<RemoteFsEntry?>(token, null, HubMethods.FileInfo, path);

    public Task<byte[]> FileRead(string token, string path, long offset, int count) =>
        Ask(token, Array.Empty<byte>(), HubMethods.FileRead, path, offset, count);

    public Task PresenterFrame(string token, byte[] jpeg) => Tell(token, HubMethods.PresenterFrame, jpeg);

    public Task PresenterStop(string token) => Tell(token, HubMethods.PresenterStop);

    // ---- agents

    public async Task RegisterAgent(string token)
    {
        Context.Items[AgentTokenKey] = token;
        store.AgentConnections[token] = Context.ConnectionId;
        await Clients.Group(Viewers(token)).SendAsync(HubEvents.AgentReady);
    }

    public Task AgentStatus(string token, string status) => ToViewers(token, HubEvents.AcceptStatus, status);

    public Task AgentFrame(string token, byte[] jpeg) => ToViewers(token, HubEvents.Frame, jpeg);

    public Task AgentInputTrace(string token, string line) => ToViewers(token, HubEvents.InputTrace, line);

    public Task AgentClipboard(string token, string text) => ToViewers(token, HubEvents.Clipboard, text);

    public Task AgentChat(string token, ChatMessageDto message) => ToViewers(token, HubEvents.Chat, message);

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue(AgentTokenKey, out var t) && t is string token &&
            store.AgentConnections.TryRemove(new KeyValuePair<string, string>(token, Context.ConnectionId)))
            await Clients.Group(Viewers(token)).SendAsync(HubEvents.AgentDisconnected);
        await base.OnDisconnectedAsync(exception);
    }

    private Task ToViewers(string token, string method, object? arg) =>
        Clients.Group(Viewers(token)).SendAsync(method, arg);

    private Task Tell(string token, string method, params object?[] args) =>
        store.AgentConnections.TryGetValue(token, out var conn)
            ? Clients.Client(conn).SendCoreAsync(method, args)
            : Task.CompletedTask;

    /// <summary>Passes the call to the token's agent and returns its answer, or offline when it has none.</summary>
    private async Task<T> Ask<T>(string token, T offline, string method, params object?[] args)
    {
        if (!store.AgentConnections.TryGetValue(token, out var conn)) return offline;
        try
        {
            return await Clients.Client(conn).InvokeCoreAsync<T>(method, args, Context.ConnectionAborted);
        }
        catch
        {
            return offline;
        }
    }
}
