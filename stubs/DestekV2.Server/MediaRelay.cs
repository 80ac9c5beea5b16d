// Stand-in for the support server: the media relay. Each binary message from an agent's socket
// goes to the viewer sockets of the same token.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using DestekV2.Shared.Contracts;

namespace DestekV2.Server;

public sealed class MediaRelay
{
    private sealed class Viewer(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Viewer>> _viewers = new();

    public async Task HandleAsync(HttpContext ctx)
    {
        var token = ctx.Request.Query["token"].ToString();
        if (!ctx.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(token))
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        if (ctx.Request.Query["role"] == HubRoutes.RoleAgent)
        {
            await RelayFromAgentAsync(token, socket, ctx.RequestAborted);
            return;
        }

        var id = Guid.NewGuid();
        var viewers = _viewers.GetOrAdd(token, _ => new());
        viewers[id] = new Viewer(socket);
        try
        {
            // Viewers send nothing; reading only waits for the close.
            var buffer = new byte[1024];
            while (await ReadMessageAsync(socket, buffer, ctx.RequestAborted, _ => { }) is not null)
            {
            }
        }
        catch { /* closed */ }
        finally
        {
            viewers.TryRemove(id, out _);
        }
    }

    private async Task RelayFromAgentAsync(string token, WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            var message = new MemoryStream();
            while (await ReadMessageAsync(socket, buffer, ct, chunk => message.Write(chunk)) is { } type)
            {
                var data = message.ToArray();
                message.SetLength(0);
                if (type != WebSocketMessageType.Binary || !_viewers.TryGetValue(token, out var viewers)) continue;
                foreach (var v in viewers.Values)
                    await SendAsync(v, data, ct);
            }
        }
        catch { /* agent gone */ }
    }

    private static async Task SendAsync(Viewer v, byte[] data, CancellationToken ct)
    {
        await v.SendLock.WaitAsync(ct);
        try
        {
            if (v.Socket.State == WebSocketState.Open)
                await v.Socket.SendAsync(data, WebSocketMessageType.Binary, true, ct);
        }
        catch { /* that viewer is gone */ }
        finally
        {
            v.SendLock.Release();
        }
    }

    /// <summary>Reads one whole message; null when the socket closes.</summary>
    private static async Task<WebSocketMessageType?> ReadMessageAsync(WebSocket socket, byte[] buffer, CancellationToken ct, Action<ReadOnlySpan<byte>> onChunk)
    {
        while (true)
        {
            var r = await socket.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return null;
            }
            onChunk(buffer.AsSpan(0, r.Count));
            if (r.EndOfMessage) return r.MessageType;
        }
    }
}
