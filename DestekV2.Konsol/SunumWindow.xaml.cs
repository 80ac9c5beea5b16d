/*
 * Streams the local screen to the other party while the window is open. On load it connects the
 * hub and joins with the agent token, then a background loop captures JPEG frames and sends them
 * until it is cancelled. Closing is intercepted so that the loop stops, the session is ended on
 * the API once and the hub is disposed before the window really closes.
 */
using System.Windows;
using DestekV2.Agent;
namespace DestekV2.Konsol;

/// <summary>Kullanıcı sunum yapar; karşı taraf hub üzerinden canlı ekranı görür.</summary>
public partial class SunumWindow : Window
{
    private readonly ApiClient _api;
    private readonly string _agentToken;
    private readonly Guid _oturumId;
    private readonly HubClient _hub = new();
    /// <summary>
    /// Stays non-null while a presenter loop runs, so StartPresenter does not start a second loop.
    /// </summary>
    private CancellationTokenSource? _presenterCts;
    private bool _closing;
    private bool _closeCleanupDone;
    private bool _oturumBitirildi;
    /// <summary>
    /// Incremented with Interlocked because the loop runs off the UI thread.
    /// </summary>
    private int _frameOk;

    public Guid OturumId => _oturumId;

    public SunumWindow(ApiClient api, string agentToken, string title, Guid oturumId = default)
    {
        _api = api;
        _agentToken = agentToken;
        _oturumId = oturumId;
        InitializeComponent();
        Title = string.IsNullOrWhiteSpace(title) ? "Sunum" : $"Sunum — {title}";
        HedefText.Text = string.IsNullOrWhiteSpace(title) ? "Karşı PC" : title;
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            DurumText.Text = "Sunucuya bağlanılıyor...";
            await _hub.ConnectAsync(_api.ApiUrl);
            await _hub.JoinViewerAsync(_agentToken);
            DurumText.Text = "Ekranınız karşı tarafa gönderiliyor...";
            StartPresenter();
        }
        catch (Exception ex)
        {
            DurumText.Text = "Bağlantı hatası";
            MessageBox.Show(ex.Message, "Sunum", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StartPresenter()
    {
        if (_presenterCts is not null) return;
        _presenterCts = new CancellationTokenSource();
        var ct = _presenterCts.Token;
        // Runs on the thread pool, so every UI update inside the loop goes through the Dispatcher.
        _ = Task.Run(() => PresenterLoopAsync(ct));
    }

    private async Task PresenterLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var jpeg = ScreenCaptureService.CapturePreviewJpeg(1600, 72);
                // An empty capture is not sent; the loop shows a waiting status and retries after
                // 400 ms.
                if (jpeg.Length == 0)
                {
                    await Dispatcher.InvokeAsync(() => DurumText.Text = "Ekran yakalanamadı — DXGI/STA bekleniyor...");
                    try { await Task.Delay(400, ct); } catch { break; }
                    continue;
                }
                await _hub.PresenterFrameAsync(_agentToken, jpeg, ct);
                var n = Interlocked.Increment(ref _frameOk);
                // Status refreshes on the first frame and then on every 30th frame. For example,
                // frame 60 with a 51200-byte JPEG shows "60 kare gönderildi · 50 KB", the KB
                // figure coming from integer division.
                if (n == 1 || n % 30 == 0)
                {
                    await Dispatcher.InvokeAsync(() =>
                        DurumText.Text = $"Sunum açık · {n} kare gönderildi · {jpeg.Length / 1024} KB");
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                var msg = ex.Message;
                await Dispatcher.InvokeAsync(() => DurumText.Text = $"Kare hatası: {msg}");
                // Any other failure is shown and retried after a longer 800 ms pause, and a
                // cancellation during that wait ends the loop.
                try { await Task.Delay(800, ct); } catch { break; }
                continue;
            }
            try { await Task.Delay(90, ct); } catch { break; }
        }
    }

    private void StopPresenter()
    {
        try { _presenterCts?.Cancel(); } catch { /* yok */ }
        // Clearing the source lets StartPresenter run again; the stop message is sent without
        // being awaited.
        _presenterCts = null;
        _ = _hub.PresenterStopAsync(_agentToken);
    }

    private void Bitir_Click(object sender, RoutedEventArgs e) => Close();

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The second Closing, raised by the Close posted at the end of this method, sees this flag
        // and lets the window close.
        if (_closeCleanupDone) return;

        e.Cancel = true;
        // Further close attempts while cleanup is running are cancelled and ignored.
        if (_closing) return;
        _closing = true;

        // Kareleri hemen keser
        StopPresenter();

        IsEnabled = false;
        DurumText.Text = "Sunum kapanıyor...";
        // Ending the session is skipped for an empty id and attempted only once, and any failure
        // is ignored.
        if (!_oturumBitirildi && _oturumId != Guid.Empty)
        {
            _oturumBitirildi = true;
            try { await _api.BitirOturumAsync(_oturumId); }
            catch { /* oturum zaten bitmiş olabilir */ }
        }

        try { await _hub.DisposeAsync(); }
        catch { /* hub zaten kapanmış olabilir */ }

        _closeCleanupDone = true;
        Dispatcher.BeginInvoke(new Action(Close));
    }
}
