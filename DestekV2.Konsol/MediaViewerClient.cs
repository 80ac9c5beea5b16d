/*
 * Opens one WebSocket to the API's media route in the viewer role, then reads it on a background
 * task. Fragments are gathered into whole messages, and each complete binary one becomes a
 * FrameReceived call. ConnectAsync must come first. DisposeAsync cancels the loop, sends a close
 * if the socket is still open, and waits for the loop before disposing the socket and token
 * source. Handlers run on the receive task, not on the UI thread.
 */
using System.IO;
using System.Net.WebSockets;
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Media;

namespace DestekV2.Konsol;

/// <summary>
/// The viewer's media WebSocket for one agent: raises FrameReceived for every packet that
/// MediaPacket.TryUnpack accepts.
/// </summary>
public sealed class MediaViewerClient : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null until ConnectAsync has connected, so DisposeAsync awaits it only when a loop was
    /// started.
    /// </summary>
    private Task? _receive;

    /// <summary>codec, keyframe, width, height, payload</summary>
    public event Action<byte, bool, int, int, byte[]>? FrameReceived;

    public bool IsConnected => _ws.State == WebSocketState.Open;

    public async Task ConnectAsync(string apiUrl, string agentToken, string apiKey)
    {
        await _ws.ConnectAsync(MediaUri(apiUrl, agentToken, HubRoutes.RoleViewer, apiKey), _cts.Token);
        // The loop gets the same token that DisposeAsync cancels.
        _receive = Task.Run(() => ReceiveLoopAsync(_cts.Token));
    }

    /// <summary>The media socket's address for a token and a role, on the API's host.</summary>
    public static Uri MediaUri(string apiUrl, string agentToken, string role, string apiKey)
    {
        // The trailing slash is trimmed because HubRoutes.Media begins with one.
        var b = new UriBuilder(apiUrl.Trim().TrimEnd('/') + HubRoutes.Media);
        b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        // Token and key are escaped, while the role goes in as given.
        b.Query = $"token={Uri.EscapeDataString(agentToken)}&role={role}&key={Uri.EscapeDataString(apiKey)}";
        return b.Uri;
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Each receive reads at most 64 KB; larger messages arrive in parts and are joined in
        // message.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var r = await _ws.ReceiveAsync(buffer, ct);
                // A close frame ends the loop, and any partial message is dropped.
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                // Parts are appended until EndOfMessage. Text messages are gathered too but then
                // discarded, and the stream is emptied for the next message in either case.
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Binary) Dispatch(message.ToArray());
                message.SetLength(0);
            }
        }
        catch { /* closed */ }
    }

    private void Dispatch(byte[] data)
    {
        // Packets that TryUnpack rejects are dropped without notice.
        if (MediaPacket.TryUnpack(data, out var codec, out var key, out var w, out var h, out var payload))
            FrameReceived?.Invoke(codec, key, w, h, payload.ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the pending ReceiveAsync, so the loop exits and the await on _receive
        // below can complete.
        _cts.Cancel();
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch { /* already gone */ }
        // The socket is disposed only after the loop has stopped reading it.
        if (_receive is not null) await _receive;
        _ws.Dispose();
        _cts.Dispose();
    }
}
