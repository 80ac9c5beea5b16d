/*
 * Shows a remote agent's screen in a WPF window and sends local mouse, keyboard, clipboard, chat
 * and file-drop actions back to it. Screen frames arrive as JPEG from a media client or, as a
 * fallback, from the hub, and are decoded on the UI thread. A one-second link timer uses frame age
 * and agent online polls to drive the status badge and to restart the stream. Input handlers write
 * events into an unbounded channel, and one background pump drains it in order. StartAsync runs on
 * Loaded and connects the hub, media and stream in that order. Closing is cancelled once so async
 * cleanup can run, and then the window closes itself again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.AspNetCore.SignalR.Client;
using WpfClipboard = System.Windows.Clipboard;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDataFormats = System.Windows.DataFormats;
using DestekV2.Shared;
using DestekV2.Shared.Media;
using DestekV2.Konsol.Services;
using DestekV2.Shared.Models;

namespace DestekV2.Konsol;

public partial class RemoteWindow : Window
{
    private readonly ApiClient _api;
    private readonly string _agentToken;
    private readonly Guid _oturumId;
    private readonly string? _requesterName;
    private readonly HubClient _hub;
    private MediaViewerClient? _media;
    private bool _inputEnabled;
    private bool _closing;
    /// <summary>
    /// Set only after the async cleanup in Window_Closing finishes, so the second Close it posts
    /// passes straight through. Volatile because cleanup continues after awaits.
    /// </summary>
    private volatile bool _closeCleanupDone;
    /// <summary>
    /// Guards BitirOturumGuvenliAsync so the report call that ends the session succeeds at most
    /// once.
    /// </summary>
    private bool _oturumBitirildi;
    /// <summary>
    /// This field and _lastClipboardSent are always updated together, so text received from the
    /// remote is not pushed back by the clipboard timer, and text already pushed is not re-applied
    /// when it comes back.
    /// </summary>
    private string _lastClipboardApplied = "";
    private string _lastClipboardSent = "";
    private DispatcherTimer? _clipboardTimer;
    /// <summary>
    /// Stops overlapping 700 ms clipboard ticks while one SetClipboardAsync call is still awaiting.
    /// </summary>
    private bool _clipboardPushBusy;
    /// <summary>
    /// Non-null exactly while a presenter loop is running, and Ekranim_Click uses this to decide
    /// whether to start or stop.
    /// </summary>
    private CancellationTokenSource? _presenterCts;

    public Guid OturumId => _oturumId;
    private readonly bool _sunumBaslat;
    /// <summary>
    /// Set by the first JPEG media frame and never cleared here, so hub frames stay ignored
    /// whenever the media client reports connected.
    /// </summary>
    private bool _mediaActive;
    /// <summary>
    /// Time of the last queued Move, used by the 16/30 ms throttle in ViewHost_MouseMove.
    /// </summary>
    private DateTime _lastMoveSent = DateTime.MinValue;
    /// <summary>Basılı fare tuşu sayısı — sürüklemede hareketi sık gönder.</summary>
    private int _mouseButtonsDown;
    /// <summary>
    /// Last decoded frame. TryMapPoint uses its pixel size to undo the letterboxing of the image.
    /// </summary>
    private BitmapImage? _currentBitmap;
    /// <summary>
    /// Normalized point of the last left-button press. MouseUp reuses it when the release point
    /// falls outside the image.
    /// </summary>
    private double _lastClickX;
    private double _lastClickY;
    private DateTime _lastClickUtc = DateTime.MinValue;
    private bool _skipNextMouseUp;
    /// <summary>
    /// Counts logged non-Move events so EnqueueInput can thin the input log after the first 40.
    /// </summary>
    private int _inputLogCount;
    /// <summary>
    /// Many UI handlers write and only InputPumpAsync reads. The channel is unbounded, so TryWrite
    /// fails only after Window_Closing completes the writer.
    /// </summary>
    private readonly System.Threading.Channels.Channel<RemoteInputEvent> _inputChannel =
        System.Threading.Channels.Channel.CreateUnbounded<RemoteInputEvent>(new()
        {
            SingleReader = true,
            SingleWriter = false
        });
    private CancellationTokenSource? _inputCts;
    private Task? _inputPump;

    /// <summary>
    /// States of the connection badge. Each one has its own colour, text and blink setting in
    /// SetLinkState.
    /// </summary>
    private enum LinkState
    {
        Connecting,
        Live,
        Stale,
        Offline
    }

    private LinkState _linkState = LinkState.Connecting;
    /// <summary>
    /// Refreshed by every decoded frame. MinValue means no frame has been shown yet, and several
    /// checks use that to choose Connecting over Stale or Live.
    /// </summary>
    private DateTime _lastFrameUtc = DateTime.MinValue;
    private bool _agentReportedOffline;
    private bool _sawAgentTrace;
    private DateTime _lastAgentReadyUtc = DateTime.MinValue;
    private DispatcherTimer? _linkWatchTimer;
    private Storyboard? _blinkBoard;
    /// <summary>
    /// Incremented once per link-timer tick. Only every fourth tick (about 4 s) asks the hub
    /// whether the agent is online.
    /// </summary>
    private int _onlinePollTick;
    /// <summary>
    /// Consecutive online polls that reported the agent offline. It reaches 3, about 12 s of
    /// polling, before the badge goes to Offline.
    /// </summary>
    private int _offlinePolls;
    /// <summary>
    /// Treated as a flag through Interlocked.Exchange, so only one RecoverStreamAsync runs at a
    /// time even when timer and hub events overlap.
    /// </summary>
    private int _recovering;
    /// <summary>
    /// True only after StartStream returned true. Recovery and media restarts are skipped until
    /// then.
    /// </summary>
    private bool _sessionStarted;
    /// <summary>
    /// Start time of the last recovery attempt. Attempts within 8 s of it are dropped.
    /// </summary>
    private DateTime _lastRecoverUtc = DateTime.MinValue;

    /// <summary>
    /// Stores the connection details and prepares the UI. Only a non-empty oturumId gets its own
    /// log line and a report call on close. sunumBaslat controls whether the own-screen button and
    /// menu item are shown.
    /// </summary>
    public RemoteWindow(ApiClient api, string agentToken, string title, Guid oturumId = default,
        string? requesterName = null, bool sunumBaslat = false)
    {
        _api = api;
        _agentToken = agentToken;
        _oturumId = oturumId;
        _requesterName = requesterName;
        _sunumBaslat = sunumBaslat;
        _hub = new HubClient();
        InitializeComponent();
        Title = string.IsNullOrWhiteSpace(title) ? "Uzak Ekran" : title;
        BaslikText.Text = Title;
        LogList.ItemsSource = SessionLog.Lines;
        SessionLog.Clear();
        SessionLog.Info($"Oturum açıldı: {Title}");
        SessionLog.Info($"API: {api.ApiUrl}");
        // Logs at most the first 8 characters of the token. A shorter token is logged whole.
        SessionLog.Info($"Token: {agentToken[..Math.Min(8, agentToken.Length)]}…");
        if (_oturumId != Guid.Empty)
            SessionLog.Info($"OturumId: {_oturumId:N}");
        if (!_sunumBaslat)
        {
            EkranBtn.Visibility = Visibility.Collapsed;
            if (EkranMenuItem != null) EkranMenuItem.Visibility = Visibility.Collapsed;
        }
        else if (EkranMenuItem != null)
            EkranMenuItem.Visibility = Visibility.Visible;
        // The link timer starts before the window loads, so the badge blinks as Connecting while
        // StartAsync works.
        SetLinkState(LinkState.Connecting);
        StartLinkWatch();
        // Connecting is deferred to Loaded so the named controls exist and the window is visible.
        // StartAsync catches its own exceptions, so the async lambda does not throw.
        Loaded += async (_, _) => await StartAsync();
    }

    private void StartLinkWatch()
    {
        _linkWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _linkWatchTimer.Tick += async (_, _) => await LinkWatchTickAsync();
        _linkWatchTimer.Start();
    }

    /// <summary>
    /// Runs every second. A Live or Stale link whose last frame is more than 3.5 s old becomes
    /// Stale. For example, a frame 4 s ago turns the badge to GÖRÜNTÜ YOK. On every fourth tick it
    /// polls agent presence. Three offline answers in a row mark Offline, and fewer only drop Live
    /// to Stale. The first online answer after any offline poll triggers RecoverStreamAsync.
    /// Otherwise a started session with no connected media client is reconnected while the state is
    /// Connecting or Live.
    /// </summary>
    private async Task LinkWatchTickAsync()
    {
        if (_closing) return;

        if (_linkState is LinkState.Live or LinkState.Stale)
        {
            var idle = (DateTime.UtcNow - _lastFrameUtc).TotalSeconds;
            if (_lastFrameUtc != DateTime.MinValue && idle > 3.5)
                SetLinkState(LinkState.Stale);
        }

        _onlinePollTick++;
        if (_onlinePollTick % 4 != 0) return;
        // With the hub down no poll is possible, so a live session is only marked Stale and the
        // hub's own reconnection is left to restore it.
        if (_hub.State != HubConnectionState.Connected)
        {
            if (_sessionStarted && _linkState == LinkState.Live)
                SetLinkState(LinkState.Stale);
            return;
        }

        try
        {
            var online = await _hub.IsAgentOnlineAsync(_agentToken);
            if (!online)
            {
                _offlinePolls++;
                if (_offlinePolls >= 3)
                {
                    _agentReportedOffline = true;
                    SetLinkState(LinkState.Offline);
                }
                else if (_linkState == LinkState.Live)
                    SetLinkState(LinkState.Stale);
                return;
            }

            // Recovery is needed if any offline poll or offline report came before this online
            // answer.
            var recovered = _offlinePolls > 0 || _agentReportedOffline;
            _offlinePolls = 0;
            _agentReportedOffline = false;
            if (_sessionStarted && recovered)
                await RecoverStreamAsync();
            else if (_sessionStarted && (_media == null || !_media.IsConnected) &&
                     _linkState is LinkState.Connecting or LinkState.Live)
                await StartMediaAsync();
        }
        catch { /* hub geçici */ }
    }

    /// <summary>
    /// Rejoins the viewer group, reconnects media if needed and asks for the stream again. The 8 s
    /// throttle and the Interlocked flag together stop repeated triggers (timer, AgentReady,
    /// ConnectionRestored) from piling up.
    /// </summary>
    private async Task RecoverStreamAsync()
    {
        if (_closing || !_sessionStarted) return;
        if ((DateTime.UtcNow - _lastRecoverUtc).TotalSeconds < 8) return;
        if (Interlocked.Exchange(ref _recovering, 1) == 1) return;
        // The timestamp is taken before the attempt, so even a failed attempt blocks retries for 8
        // s.
        _lastRecoverUtc = DateTime.UtcNow;
        try
        {
            if (_hub.State != HubConnectionState.Connected) return;
            SessionLog.Info("Yayın yenileniyor");
            await _hub.JoinViewerAsync(_agentToken);
            if (_media?.IsConnected != true)
                await StartMediaAsync();
            // Input is re-enabled only when the agent accepts the stream again.
            if (await _hub.StartStreamAsync(_agentToken, _requesterName, _oturumId))
                _inputEnabled = true;
            // Leaves Offline without claiming Live. It shows Connecting if no frame was ever seen,
            // else Stale until the next frame arrives.
            if (_linkState == LinkState.Offline)
                SetLinkState(_lastFrameUtc == DateTime.MinValue ? LinkState.Connecting : LinkState.Stale);
        }
        catch (Exception ex)
        {
            SessionLog.Warn("Yeniden bağlanma: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _recovering, 0);
        }
    }

    /// <summary>
    /// Updates the badge. Every call restarts the blink, so each decoded frame re-applies the Live
    /// look. Any state change is ignored once closing has started.
    /// </summary>
    private void SetLinkState(LinkState state)
    {
        if (_closing) return;

        // Bükülmüyor: son karedeki canlı ekranı iptal edip bekleme ekranı açma
        if (state == LinkState.Offline && _linkState == LinkState.Live)
        {
            // A frame less than 2 s old wins over an Offline report, so a brief hub hiccup does
            // not cover a working picture.
            if ((DateTime.UtcNow - _lastFrameUtc).TotalSeconds < 2)
                return;
        }

        _linkState = state;
        StopBlink();
        switch (state)
        {
            case LinkState.Live:
                ApplyLinkUi("#2FB567", "#1A3D2A", "CANLI", blink: false);
                break;
            case LinkState.Connecting:
                ApplyLinkUi("#E8A838", "#3D3420", "BAĞLANIYOR", blink: true);
                break;
            case LinkState.Stale:
                ApplyLinkUi("#E05A5A", "#3D1F1F", "GÖRÜNTÜ YOK", blink: true);
                break;
            case LinkState.Offline:
                ApplyLinkUi("#E05A5A", "#3D1F1F", "KOPTU", blink: true);
                // Chat is hidden when the link drops. The try guards against the panel being
                // unavailable.
                try { ChatPanel.Visibility = Visibility.Collapsed; } catch { }
                break;
        }
    }

    /// <summary>
    /// Turns hex strings into brushes for the dot, the badge background and the border. The dot
    /// brush is reused as the badge border. Blinking starts only for non-Live states.
    /// </summary>
    private void ApplyLinkUi(string dotHex, string badgeHex, string barText, bool blink)
    {
        var dot = (Brush)new BrushConverter().ConvertFromString(dotHex)!;
        DurumNokta.Fill = dot;
        BaglantiDurumText.Text = barText;
        try
        {
            // Badge brushes are applied inside a try, so a failure there leaves the dot and text
            // already updated.
            BaglantiRozet.Background = (Brush)new BrushConverter().ConvertFromString(badgeHex)!;
            BaglantiRozet.BorderBrush = dot;
        }
        catch { }
        if (blink)
            StartBlink();
        else
            DurumNokta.Opacity = 1;
    }

    /// <summary>
    /// Fades the dot from full to 0.15 opacity over 450 ms and back, about 0.9 s per cycle,
    /// forever. The old board is stopped first so only one animation drives the dot.
    /// </summary>
    private void StartBlink()
    {
        StopBlink();
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        var anim = new DoubleAnimation
        {
            From = 1,
            To = 0.15,
            Duration = TimeSpan.FromMilliseconds(450),
            AutoReverse = true,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        Storyboard.SetTarget(anim, DurumNokta);
        Storyboard.SetTargetProperty(anim, new PropertyPath(OpacityProperty));
        sb.Children.Add(anim);
        _blinkBoard = sb;
        sb.Begin();
    }

    /// <summary>
    /// Stops the blink and sets the dot back to full opacity, so a steady state never stays half
    /// faded.
    /// </summary>
    private void StopBlink()
    {
        try
        {
            _blinkBoard?.Stop();
        }
        catch { }
        _blinkBoard = null;
        DurumNokta.Opacity = 1;
    }

    /// <summary>
    /// Connects in a fixed order. The input pump starts first so later input has a reader. The hub
    /// connects, then handlers are attached and the viewer group joined. Media connects before
    /// StartStream so the first frames have a receiver. The result of StartStream enables input.
    /// Any exception shows Offline and a message box. The input pump keeps running until the window
    /// closes.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            _inputCts = new CancellationTokenSource();
            _inputPump = Task.Run(() => InputPumpAsync(_inputCts.Token));
            DurumText.Text = "Hub bağlanıyor...";
            SessionLog.Info("SignalR bağlanıyor…");
            await _hub.ConnectAsync(_api.ApiUrl);
            SessionLog.Info("SignalR bağlandı");
            _hub.FrameReceived += OnHubFrame;
            // Hub events may be raised off the UI thread, so each handler is marshalled through
            // Dispatcher.BeginInvoke before it touches controls.
            _hub.AcceptStatus += s => Dispatcher.BeginInvoke(() =>
            {
                DurumText.Text = s switch
                {
                    "waiting" => "Durum: müşteri onayı bekleniyor",
                    "accepted" => "Durum: kabul edildi",
                    "rejected" => "Durum: red edildi",
                    "streaming" => "Durum: yayın başlıyor",
                    _ => "Durum: " + s
                };
                if (string.Equals(s, "waiting", StringComparison.OrdinalIgnoreCase))
                    BeklemeText.Text = "Müşteri onayı bekleniyor...";
                SessionLog.Info("AcceptStatus: " + s);
            });

            _hub.InputTrace += line => Dispatcher.BeginInvoke(() =>
            {
                // Any trace line from the agent marks it as reachable, so the 12 s warning below
                // is skipped.
                _sawAgentTrace = true;
                if (line.Contains("ok=False", StringComparison.OrdinalIgnoreCase) ||
                    line.Contains("FAIL", StringComparison.OrdinalIgnoreCase))
                    SessionLog.Error("Agent: " + line);
                else
                    SessionLog.Info("Agent: " + line);
            });
            _hub.AgentDisconnected += () => Dispatcher.BeginInvoke(() =>
            {
                if (_closing) return;
                SessionLog.Warn("Agent bağlantısı kesildi, yeniden denenecek");
                // A disconnect notice is ignored while frames are still arriving, less than 2 s
                // old on a Live link.
                if ((DateTime.UtcNow - _lastFrameUtc).TotalSeconds <= 2 && _linkState == LinkState.Live)
                    return;
                DurumText.Text = "Bağlantı yenileniyor...";
                BeklemeText.Text = "Bağlantı yenileniyor...";
                if (_linkState != LinkState.Live)
                    SetLinkState(LinkState.Connecting);
            });
            _hub.ConnectionRestored += () => Dispatcher.BeginInvoke(async () =>
            {
                if (_closing) return;
                SessionLog.Info("Konsol bağlantısı yenilendi");
                if (_sessionStarted) await RecoverStreamAsync();
            });
            // AgentReady moves Offline or Stale back to Live, or to Connecting if no frame was
            // ever shown. The log line is written only for the first ready or after a gap of 25 s
            // or more. Recovery runs only for a later ready in a started session. For example,
            // readies 5 s apart log once and each tries recovery, which the 8 s throttle then
            // limits.
            _hub.AgentReady += () => Dispatcher.BeginInvoke(() =>
            {
                var now = DateTime.UtcNow;
                var first = _lastAgentReadyUtc == DateTime.MinValue;
                var gap = (now - _lastAgentReadyUtc).TotalSeconds;
                _lastAgentReadyUtc = now;
                _agentReportedOffline = false;
                if (_linkState is LinkState.Offline or LinkState.Stale)
                    SetLinkState(_lastFrameUtc == DateTime.MinValue ? LinkState.Connecting : LinkState.Live);
                if (first || gap >= 25)
                    SessionLog.Info("Agent yeniden hazır");
                if (_sessionStarted && !first)
                    _ = RecoverStreamAsync();
            });
            _hub.ChatReceived += OnChatReceived;
            _hub.ClipboardReceived += OnClipboardReceived;
            await _hub.JoinViewerAsync(_agentToken);
            SessionLog.Info("JoinViewer OK");

            DurumText.Text = "Media bağlanıyor...";
            await StartMediaAsync();

            DurumText.Text = "Akış başlatılıyor...";
            var ok = await _hub.StartStreamAsync(_agentToken, _requesterName, _oturumId);
            SessionLog.Info($"StartStream => {ok}");
            // If StartStream returns false, both flags stay false. Input is then dropped, and the
            // link timer does not restart media or recover, until a later recovery succeeds.
            _sessionStarted = ok;
            _inputEnabled = ok;
            // After 12 s, an error with setup instructions is logged if neither a trace event nor
            // any Agent: log line has appeared.
            _ = Task.Run(async () =>
            {
                await Task.Delay(12000);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_sawAgentTrace || _closing) return;
                    var t = SessionLog.GetAllText();
                    if (t.Contains("Agent:", StringComparison.Ordinal)) return;
                    SessionLog.Error(
                        "Agent izi yok — müşteri PC'de DestekV2Service güncel kurulmalı. " +
                        "İndir: https://setup.dalnerex.example/DestekV2Service.exe (yönetici çalıştır). " +
                        "Ayrıca C:\\ProgramData\\DestekV2\\input.log ve agent-boot.log gönder.");
                });
            });

            StartClipboardWatch();
            ViewHost.Focus();
            Keyboard.Focus(ViewHost);
            DurumText.Text = ok ? "Bağlandı — ekran bekleniyor" : "StartStream belirsiz — bekleniyor";
            BeklemeText.Text = "Ekran bekleniyor...";
            // The badge is set back to Connecting here, and the next decoded frame moves it to
            // Live.
            SetLinkState(LinkState.Connecting);
            if (_sunumBaslat)
            {
                StartPresenter();
                DurumText.Text = "Sunum açık — karşı taraf ekranınızı görüyor";
                SessionLog.Info("Sunum başlatıldı");
            }
            await LoadMonitorsAsync();
        }
        catch (Exception ex)
        {
            DurumText.Text = "Bağlantı hatası";
            BeklemeText.Text = ex.Message;
            BeklemePanel.Visibility = Visibility.Visible;
            SetLinkState(LinkState.Offline);
            SessionLog.Error($"Start: {ex}");
            MessageBox.Show(ex.Message, "Uzak ekran", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fills the monitor selector from the agent. The busy flag stops the selection changes caused
    /// by Clear and SelectedItem from sending SetMonitor. The item chosen is the one flagged
    /// selected or matching SelectedIndex (the last match wins), then the primary, then the first
    /// with a non-negative index, then the first item. A failed or empty list leaves the selector
    /// as it was.
    /// </summary>
    private async Task LoadMonitorsAsync()
    {
        try
        {
            var list = await _hub.GetMonitorsAsync(_agentToken);
            if (!list.Ok || list.Monitors.Count == 0)
            {
                SessionLog.Warn("Monitör listesi: " + (list.Error ?? "boş"));
                return;
            }
            _monitorComboBusy = true;
            MonitorCombo.Items.Clear();
            RemoteMonitorInfo? sel = null;
            foreach (var m in list.Monitors)
            {
                MonitorCombo.Items.Add(m);
                if (m.IsSelected || m.Index == list.SelectedIndex) sel = m;
            }
            MonitorCombo.DisplayMemberPath = "Name";
            MonitorCombo.SelectedItem = sel
                ?? list.Monitors.FirstOrDefault(m => m.IsPrimary)
                ?? list.Monitors.FirstOrDefault(m => m.Index >= 0)
                ?? list.Monitors[0];
            MonitorCombo.Visibility = Visibility.Visible;
            SessionLog.Info($"Monitörler: {list.Monitors.Count} seçili={list.SelectedIndex}");
        }
        catch (Exception ex)
        {
            SessionLog.Warn("Monitör listesi hata: " + ex.Message);
        }
        finally
        {
            _monitorComboBusy = false;
        }
    }

    private bool _monitorComboBusy;

    /// <summary>
    /// Sends the chosen monitor index to the agent. A negative index is shown as all monitors. The
    /// busy flag also blocks re-entry while the call is awaited. Changes are ignored before input
    /// is enabled.
    /// </summary>
    private async void MonitorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_monitorComboBusy || !_inputEnabled) return;
        if (MonitorCombo.SelectedItem is not RemoteMonitorInfo m) return;
        try
        {
            _monitorComboBusy = true;
            DurumText.Text = "Monitör değiştiriliyor...";
            var r = await _hub.SetMonitorAsync(_agentToken, m.Index);
            SessionLog.Info($"SetMonitor {m.Index} => ok={r.Ok} sel={r.SelectedIndex}" +
                            (string.IsNullOrWhiteSpace(r.Error) ? "" : " err=" + r.Error));
            if (!r.Ok)
            {
                DurumText.Text = r.Error ?? "Monitör değiştirilemedi";
                return;
            }
            DurumText.Text = m.Index < 0 ? "Tüm monitörler" : m.Name;
        }
        catch (Exception ex)
        {
            SessionLog.Error("SetMonitor: " + ex.Message);
            DurumText.Text = "Monitör hatası";
        }
        finally
        {
            _monitorComboBusy = false;
        }
    }

    /// <summary>
    /// Runs on the thread pool and sends events one at a time, so order is kept. Button,
    /// double-click and key events wait for a hub acknowledgement. Move, Wheel and any other kind
    /// are sent without waiting. When the hub is not connected, each event goes over HTTP instead.
    /// A failed event is logged and the loop goes on. The loop ends when the writer is completed or
    /// ct is cancelled.
    /// </summary>
    private async Task InputPumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var input in _inputChannel.Reader.ReadAllAsync(ct))
            {
                try
                {
                    if (_hub.State == HubConnectionState.Connected)
                    {
                        // Tıklama/tuş kaybı olmasın — hub ack bekle
                        var reliable = input.Kind is (int)RemoteInputKind.Down or (int)RemoteInputKind.Up
                            or (int)RemoteInputKind.DoubleClick or (int)RemoteInputKind.KeyDown or (int)RemoteInputKind.KeyUp;
                        if (reliable)
                        {
                            var ok = await _hub.SendInputReliableAsync(_agentToken, input, ct);
                            if (!ok)
                                SessionLog.Error($"Hub SendInput=false kind={input.Kind} (agent yok?)");
                            else if (_inputLogCount <= 5 || input.Kind == (int)RemoteInputKind.Down)
                                SessionLog.Info($"Hub SendInput=true kind={KindName(input.Kind)}");
                        }
                        else
                            await _hub.SendInputAsync(_agentToken, input, ct);
                    }
                    else
                    {
                        await _api.SendInputHttpAsync(_agentToken, input, ct);
                        SessionLog.Warn("Hub yok — input HTTP ile gitti");
                    }
                }
                catch (Exception ex)
                {
                    SessionLog.Error($"Input gönderilemedi kind={input.Kind}: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Replaces any existing media client with a new one, disposing the old one first so only one
    /// client raises OnMediaFrame. A failed connect is only logged, and hub frames keep drawing
    /// through OnHubFrame.
    /// </summary>
    private async Task StartMediaAsync()
    {
        try
        {
            if (_media != null)
                await _media.DisposeAsync();
            _media = new MediaViewerClient();
            _media.FrameReceived += OnMediaFrame;
            await _media.ConnectAsync(_api.ApiUrl, _agentToken, _api.ApiKey);
            SessionLog.Info("Media WS bağlandı");
        }
        catch (Exception ex)
        {
            DurumText.Text = "Media yok (hub yedek): " + ex.Message;
            SessionLog.Warn("Media WS: " + ex.Message);
        }
    }

    /// <summary>
    /// Only JPEG frames are drawn. The first such frame sets _mediaActive, and from then on hub frames
    /// are ignored while media stays connected.
    /// </summary>
    private void OnMediaFrame(byte codec, bool keyframe, int width, int height, byte[] payload)
    {
        if (codec != MediaPacket.CodecJpeg || payload.Length == 0) return;
        _mediaActive = true;
        // The decode moves to the UI thread because ApplyJpeg updates controls.
        _ = Dispatcher.BeginInvoke(() =>
        {
            // WPF görsel: OnHubFrame devre dışı (çift çözme önlenir)
            ApplyJpeg(payload);
        });
    }

    /// <summary>
    /// Draws hub frames only until media has delivered a JPEG, or whenever the media client is not
    /// connected.
    /// </summary>
    private void OnHubFrame(byte[] jpeg)
    {
        if (_mediaActive && _media?.IsConnected == true) return;
        if (jpeg == null || jpeg.Length == 0) return;
        _ = Dispatcher.BeginInvoke(() => ApplyJpeg(jpeg));
    }

    /// <summary>
    /// Decodes a JPEG on the UI thread. OnLoad caching reads the whole stream during EndInit, so
    /// disposing the MemoryStream afterwards is fine, and Freeze makes the bitmap read-only. A
    /// successful frame hides the waiting panel, refreshes the frame time and sets Live. A decode
    /// error is logged and leaves the last image and the state unchanged.
    /// </summary>
    private void ApplyJpeg(byte[] jpeg)
    {
        try
        {
            using var ms = new MemoryStream(jpeg);
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            _currentBitmap = img;
            RemoteImage.Source = img;
            BeklemePanel.Visibility = Visibility.Collapsed;
            _lastFrameUtc = DateTime.UtcNow;
            _agentReportedOffline = false;
            SetLinkState(LinkState.Live);
            if (_inputEnabled)
                DurumText.Text = $"{img.PixelWidth}×{img.PixelHeight}";
        }
        catch (Exception ex)
        {
            SessionLog.Warn("JPEG decode: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns a point in ViewHost into 0..1 coordinates on the remote screen, assuming the image is
    /// fitted uniformly and centred. Example: a 1000×600 host with a 1920×1080 frame gives scale
    /// 0.5208, drawn size 1000×562.5 and top offset 18.75. Point (500,300) then maps to (0.5,0.5),
    /// while y=10 lies in the bar and returns false. Before any frame exists, the whole host is
    /// used and values are clamped.
    /// </summary>
    private bool TryMapPoint(Point pos, out double nx, out double ny)
    {
        nx = ny = 0;
        var w = ViewHost.ActualWidth;
        var h = ViewHost.ActualHeight;
        if (w <= 0 || h <= 0) return false;

        var img = _currentBitmap;
        if (img != null && img.PixelWidth > 0 && img.PixelHeight > 0)
        {
            var scale = Math.Min(w / img.PixelWidth, h / img.PixelHeight);
            var drawW = img.PixelWidth * scale;
            var drawH = img.PixelHeight * scale;
            var offX = (w - drawW) / 2;
            var offY = (h - drawH) / 2;
            var lx = pos.X - offX;
            var ly = pos.Y - offY;
            if (lx < 0 || ly < 0 || lx > drawW || ly > drawH) return false;
            nx = lx / drawW;
            ny = ly / drawH;
            return true;
        }

        nx = Math.Clamp(pos.X / w, 0, 1);
        ny = Math.Clamp(pos.Y / h, 0, 1);
        return true;
    }

    /// <summary>
    /// Queues an event unless input is off or the window is closing. Logging: Move events count
    /// only when log is true. Of the counted events, the first 40, every 10th and every Down, Up,
    /// DoubleClick or KeyDown are written.
    /// </summary>
    private void EnqueueInput(RemoteInputEvent input, bool log = false)
    {
        if (!_inputEnabled || _closing) return;
        if (!_inputChannel.Writer.TryWrite(input))
        {
            SessionLog.Error($"Input kuyruğa yazılamadı kind={input.Kind}");
            return;
        }
        if (log || input.Kind != (int)RemoteInputKind.Move)
        {
            _inputLogCount++;
            if (_inputLogCount <= 40 || _inputLogCount % 10 == 0 ||
                input.Kind == (int)RemoteInputKind.Down ||
                input.Kind == (int)RemoteInputKind.Up ||
                input.Kind == (int)RemoteInputKind.DoubleClick ||
                input.Kind == (int)RemoteInputKind.KeyDown)
            {
                SessionLog.Input($"#{_inputLogCount} kind={KindName(input.Kind)} btn={input.Button} " +
                                 $"cc={input.ClickCount} xy=({input.X:0.###},{input.Y:0.###}) vk={input.VirtualKey}");
            }
        }
    }

    /// <summary>
    /// Unknown kinds are printed as their number.
    /// </summary>
    private static string KindName(int kind) => kind switch
    {
        (int)RemoteInputKind.Move => "Move",
        (int)RemoteInputKind.Down => "Down",
        (int)RemoteInputKind.Up => "Up",
        (int)RemoteInputKind.Wheel => "Wheel",
        (int)RemoteInputKind.KeyDown => "KeyDown",
        (int)RemoteInputKind.KeyUp => "KeyUp",
        (int)RemoteInputKind.DoubleClick => "DblClick",
        _ => kind.ToString()
    };

    private void ViewHost_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        ViewHost.Focus();
        Keyboard.Focus(ViewHost);
    }

    /// <summary>
    /// Sends at most one Move every 16 ms while a button is held (drag), else every 30 ms, roughly
    /// 62 or 33 per second. Points outside the image are dropped.
    /// </summary>
    private void ViewHost_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_inputEnabled) return;
        if (!TryMapPoint(e.GetPosition(ViewHost), out var nx, out var ny)) return;
        var now = DateTime.UtcNow;
        var moveMs = Volatile.Read(ref _mouseButtonsDown) > 0 ? 16 : 30;
        if ((now - _lastMoveSent).TotalMilliseconds < moveMs) return;
        _lastMoveSent = now;
        EnqueueInput(new RemoteInputEvent { Kind = (int)RemoteInputKind.Move, X = nx, Y = ny });
    }

    /// <summary>
    /// Queues a Move to the press point before the Down, so the remote cursor is in place when the
    /// button goes down. Capturing the mouse makes MouseUp arrive even if the button is released
    /// outside the view. ClickCount is capped at 2, so a triple click is sent as 2.
    /// </summary>
    private void ViewHost_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_inputEnabled) return;
        var pos = e.GetPosition(ViewHost);
        if (!TryMapPoint(pos, out var nx, out var ny))
        {
            SessionLog.Warn("MouseDown: nokta görüntü dışında");
            return;
        }

        var wpfClicks = Math.Max(1, e.ClickCount);
        var button = ToRemoteButton(e.ChangedButton);

        if (button == RemoteMouseButtons.Left)
        {
            _lastClickX = nx;
            _lastClickY = ny;
            _lastClickUtc = DateTime.UtcNow;
        }

        // This counter is paired with the decrement in MouseUp and switches the move throttle to
        // drag speed.
        ViewHost.CaptureMouse();
        Interlocked.Increment(ref _mouseButtonsDown);
        EnqueueInput(new RemoteInputEvent { Kind = (int)RemoteInputKind.Move, X = nx, Y = ny });
        EnqueueInput(new RemoteInputEvent
        {
            Kind = (int)RemoteInputKind.Down,
            X = nx,
            Y = ny,
            Button = button,
            ClickCount = wpfClicks >= 2 ? 2 : 1
        }, log: true);
        e.Handled = true;
    }

    /// <summary>
    /// Always sends Up for a release while input is on, so the remote button is not left pressed. A
    /// release outside the image reuses the last left-press point. The held-button counter is only
    /// decremented when positive, so it never goes below zero. Capture is released in every path.
    /// </summary>
    private void ViewHost_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_inputEnabled)
        {
            if (ViewHost.IsMouseCaptured) ViewHost.ReleaseMouseCapture();
            return;
        }

        if (_skipNextMouseUp)
        {
            _skipNextMouseUp = false;
            if (Volatile.Read(ref _mouseButtonsDown) > 0) Interlocked.Decrement(ref _mouseButtonsDown);
            if (ViewHost.IsMouseCaptured) ViewHost.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }

        if (!TryMapPoint(e.GetPosition(ViewHost), out var nx, out var ny))
        {
            // Kapsam dışı bırakma — son geçerli noktayı kullan
            nx = _lastClickX;
            ny = _lastClickY;
        }

        // Click kaybolmasın: Move düşürülse bile Up gönder
        EnqueueInput(new RemoteInputEvent
        {
            Kind = (int)RemoteInputKind.Up,
            X = nx,
            Y = ny,
            Button = ToRemoteButton(e.ChangedButton),
            ClickCount = 1
        }, log: true);

        if (Volatile.Read(ref _mouseButtonsDown) > 0)
            Interlocked.Decrement(ref _mouseButtonsDown);
        if (ViewHost.IsMouseCaptured)
            ViewHost.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Sends the raw WPF delta, for example 120 per notch on a standard wheel, together with the
    /// pointer position. Wheel outside the image is ignored.
    /// </summary>
    private void ViewHost_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_inputEnabled) return;
        if (!TryMapPoint(e.GetPosition(ViewHost), out var nx, out var ny)) return;
        EnqueueInput(new RemoteInputEvent
        {
            Kind = (int)RemoteInputKind.Wheel,
            X = nx,
            Y = ny,
            WheelDelta = e.Delta
        }, log: true);
        e.Handled = true;
    }

    /// <summary>
    /// A window-level preview catches keys before focused controls do, unless a local text field
    /// has focus. Alt combinations come as Key.System with the real key in SystemKey. Ctrl+V
    /// without Alt is turned into a text paste of the local clipboard instead of a key press. Keys
    /// that have no virtual-key code are not sent.
    /// </summary>
    private async void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (IsLocalTextFocus()) return;
        if (!_inputEnabled) return;
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (key == System.Windows.Input.Key.V && (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0 &&
            (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
        {
            e.Handled = true;
            await PasteLocalClipboardAsync();
            return;
        }
        var vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        if (vk <= 0) return;
        EnqueueInput(new RemoteInputEvent
        {
            Kind = (int)RemoteInputKind.KeyDown,
            VirtualKey = vk
        }, log: true);
        e.Handled = true;
    }

    /// <summary>
    /// True for the chat box, anything inside the chat or log panels, and any TextBox, PasswordBox
    /// or ComboBox. So keys are not forwarded while, for example, the monitor selector has focus.
    /// </summary>
    private bool IsLocalTextFocus()
    {
        var f = Keyboard.FocusedElement as DependencyObject;
        if (f == null) return false;
        if (ReferenceEquals(f, ChatInputBox) || IsDescendantOf(f, ChatPanel) || IsDescendantOf(f, LogPanel))
            return true;
        return f is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox;
    }

    /// <summary>
    /// Walks up the visual tree from child until it reaches ancestor or runs out of parents.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
    {
        while (child != null)
        {
            if (ReferenceEquals(child, ancestor)) return true;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return false;
    }

    /// <summary>
    /// Reads local clipboard text and asks the agent to paste it. Reading can throw while another
    /// process holds the clipboard, which is reported and ends the paste. Empty text stops with a
    /// status message. The three KeyUp events go through the input queue, while the text goes by a
    /// separate hub call.
    /// </summary>
    private async Task PasteLocalClipboardAsync()
    {
        string? text = null;
        try
        {
            if (WpfClipboard.ContainsText()) text = WpfClipboard.GetText();
        }
        catch (Exception ex)
        {
            SessionLog.Error("Pano okunamadı: " + ex.Message);
            DurumText.Text = "Pano okunamadı";
            return;
        }

        if (string.IsNullOrEmpty(text))
        {
            DurumText.Text = "Panoda metin yok";
            SessionLog.Info("Yapıştır: panoda metin yok");
            return;
        }
        try
        {
            // Karşı tarafta odak genelde uzak pencere — önce Ctrl'u kapat (yoksa ^c olur)
            EnqueueInput(new RemoteInputEvent { Kind = (int)RemoteInputKind.KeyUp, VirtualKey = 17 });
            EnqueueInput(new RemoteInputEvent { Kind = (int)RemoteInputKind.KeyUp, VirtualKey = 162 });
            EnqueueInput(new RemoteInputEvent { Kind = (int)RemoteInputKind.KeyUp, VirtualKey = 163 });
            var ok = await _hub.PasteTextAsync(_agentToken, text);
            SessionLog.Info($"Yapıştır len={text.Length} => {ok}");
            DurumText.Text = ok ? $"Yapıştırıldı ({text.Length} karakter)" : "Yapıştırılamadı";
        }
        catch (Exception ex)
        {
            SessionLog.Error("Yapıştır: " + ex.Message);
            DurumText.Text = "Yapıştır hatası";
        }
    }

    /// <summary>
    /// Menu path for pasting. Before input is enabled it shows a notice instead of sending.
    /// </summary>
    private async void Yapistir_Click(object sender, RoutedEventArgs e)
    {
        if (!_inputEnabled)
        {
            MessageBox.Show("Önce bağlantının kurulmasını bekleyin.", "Yapıştır", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await PasteLocalClipboardAsync();
    }

    /// <summary>
    /// Same filters as key-down. Ctrl+V has no special case here, so the V release is still
    /// forwarded after a paste.
    /// </summary>
    private void Window_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (IsLocalTextFocus()) return;
        if (!_inputEnabled) return;
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        if (vk <= 0) return;
        EnqueueInput(new RemoteInputEvent
        {
            Kind = (int)RemoteInputKind.KeyUp,
            VirtualKey = vk
        });
        e.Handled = true;
    }

    /// <summary>
    /// Middle and right map to their own codes, and every other button, the X buttons included, is
    /// sent as left.
    /// </summary>
    private static int ToRemoteButton(MouseButton button) => button switch
    {
        MouseButton.Middle => RemoteMouseButtons.Middle,
        MouseButton.Right => RemoteMouseButtons.Right,
        _ => RemoteMouseButtons.Left
    };

    /// <summary>
    /// Opens the actions menu below its button on a normal click.
    /// </summary>
    private void Islemler_Click(object sender, RoutedEventArgs e)
    {
        if (IslemlerBtn.ContextMenu == null) return;
        IslemlerBtn.ContextMenu.PlacementTarget = IslemlerBtn;
        IslemlerBtn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        IslemlerBtn.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Toggles chat. Focus is posted at Input priority so the panel is visible before the text box
    /// takes focus.
    /// </summary>
    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        ChatPanel.Visibility = ChatPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (ChatPanel.Visibility == Visibility.Visible)
            Dispatcher.BeginInvoke(() =>
            {
                ChatInputBox.Focus();
                Keyboard.Focus(ChatInputBox);
            }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Applies clipboard text from the remote on the UI thread. Text equal to the last applied
    /// value is skipped. Setting _lastClipboardSent as well stops the 700 ms timer from pushing it
    /// back.
    /// </summary>
    private void OnClipboardReceived(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (string.Equals(text, _lastClipboardApplied, StringComparison.Ordinal))
                    return;
                _lastClipboardApplied = text;
                _lastClipboardSent = text;
                WpfClipboard.SetText(text);
                SessionLog.Info($"Pano ← uzak ({text.Length} karakter)");
            }
            catch (Exception ex)
            {
                SessionLog.Warn("Pano alınamadı: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Polls the local clipboard every 700 ms. Any previous timer is stopped first so only one
    /// runs.
    /// </summary>
    private void StartClipboardWatch()
    {
        _clipboardTimer?.Stop();
        _clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _clipboardTimer.Tick += async (_, _) => await PushLocalClipboardAsync();
        _clipboardTimer.Start();
    }

    private void StopClipboardWatch()
    {
        try { _clipboardTimer?.Stop(); } catch { }
        _clipboardTimer = null;
    }

    /// <summary>
    /// Pushes new local clipboard text when the hub is connected and input is enabled. A read
    /// failure is skipped silently. Only non-empty text that differs from the last sent value goes
    /// out. The echo fields are updated only when the agent accepts, so a failed push is retried on
    /// a later tick.
    /// </summary>
    private async Task PushLocalClipboardAsync()
    {
        if (!_inputEnabled || _closing || _clipboardPushBusy) return;
        if (_hub.State != HubConnectionState.Connected) return;

        string? text = null;
        try
        {
            if (WpfClipboard.ContainsText())
                text = WpfClipboard.GetText();
        }
        catch
        {
            return;
        }

        if (string.IsNullOrEmpty(text) || string.Equals(text, _lastClipboardSent, StringComparison.Ordinal))
            return;

        _clipboardPushBusy = true;
        try
        {
            if (await _hub.SetClipboardAsync(_agentToken, text))
            {
                _lastClipboardSent = text;
                _lastClipboardApplied = text;
            }
        }
        catch { /* sonraki tikte tekrar dener */ }
        finally
        {
            _clipboardPushBusy = false;
        }
    }

    /// <summary>
    /// Shows an incoming message and opens the chat panel. The log line keeps at most 60 characters
    /// of the text.
    /// </summary>
    private void OnChatReceived(string messageId, string from, string kind, string text,
        string? audioBase64, string? senderName)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            AppendChatBubble(from, text, senderName, localEcho: false);
            ChatPanel.Visibility = Visibility.Visible;
            SessionLog.Info("Chat ← " + from + ": " + (text?.Length > 60 ? text[..60] + "…" : text));
        });
    }

    /// <summary>
    /// Viewer messages and local echoes are right-aligned teal bubbles with a 40 px left margin.
    /// Others are left-aligned dark bubbles. Missing names fall back to fixed labels. The time
    /// shown is local display time, not send time.
    /// </summary>
    private void AppendChatBubble(string from, string text, string? senderName, bool localEcho)
    {
        var fromViewer = string.Equals(from, "viewer", StringComparison.OrdinalIgnoreCase) || localEcho;
        var displayName = fromViewer
            ? (string.IsNullOrWhiteSpace(senderName) ? "Siz" : senderName)
            : (string.IsNullOrWhiteSpace(senderName) ? "Uzak PC" : senderName);
        var bubble = new Border
        {
            Background = fromViewer
                ? new SolidColorBrush(Color.FromRgb(13, 148, 136))
                : new SolidColorBrush(Color.FromRgb(42, 51, 61)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(fromViewer ? 40 : 0, 0, fromViewer ? 0 : 40, 8),
            HorizontalAlignment = fromViewer ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"{displayName} · {DateTime.Now:HH:mm}",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(text) ? "(boş)" : text,
            FontSize = 13,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        });
        bubble.Child = panel;
        ChatMessages.Children.Add(bubble);
        ChatScroll.ScrollToEnd();
    }

    private async void ChatSend_Click(object sender, RoutedEventArgs e)
    {
        await SendChatTextAsync();
    }

    private async void ChatInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        await SendChatTextAsync();
    }

    /// <summary>
    /// Sends the trimmed text as the viewer. Blank input is ignored, and the send button is
    /// disabled until the call returns. The bubble is added and the box cleared only when the hub
    /// reports success, so failed text stays for another try.
    /// </summary>
    private async Task SendChatTextAsync()
    {
        var text = ChatInputBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(text)) return;
        ChatSendBtn.IsEnabled = false;
        try
        {
            var name = string.IsNullOrWhiteSpace(_requesterName) ? "Destekçi" : _requesterName!;
            var ok = await _hub.SendChatAsync(_agentToken, "viewer", "text", text, null, name);
            if (ok)
            {
                AppendChatBubble("viewer", text, name, localEcho: true);
                ChatInputBox.Clear();
                ChatPanel.Visibility = Visibility.Visible;
                SessionLog.Info("Chat → " + text);
            }
            else
            {
                MessageBox.Show("Mesaj gönderilemedi. Uzak PC / sunucu güncel mi?", "Sohbet",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            ChatSendBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// When opening the log, it scrolls to the newest line.
    /// </summary>
    private void Log_Click(object sender, RoutedEventArgs e)
    {
        LogPanel.Visibility = LogPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (LogPanel.Visibility == Visibility.Visible && LogList.Items.Count > 0)
            LogList.ScrollIntoView(LogList.Items[^1]);
    }

    private void Transfer_Click(object sender, RoutedEventArgs e) => OpenTransfer();

    /// <summary>
    /// Only file drops are accepted, as a copy.
    /// </summary>
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(WpfDataFormats.FileDrop) ? WpfDragDropEffects.Copy : WpfDragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Collects dropped files. Each dropped folder adds at most 200 files from all its subfolders,
    /// and folders that cannot be read are skipped. Nothing opens when no file is found.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(WpfDataFormats.FileDrop)) return;
        if (e.Data.GetData(WpfDataFormats.FileDrop) is not string[] paths) return;
        var files = new List<string>();
        foreach (var p in paths)
        {
            if (System.IO.File.Exists(p)) files.Add(p);
            else if (System.IO.Directory.Exists(p))
                try { files.AddRange(System.IO.Directory.EnumerateFiles(p, "*", System.IO.SearchOption.AllDirectories).Take(200)); }
                catch { /* skip */ }
        }
        if (files.Count == 0) return;
        OpenTransfer(files);
    }

    /// <summary>
    /// Needs an enabled session. The transfer window is owned by this one, so WPF closes it
    /// together with this window.
    /// </summary>
    private void OpenTransfer(IEnumerable<string>? files = null)
    {
        if (!_inputEnabled || _closing)
        {
            MessageBox.Show("Önce uzak oturum bağlansın.", "Transfer");
            return;
        }
        try
        {
            var w = new TransferWindow(_hub, _agentToken, files) { Owner = this };
            w.Show();
            SessionLog.Info("Transfer penceresi açıldı");
        }
        catch (Exception ex)
        {
            SessionLog.Error("Transfer: " + ex.Message);
            MessageBox.Show(ex.Message, "Transfer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void LogCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            WpfClipboard.SetText(SessionLog.GetAllText());
            SessionLog.Info("Log panoya kopyalandı");
        }
        catch (Exception ex)
        {
            SessionLog.Error("Kopyalama: " + ex.Message);
        }
    }

    private void LogClear_Click(object sender, RoutedEventArgs e) => SessionLog.Clear();

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Toggles sharing the local screen, based on whether a presenter loop is running.
    /// </summary>
    private void Ekranim_Click(object sender, RoutedEventArgs e)
    {
        if (_presenterCts != null)
        {
            StopPresenter();
            return;
        }
        StartPresenter();
    }

    /// <summary>
    /// Starting twice is a no-op. The loop runs on the thread pool with its own token.
    /// </summary>
    private void StartPresenter()
    {
        if (_presenterCts != null) return;
        _presenterCts = new CancellationTokenSource();
        EkranBtnText.Text = "Ekranı gizle";
        if (EkranMenuItem != null) EkranMenuItem.Header = "Ekranı gizle";
        var ct = _presenterCts.Token;
        _ = Task.Run(() => PresenterLoopAsync(ct));
    }

    /// <summary>
    /// Captures the local screen and sends it about every 160 ms plus capture and send time. Empty
    /// captures and send errors are skipped, and the loop goes on. Cancellation of the send or of
    /// the delay ends it.
    /// </summary>
    private async Task PresenterLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var jpeg = Agent.ScreenCaptureService.CapturePreviewJpeg(1280, 42);
                if (jpeg.Length > 0)
                    await _hub.PresenterFrameAsync(_agentToken, jpeg, ct);
            }
            catch (OperationCanceledException) { break; }
            catch { /* uzak PC gösteriyor — sessiz */ }
            try { await Task.Delay(160, ct); }
            catch { break; }
        }
    }

    /// <summary>
    /// Cancels the loop and resets the labels. The stop call to the hub is not awaited.
    /// Window_Closing calls this even when no presenter ran, so the stop is sent anyway.
    /// </summary>
    private void StopPresenter()
    {
        try { _presenterCts?.Cancel(); } catch { }
        _presenterCts = null;
        try
        {
            EkranBtnText.Text = "Ekranımı göster";
        }
        catch { }
        try
        {
            if (EkranMenuItem != null) EkranMenuItem.Header = "Ekranımı göster";
        }
        catch { }
        _ = _hub.PresenterStopAsync(_agentToken);
    }

    /// <summary>
    /// Two-phase close. The first call cancels the close, sets _closing and runs cleanup: stop
    /// timers and presenter, end the session report, complete the input channel and cancel the pump
    /// (waiting up to 2 s), stop the stream with a 3 s limit, then dispose hub and media. It then
    /// posts Close again, which passes because _closeCleanupDone is set. Close attempts made during
    /// cleanup are cancelled and return early.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeCleanupDone)
            return; // X / Kapat ile ikinci kapanış — işlemi bekle

        e.Cancel = true; // temizlik bitene kadar pencere kapanmasın

        if (_closing)
            return;
        _closing = true;
        _inputEnabled = false;

        StopPresenter();
        StopClipboardWatch();
        try { ChatPanel.Visibility = Visibility.Collapsed; } catch { }
        IsEnabled = false;
        try { _linkWatchTimer?.Stop(); } catch { }
        StopBlink();
        SessionLog.Info("Oturum kapanıyor");

        // The session report is finished before the hub and input are torn down.
        await BitirOturumGuvenliAsync();

        // Completing the writer first makes later TryWrite calls fail, and cancelling then ends
        // the pump even mid-send.
        try { _inputChannel.Writer.TryComplete(); } catch { }
        try { _inputCts?.Cancel(); } catch { }

        try
        {
            if (_inputPump is not null)
                await _inputPump.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch { }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _hub.StopStreamAsync(_agentToken, cts.Token).WaitAsync(cts.Token);
        }
        catch { }

        try
        {
            await _hub.DisposeAsync();
        }
        catch { }

        if (_media is not null)
        {
            try { await _media.DisposeAsync(); } catch { }
            _media = null;
        }

        _closeCleanupDone = true;
        _ = Dispatcher.BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Runs only when a session id was given, and at most once. The flag is set only on success, so
    /// a failed call can be tried again. Errors are logged, not thrown, so closing goes on.
    /// </summary>
    private async Task BitirOturumGuvenliAsync()
    {
        if (_oturumBitirildi || _oturumId == Guid.Empty) return;
        try
        {
            await _api.BitirOturumAsync(_oturumId);
            _oturumBitirildi = true;
            SessionLog.Info("Oturum kapatıldı (rapor kaydı)");
        }
        catch (Exception ex)
        {
            SessionLog.Error("Oturum bitirme: " + ex.Message);
        }
    }
}
