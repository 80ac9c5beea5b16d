using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using DestekV2.Agent;
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Media;
using DestekV2.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace DestekV2.Konsol;

/// <summary>
/// The console's team agent: joins the hub as the agent of its token, so that a colleague's remote
/// window can reach this PC, and answers what that viewer asks. Presenter frames and chat have no
/// window here, so nothing handles them.
/// </summary>
public sealed class KonsolAgentHost : IAsyncDisposable
{
    /// <summary>
    /// A frame is captured at most 1280 wide at JPEG quality 60 every 100 ms, so the stream runs at
    /// up to about 10 frames per second. One FileRead answer carries at most 256 KiB.
    /// </summary>
    private const int FrameWidth = 1280, FrameQuality = 60, FrameIntervalMs = 100, ReadChunkMax = 256 * 1024;

    private readonly string _apiUrl;
    private readonly string _apiKey;
    private readonly string _token;
    private readonly Func<string, bool> _prompt;
    private readonly HubConnection _conn;
    /// <summary>
    /// Open upload streams, keyed by transfer id. Each stays open from FileBegin until
    /// FileComplete, or until the host is disposed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (FileStream Stream, string Path)> _uploads = new();
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Guards the swap of _streamCts, so a new start or a stop always cancels the loop that was
    /// running.
    /// </summary>
    private readonly object _streamGate = new();
    private CancellationTokenSource? _streamCts;
    /// <summary>
    /// The last clipboard text sent to viewers or set by them. The stream loop compares against it
    /// so that text is not echoed back.
    /// </summary>
    private string _lastClipboard = "";

    public KonsolAgentHost(string apiUrl, string apiKey, string agentToken, Func<string, bool> prompt)
    {
        _apiUrl = apiUrl.Trim().TrimEnd('/');
        _apiKey = apiKey;
        _token = agentToken;
        _prompt = prompt;
        _conn = new HubConnectionBuilder().WithUrl(_apiUrl + HubRoutes.Hub).WithAutomaticReconnect().Build();
        // A reconnected client has a new connection id, so the agent registers again for the hub
        // to route this token's calls here.
        _conn.Reconnected += _ => _conn.InvokeAsync(HubMethods.RegisterAgent, _token);
        _conn.Closed += _ =>
        {
            // When automatic reconnect gives up, connecting starts over until the host is disposed.
            StopStream();
            // Disposal cancels _life first, so closing during DisposeAsync does not start a new
            // connect loop.
            if (!_life.IsCancellationRequested) Start();
            return Task.CompletedTask;
        };

        _conn.On<string?, Guid, bool>(HubMethods.StartStream, StartStreamAsync);
        _conn.On(HubMethods.StopStream, StopStream);
        // The fire-and-forget path: the acknowledgement that ApplyInputAsync returns is dropped
        // here.
        _conn.On<RemoteInputEvent>(HubMethods.SendInput, e => ApplyInputAsync(e));
        _conn.On<RemoteInputEvent, bool>(HubMethods.SendInputReliable, ApplyInputAsync);
        _conn.On<string, bool>(HubMethods.SetClipboard, SetClipboard);
        // Types the text into the focused window rather than placing it on the clipboard.
        _conn.On<string, bool>(HubMethods.PasteText, InputInjector.TypeText);
        _conn.On<MonitorListResult>(HubMethods.GetMonitors, ScreenCaptureService.GetMonitors);
        _conn.On<int, MonitorListResult>(HubMethods.SetMonitor, ScreenCaptureService.SetMonitor);
        _conn.On<string, RemoteDirListing>(HubMethods.ListDir, ListDir);
        _conn.On<string, string, CreateDirResult>(HubMethods.CreateDir, CreateDir);
        _conn.On<FileTransferBegin, bool>(HubMethods.FileBegin, BeginUpload);
        _conn.On<string, long, byte[], bool>(HubMethods.FileChunk, WriteChunk);
        _conn.On<string, FileTransferResult>(HubMethods.FileComplete, CompleteUpload);
        _conn.On<string, RemoteFsEntry?>(HubMethods.FileInfo, FileInfoOf);
        _conn.On<string, long, int, byte[]>(HubMethods.FileRead, ReadFile);
    }

    /// <summary>Connects in the background, retrying until the hub answers.</summary>
    public void Start() => _ = Task.Run(ConnectLoopAsync);

