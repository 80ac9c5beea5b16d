using System.IO;
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace DestekV2.Konsol;

/// <summary>
/// The viewer's side of the support hub: request notices, the remote session's calls to the agent
/// of a token, and what that agent sends back.
/// </summary>
public sealed class HubClient : IAsyncDisposable
{
    private const int DownloadChunkSize = 256 * 1024;
    private HubConnection? _conn;

    public HubConnectionState State => _conn?.State ?? HubConnectionState.Disconnected;

    public event Action<TalepDto>? TalepYeni;
    public event Action<string>? AcceptStatus;
    public event Action? AgentReady;
    public event Action? AgentDisconnected;
    public event Action? ConnectionRestored;
    public event Action<byte[]>? FrameReceived;
    public event Action<string>? InputTrace;
    /// <summary>messageId, from, kind, text, audioBase64, senderName</summary>
    public event Action<string, string, string, string, string?, string?>? ChatReceived;
    public event Action<string>? ClipboardReceived;

    private HubConnection Conn => _conn ?? throw new InvalidOperationException("Hub bağlı değil.");

    public async Task ConnectAsync(string apiUrl)
    {
        _conn = new HubConnectionBuilder()
            .WithUrl(apiUrl.Trim().TrimEnd('/') + HubRoutes.Hub)
            .WithAutomaticReconnect()
            .Build();
        _conn.On<TalepDto>(HubEvents.TalepYeni, t => TalepYeni?.Invoke(t));
        _conn.On<string>(HubEvents.AcceptStatus, s => AcceptStatus?.Invoke(s));
        _conn.On(HubEvents.AgentReady, () => AgentReady?.Invoke());
        _conn.On(HubEvents.AgentDisconnected, () => AgentDisconnected?.Invoke());
        _conn.On<byte[]>(HubEvents.Frame, jpeg => FrameReceived?.Invoke(jpeg));
        _conn.On<string>(HubEvents.InputTrace, line => InputTrace?.Invoke(line));
        _conn.On<ChatMessageDto>(HubEvents.Chat, m =>
            ChatReceived?.Invoke(m.Id, m.From, m.Kind, m.Text ?? "", m.AudioBase64, m.SenderName));
        _conn.On<string>(HubEvents.Clipboard, text => ClipboardReceived?.Invoke(text));
        _conn.Reconnected += _ =>
        {
            ConnectionRestored?.Invoke();
            return Task.CompletedTask;
        };
        await _conn.StartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_conn is not null) await _conn.DisposeAsync();
        _conn = null;
    }

    public async Task RegisterDestekciAsync(Guid kullaniciId) => await Conn.InvokeAsync(HubMethods.RegisterDestekci, kullaniciId);

    public async Task JoinViewerAsync(string token) => await Conn.InvokeAsync(HubMethods.JoinViewer, token);

    public async Task<bool> StartStreamAsync(string token, string? requesterName, Guid oturumId) =>
        await Conn.InvokeAsync<bool>(HubMethods.StartStream, token, requesterName, oturumId);

    public async Task StopStreamAsync(string token, CancellationToken ct) => await Conn.InvokeAsync(HubMethods.StopStream, token, ct);

    public async Task<bool> IsAgentOnlineAsync(string token) => await Conn.InvokeAsync<bool>(HubMethods.IsAgentOnline, token);

    public async Task SendInputAsync(string token, RemoteInputEvent e, CancellationToken ct) =>
        await Conn.SendAsync(HubMethods.SendInput, token, e, ct);

    public async Task<bool> SendInputReliableAsync(string token, RemoteInputEvent e, CancellationToken ct) =>
        await Conn.InvokeAsync<bool>(HubMethods.SendInputReliable, token, e, ct);

    public async Task<bool> PasteTextAsync(string token, string text) => await Conn.InvokeAsync<bool>(HubMethods.PasteText, token, text);

    public async Task<bool> SetClipboardAsync(string token, string text) => await Conn.InvokeAsync<bool>(HubMethods.SetClipboard, token, text);

    public async Task<bool> SendChatAsync(string token, string from, string kind, string text, string? audioBase64, string? senderName) =>
        await Conn.InvokeAsync<bool>(HubMethods.SendChat, token, new ChatMessageDto
        {
            Id = Guid.NewGuid().ToString("N"),
            From = from,
            Kind = kind,
            Text = text,
            AudioBase64 = audioBase64,
            SenderName = senderName
        });

    public async Task<MonitorListResult> GetMonitorsAsync(string token) =>
        await Conn.InvokeAsync<MonitorListResult>(HubMethods.GetMonitors, token);

    public async Task<MonitorListResult> SetMonitorAsync(string token, int index) =>
        await Conn.InvokeAsync<MonitorListResult>(HubMethods.SetMonitor, token, index);

    public async Task<RemoteDirListing> ListRemoteDirAsync(string token, string path) =>
        await Conn.InvokeAsync<RemoteDirListing>(HubMethods.ListDir, token, path);

    public async Task<CreateDirResult> CreateRemoteDirAsync(string token, string parent, string name) =>
        await Conn.InvokeAsync<CreateDirResult>(HubMethods.CreateDir, token, parent, name);

    public async Task<bool> BeginFileTransferAsync(string token, FileTransferBegin begin) =>
        await Conn.InvokeAsync<bool>(HubMethods.FileBegin, token, begin);

    public async Task<bool> SendFileChunkAsync(string token, string transferId, long offset, byte[] bytes) =>
        await Conn.InvokeAsync<bool>(HubMethods.FileChunk, token, transferId, offset, bytes);

    public async Task<FileTransferResult> CompleteFileTransferAsync(string token, string transferId) =>
        await Conn.InvokeAsync<FileTransferResult>(HubMethods.FileComplete, token, transferId);

    /// <summary>Reads the remote file in chunks into localFolder under its own name.</summary>
    public async Task<FileTransferResult> DownloadRemoteFileAsync(string token, string remotePath, string localFolder, Action<long, long>? progress)
    {
        var info = await Conn.InvokeAsync<RemoteFsEntry?>(HubMethods.FileInfo, token, remotePath);
        if (info is null || info.IsDirectory)
            return new FileTransferResult { Ok = false, Error = "Dosya bulunamadı: " + remotePath };

        var target = Path.Combine(localFolder, Path.GetFileName(info.Name));
        await using (var fs = File.Create(target))
        {
            long offset = 0;
            while (offset < info.Size)
            {
                var chunk = await Conn.InvokeAsync<byte[]>(HubMethods.FileRead, token, remotePath, offset, DownloadChunkSize);
                if (chunk.Length == 0) break;
                await fs.WriteAsync(chunk);
                offset += chunk.Length;
                progress?.Invoke(offset, info.Size);
            }
            if (offset >= info.Size)
                return new FileTransferResult { Ok = true, SavedPath = target };
        }
        File.Delete(target);
        return new FileTransferResult { Ok = false, Error = "Dosya okunamadı: " + remotePath };
    }

    public async Task PresenterFrameAsync(string token, byte[] jpeg, CancellationToken ct) =>
        await Conn.InvokeAsync(HubMethods.PresenterFrame, token, jpeg, ct);

    public async Task PresenterStopAsync(string token) => await Conn.InvokeAsync(HubMethods.PresenterStop, token);
}
