/*
 * Runs a viewer client against the console's team agent through a real in-process server. It
 * covers agent presence, stream consent, input, desktop calls, remote files, chat, presenter
 * frames and the media socket. OpenAsync builds a Session: it signs in as admin, prepares an agent
 * token for that user, starts a KonsolAgentHost with a consent callback, and joins the HubClient
 * to the same token. Callbacks fill the Session's concurrent queues from other threads, and the
 * tests poll those queues with TestServer.Until. Tests that need no console agent start a server
 * and connect bare clients themselves.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using DestekV2.Konsol;
using DestekV2.Shared.Contracts;
using DestekV2.Shared.Media;
using DestekV2.Shared.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace DestekV2.Tests;

/// <summary>
/// A colleague's viewer (HubClient) reaching this console's team agent (KonsolAgentHost) through
/// the server stand-in, as RemoteWindow and MainWindow join them.
/// </summary>
public class RemoteSessionTests
{
    private sealed class Session : IAsyncDisposable
    {
        public TestServer Server { get; set; } = null!;
        public ApiClient Api { get; set; } = null!;
        public KonsolAgentHost Agent { get; set; } = null!;
        public HubClient Viewer { get; } = new();
        public string Token { get; set; } = "";
        public ConcurrentQueue<string> Prompts { get; } = new();
        public ConcurrentQueue<string> Statuses { get; } = new();
        public ConcurrentQueue<string> Traces { get; } = new();

        public async ValueTask DisposeAsync()
        {
            await Viewer.DisposeAsync();
            await Agent.DisposeAsync();
            Api.Dispose();
            await Server.DisposeAsync();
        }
    }

    /// <summary>The admin's console starts its team agent, as MainWindow does, and a viewer joins it.</summary>
    private static async Task<Session> OpenAsync(bool accept = true)
    {
        var s = new Session { Server = await TestServer.StartAsync() };
        var (api, login) = await s.Server.AdminAsync();
        s.Api = api;
        var hazirla = await api.KullaniciAgentHazirlaAsync(login.KullaniciId);
        Assert.True(hazirla.Ok);
        s.Token = hazirla.AgentToken;
        // The consent callback records each prompt message and answers with the accept argument,
        // so this one flag decides whether a stream request is granted.
        s.Agent = new KonsolAgentHost(api.ApiUrl, api.ApiKey, s.Token, m => { s.Prompts.Enqueue(m); return accept; });
        s.Agent.Start();
        // Handlers are attached before connecting, so every status and trace raised after the join
        // lands in the queues.
        s.Viewer.AcceptStatus += st => s.Statuses.Enqueue(st);
        s.Viewer.InputTrace += line => s.Traces.Enqueue(line);
        await s.Viewer.ConnectAsync(s.Server.Url);
        await s.Viewer.JoinViewerAsync(s.Token);
        // Start is not awaited, so the agent may register after the viewer has already joined;
        // polling covers that gap.
        await TestServer.Until(() => s.Viewer.IsAgentOnlineAsync(s.Token), "team agent online");
        return s;
    }

    [Fact]
    public async Task The_team_agent_comes_online_for_its_user()
    {
        await using var s = await OpenAsync();
        var admin = (await s.Api.GetKullanicilarAsync()).Single(k => k.Kodu == "admin");
        Assert.True(admin.Online);
        Assert.Equal(s.Token, admin.AgentToken);
        // Another user with no running agent stays offline.
        Assert.False((await s.Api.GetKullanicilarAsync()).Single(k => k.Kodu == "destek1").Online);
    }

    [Fact]
    public async Task Starting_a_stream_asks_this_console_and_reports_the_answer()
    {
        await using var s = await OpenAsync(accept: true);
        // StartStreamAsync returns true once the console's callback accepts, and the single
        // recorded prompt names the requester passed here.
        Assert.True(await s.Viewer.StartStreamAsync(s.Token, "Ayşe Yılmaz", Guid.Empty));
        Assert.Contains("Ayşe Yılmaz", Assert.Single(s.Prompts));
        await TestServer.Until(() => s.Statuses.Contains("streaming"), "streaming status");
        // The queue must hold exactly these three statuses, in this order.
        Assert.Equal(new[] { "waiting", "accepted", "streaming" }, s.Statuses.ToArray());
        await s.Viewer.StopStreamAsync(s.Token, CancellationToken.None);

        // A second session with its own server and a refusing console gets false and ends at
        // rejected, with no accepted or streaming status.
        await using var refused = await OpenAsync(accept: false);
        Assert.False(await refused.Viewer.StartStreamAsync(refused.Token, null, Guid.Empty));
        await TestServer.Until(() => refused.Statuses.Contains("rejected"), "rejected status");
        Assert.Equal(new[] { "waiting", "rejected" }, refused.Statuses.ToArray());
    }

    [Fact]
    public async Task Input_is_acked_and_traced_and_desktop_calls_fail_softly_without_windows()
    {
        await using var s = await OpenAsync();
        var click = new RemoteInputEvent { Kind = RemoteInputKinds.MouseDown, Button = RemoteMouseButtons.Left, X = 0.5, Y = 0.5 };

        // The reliable send returns true for the acknowledgement, even though each trace line
        // below carries ok=False.
        Assert.True(await s.Viewer.SendInputReliableAsync(s.Token, click, CancellationToken.None));
        await s.Viewer.SendInputAsync(s.Token, new RemoteInputEvent { Kind = RemoteInputKinds.KeyDown, VirtualKey = 65 }, CancellationToken.None);
        // The reliable send and the plain send each produce one trace line in send order: the
        // click first, then the key with virtual key 65.
        await TestServer.Until(() => s.Traces.Count >= 2, "two input traces");
        var traces = s.Traces.ToArray();
        Assert.Contains($"kind={RemoteInputKinds.MouseDown}", traces[0]);
        Assert.Contains("vk=65", traces[1]);
        Assert.All(traces, t => Assert.Contains("ok=False", t));

        // These desktop calls report failure through Ok, Error or a false result rather than
        // throwing, while chat is still delivered.
        var monitors = await s.Viewer.GetMonitorsAsync(s.Token);
        Assert.False(monitors.Ok);
        Assert.False(string.IsNullOrWhiteSpace(monitors.Error));
        Assert.False((await s.Viewer.SetMonitorAsync(s.Token, 0)).Ok);
        Assert.False(await s.Viewer.SetClipboardAsync(s.Token, "pano"));
        Assert.False(await s.Viewer.PasteTextAsync(s.Token, "metin"));
        Assert.True(await s.Viewer.SendChatAsync(s.Token, "viewer", "text", "Merhaba", null, "Ayşe"));
    }

    [Fact]
    public async Task Folders_are_listed_and_created_and_files_go_both_ways()
    {
        await using var s = await OpenAsync();
        var root = Directory.CreateTempSubdirectory("destek-");
        try
        {
            // An empty path lists the top level, which is expected to contain at least one
            // directory.
            var top = await s.Viewer.ListRemoteDirAsync(s.Token, "");
            Assert.True(top.Ok);
            Assert.Contains(top.Entries, e => e.IsDirectory);

            var klasor = await s.Viewer.CreateRemoteDirAsync(s.Token, root.FullName, "Yeni Klasör");
            Assert.True(klasor.Ok);
            Assert.True(Directory.Exists(klasor.Path));

            // The 300,000 bytes go out as a 262,144-byte chunk at offset 0 and a 37,856-byte chunk
            // at offset 262,144.
            var data = Enumerable.Range(0, 300_000).Select(i => (byte)(i % 251)).ToArray();
            var id = Guid.NewGuid().ToString("N");
            Assert.True(await s.Viewer.BeginFileTransferAsync(s.Token,
                new FileTransferBegin { TransferId = id, FileName = "rapor.bin", DestFolder = klasor.Path, TotalBytes = data.Length }));
            Assert.True(await s.Viewer.SendFileChunkAsync(s.Token, id, 0, data[..262_144]));
            Assert.True(await s.Viewer.SendFileChunkAsync(s.Token, id, 262_144, data[262_144..]));
            var sent = await s.Viewer.CompleteFileTransferAsync(s.Token, id);
            Assert.True(sent.Ok);
            Assert.Equal(data, await File.ReadAllBytesAsync(sent.SavedPath!));

            var listing = await s.Viewer.ListRemoteDirAsync(s.Token, klasor.Path);
            // The new folder holds only the uploaded file, reported at its full size.
            Assert.Equal(data.Length, Assert.Single(listing.Entries).Size);

            var indir = Directory.CreateDirectory(Path.Combine(root.FullName, "indirilen"));
            var progress = new List<long>();
            var got = await s.Viewer.DownloadRemoteFileAsync(s.Token, sent.SavedPath!, indir.FullName, (done, _) => progress.Add(done));
            Assert.True(got.Ok);
            Assert.Equal(data, await File.ReadAllBytesAsync(got.SavedPath!));
            // The callback receives the running byte count: first after 262,144 bytes, then at the
            // full 300,000.
            Assert.Equal(new long[] { 262_144, data.Length }, progress);

            // A missing file, an unknown transfer id and a missing folder each come back with Ok
            // false.
            Assert.False((await s.Viewer.DownloadRemoteFileAsync(s.Token, Path.Combine(root.FullName, "yok.txt"), indir.FullName, null)).Ok);
            Assert.False((await s.Viewer.CompleteFileTransferAsync(s.Token, "bilinmeyen")).Ok);
            Assert.False((await s.Viewer.ListRemoteDirAsync(s.Token, Path.Combine(root.FullName, "yok"))).Ok);
        }
        finally
        {
            // The temporary tree, holding both the uploaded and the downloaded copies, is removed
            // even when an assertion fails.
            root.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task Calls_to_an_offline_agent_answer_false_or_an_error()
    {
        await using var server = await TestServer.StartAsync();
        await using var viewer = new HubClient();
        await viewer.ConnectAsync(server.Url);

        // No agent ever registered this token, so each call answers false or an error instead of
        // throwing.
        Assert.False(await viewer.IsAgentOnlineAsync("yok"));
        Assert.False(await viewer.StartStreamAsync("yok", "Ayşe", Guid.Empty));
        Assert.False(await viewer.SendChatAsync("yok", "viewer", "text", "?", null, null));
        var listing = await viewer.ListRemoteDirAsync("yok", "");
        Assert.False(listing.Ok);
        Assert.False(string.IsNullOrWhiteSpace(listing.Error));
    }

    [Fact]
    public async Task Presenter_frames_reach_the_agent_of_the_token()
    {
        await using var server = await TestServer.StartAsync();
        // A bare SignalR connection plays the agent and registers under its token, so the
        // presenter calls can be observed directly.
        await using var agent = new HubConnectionBuilder().WithUrl(server.Url + HubRoutes.Hub).Build();
        var frames = new ConcurrentQueue<byte[]>();
        var stopped = false;
        agent.On<byte[]>(HubMethods.PresenterFrame, f => frames.Enqueue(f));
        agent.On(HubMethods.PresenterStop, () => stopped = true);
        await agent.StartAsync();
        await agent.InvokeAsync(HubMethods.RegisterAgent, "sunum");
        await using var viewer = new HubClient();
        await viewer.ConnectAsync(server.Url);

        await viewer.PresenterFrameAsync("sunum", new byte[] { 0xFF, 0xD8, 1 }, CancellationToken.None);
        await viewer.PresenterStopAsync("sunum");

        // The stop is sent after the frame, so the test waits for the stop and then expects
        // exactly one frame.
        await TestServer.Until(() => stopped, "presenter stop");
        Assert.Equal(new byte[] { 0xFF, 0xD8, 1 }, Assert.Single(frames));
    }

    [Fact]
    public async Task Media_packets_from_the_agent_socket_reach_the_viewer_unpacked()
    {
        await using var server = await TestServer.StartAsync();
        await using var viewer = new MediaViewerClient();
        var frames = new ConcurrentQueue<(byte Codec, bool Key, int W, int H, byte[] Payload)>();
        viewer.FrameReceived += (c, k, w, h, p) => frames.Enqueue((c, k, w, h, p));
        // The viewer joins the media socket for its token before the agent connects.
        await viewer.ConnectAsync(server.Url, "medya", "<API_KEY>");
        Assert.True(viewer.IsConnected);

        using var agent = new ClientWebSocket();
        // The agent is a raw WebSocket connected with the agent role to the same token's media
        // address.
        await agent.ConnectAsync(MediaViewerClient.MediaUri(server.Url, "medya", HubRoutes.RoleAgent, "<API_KEY>"), CancellationToken.None);
        await Task.Delay(200);
        // Three bytes are shorter than a packet header, so this message never arrives as a frame;
        // only the packed frame below does.
        await agent.SendAsync(new byte[] { 1, 2, 3 }, WebSocketMessageType.Binary, true, CancellationToken.None);
        await agent.SendAsync(MediaPacket.Pack(MediaPacket.CodecJpeg, true, 640, 360, new byte[] { 9, 8, 7 }), WebSocketMessageType.Binary, true, CancellationToken.None);

        await TestServer.Until(() => !frames.IsEmpty, "a media frame");
        // This pause gives any further frame time to arrive, so Single also shows that the short
        // message was dropped.
        await Task.Delay(100);
        var frame = Assert.Single(frames);
        Assert.Equal((MediaPacket.CodecJpeg, true, 640, 360), (frame.Codec, frame.Key, frame.W, frame.H));
        Assert.Equal(new byte[] { 9, 8, 7 }, frame.Payload);
    }
}