    private async Task ConnectLoopAsync()
    {
        while (!_life.IsCancellationRequested)
        {
            try
            {
                // Any failure while the host is alive leads to a retry; once _life is cancelled,
                // the loop ends instead.
                await _conn.StartAsync(_life.Token);
                await _conn.InvokeAsync(HubMethods.RegisterAgent, _token, _life.Token);
                // Only the first connection is made here. Later drops are handled by Reconnected
                // and Closed.
                return;
            }
            catch when (!_life.IsCancellationRequested)
            {
                // Waits 5 s between attempts. Disposal cancels the wait and ends the loop.
                try { await Task.Delay(5000, _life.Token); } catch { return; }
            }
            catch { return; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelled before anything else so the Closed handler, raised when the connection is
        // disposed, does not reconnect.
        _life.Cancel();
        StopStream();
        // Uploads never completed are closed as they are, leaving partly written files.
        foreach (var (stream, _) in _uploads.Values) await stream.DisposeAsync();
        _uploads.Clear();
        await _conn.DisposeAsync();
    }

    /// <summary>
    /// Every agent-to-hub message carries the token first, so the hub can reach the viewers of this
    /// agent.
    /// </summary>
    private Task Send(string method, object arg) => _conn.SendAsync(method, _token, arg);

    private async Task<bool> StartStreamAsync(string? requesterName, Guid oturumId)
    {
        try
        {
            // Viewers learn that the local user is being asked before the prompt blocks.
            await Send(HubMethods.AgentStatus, "waiting");
            var who = string.IsNullOrWhiteSpace(requesterName) ? "Bir destek kullanıcısı" : requesterName;
            // The prompt runs on the thread pool because it blocks until the local user answers,
            // and the viewer's invocation waits for this result.
            var accepted = await Task.Run(() => _prompt($"{who} bu bilgisayara bağlanmak istiyor. Kabul ediyor musunuz?"));
            await Send(HubMethods.AgentStatus, accepted ? "accepted" : "rejected");
            if (!accepted) return false;

            var cts = new CancellationTokenSource();
            lock (_streamGate)
            {
                // Only one stream loop runs: a second accepted start cancels the first.
                _streamCts?.Cancel();
                _streamCts = cts;
            }
            // Not awaited, so the viewer gets true as soon as the stream is accepted.
            _ = Task.Run(() => StreamLoopAsync(cts.Token));
            return true;
        }
        catch
        {
            // Any failure, including one in the prompt or in a status send, reads to the viewer as
            // a refusal.
            return false;
        }
    }

    private void StopStream()
    {
        lock (_streamGate)
        {
            _streamCts?.Cancel();
            // Cleared so a later stop does nothing and the next start creates a fresh source.
            _streamCts = null;
        }
    }

    /// <summary>
    /// Sends frames of the selected monitor on the media socket, or over the hub where that socket
    /// cannot open, and passes local clipboard changes to the viewers, until the stream stops.
    /// </summary>
    private async Task StreamLoopAsync(CancellationToken ct)
    {
        using var media = new ClientWebSocket();
        try
        {
            // If this fails, the socket is not Open, and every frame goes over the hub instead.
            await media.ConnectAsync(MediaViewerClient.MediaUri(_apiUrl, _token, HubRoutes.RoleAgent, _apiKey), ct);
        }
        catch { /* hub frames instead */ }

        try
        {
            await Send(HubMethods.AgentStatus, "streaming");
            var tick = 0;
            while (!ct.IsCancellationRequested)
            {
                var jpeg = ScreenCaptureService.CaptureJpeg(FrameWidth, FrameQuality, out var w, out var h);
                // An empty result means nothing was captured, so that tick sends no frame.
                if (jpeg.Length > 0)
                {
                    if (media.State == WebSocketState.Open)
                        await media.SendAsync(MediaPacket.Pack(MediaPacket.CodecJpeg, true, w, h, jpeg), WebSocketMessageType.Binary, true, ct);
                    else
                        await Send(HubMethods.AgentFrame, jpeg);
                }
                // The clipboard is polled every 10th tick, about once a second. Only non-empty
                // text that differs from the last seen or set value is sent.
                if (++tick % 10 == 0 && ClipboardService.GetText() is { Length: > 0 } text && text != _lastClipboard)
                {
                    _lastClipboard = text;
                    await Send(HubMethods.AgentClipboard, text);
                }
                // Waits on ct so a stop takes effect within one interval.
                await Task.Delay(FrameIntervalMs, ct);
            }
        }
        catch { /* stopped or disconnected */ }
        finally
        {
            if (media.State == WebSocketState.Open)
                try { await media.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); } catch { }
        }
    }

    /// <summary>Applies the event and acknowledges it; the trace line says whether it took effect.</summary>
    private async Task<bool> ApplyInputAsync(RemoteInputEvent e)
    {
        var ok = InputInjector.Apply(e);
        try { await Send(HubMethods.AgentInputTrace, $"input kind={e.Kind} btn={e.Button} vk={e.VirtualKey} ok={ok}"); }
        catch { /* trace is best effort */ }
        // Always true: the acknowledgement means the event arrived. Whether it took effect is only
        // in the trace line.
        return true;
    }

    private bool SetClipboard(string text)
    {
        // Recorded before setting, so the stream loop does not send this text back to the viewers.
        _lastClipboard = text;
        return ClipboardService.SetText(text);
    }

    private static RemoteDirListing ListDir(string path)
    {
        try
        {
            var listing = new RemoteDirListing { Ok = true, Path = path ?? "" };
            // An empty path lists the ready drives, then the desktop, documents and profile
            // folders that exist.
            if (string.IsNullOrWhiteSpace(path))
            {
                foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
                    listing.Entries.Add(new RemoteFsEntry { Name = d.Name, FullPath = d.RootDirectory.FullName, IsDirectory = true });
                foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.UserProfile })
                {
                    var full = Environment.GetFolderPath(folder);
                    if (Directory.Exists(full))
                        listing.Entries.Add(new RemoteFsEntry { Name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar)), FullPath = full, IsDirectory = true });
                }
                return listing;
            }

            var dir = new DirectoryInfo(path);
            // Directories come first, then files, each sorted case-insensitively.
            foreach (var d in dir.EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                listing.Entries.Add(new RemoteFsEntry { Name = d.Name, FullPath = d.FullName, IsDirectory = true });
            foreach (var f in dir.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                listing.Entries.Add(new RemoteFsEntry { Name = f.Name, FullPath = f.FullName, Size = f.Length });
            // Replaced with the full path, so the viewer navigates from absolute paths.
            listing.Path = dir.FullName;
            return listing;
        }
        catch (Exception ex)
        {
            // A failed listing keeps the requested path, so the viewer can show where it failed.
            return new RemoteDirListing { Ok = false, Error = ex.Message, Path = path ?? "" };
        }
    }

    private static CreateDirResult CreateDir(string parent, string name)
    {
        try
        {
            // Succeeds also when the folder already exists, returning its full path.
            var full = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
            return new CreateDirResult { Ok = true, Path = full };
        }
        catch (Exception ex)
        {
            return new CreateDirResult { Ok = false, Error = ex.Message };
        }
    }

    private bool BeginUpload(FileTransferBegin begin)
    {
        try
        {
            // Only the last segment of the sent name is kept, so the file lands directly in
            // DestFolder. File.Create overwrites an existing file.
            var path = Path.Combine(begin.DestFolder, Path.GetFileName(begin.FileName));
            _uploads[begin.TransferId] = (File.Create(path), path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private bool WriteChunk(string transferId, long offset, byte[] data)
    {
        if (!_uploads.TryGetValue(transferId, out var upload)) return false;
        try
        {
            // Each chunk is written at its own offset, so chunks do not have to arrive in order.
            upload.Stream.Position = offset;
            upload.Stream.Write(data);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private FileTransferResult CompleteUpload(string transferId)
    {
        // Removed before closing, so a second completion of the same id reports that the transfer
        // was not found.
        if (!_uploads.TryRemove(transferId, out var upload))
            return new FileTransferResult { Ok = false, TransferId = transferId, Error = "Aktarım bulunamadı" };
        try
        {
            // Disposing flushes the file. A failure there is reported as the transfer's error.
            upload.Stream.Dispose();
            return new FileTransferResult { Ok = true, TransferId = transferId, SavedPath = upload.Path };
        }
        catch (Exception ex)
        {
            return new FileTransferResult { Ok = false, TransferId = transferId, Error = ex.Message };
        }
    }

    private static RemoteFsEntry? FileInfoOf(string path)
    {
        try
        {
            var f = new FileInfo(path);
            // A missing file, a directory path or any error gives null.
            return f.Exists ? new RemoteFsEntry { Name = f.Name, FullPath = f.FullName, Size = f.Length } : null;
        }
        catch
        {
            return null;
        }
    }

    private static byte[] ReadFile(string path, long offset, int count)
    {
        try
        {
            using var fs = File.OpenRead(path);
            fs.Position = offset;
            // count is clamped to 0..256 KiB. A negative count reads nothing.
            var buffer = new byte[Math.Clamp(count, 0, ReadChunkMax)];
            // At end of file this returns fewer bytes instead of throwing. For example, a 300 KiB
            // file read at offset 256 KiB with count 256 KiB yields 44 KiB.
            var read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return read == buffer.Length ? buffer : buffer[..read];
        }
        catch
        {
            // An error gives the same empty array as reading past the end.
            return [];
        }
    }
}
