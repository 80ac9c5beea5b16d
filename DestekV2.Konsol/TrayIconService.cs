/*
 * Sends a WPF window to the system tray when it is minimized and brings it back from there. The
 * constructor hooks the window's StateChanged and Closing events. Minimizing creates the tray icon
 * on first need, hides the window and its taskbar button, then shows the icon with a balloon tip.
 * Double-clicking the icon or choosing the open item restores the window. The exit item sets a
 * flag, removes the icon, closes the window and shuts the application down. Dispose unhooks both
 * handlers and removes the icon.
 */
using Hardcodet.Wpf.TaskbarNotification;
using WpfApplication = System.Windows.Application;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfSeparator = System.Windows.Controls.Separator;

namespace DestekV2.Konsol;

/// <summary>
/// Sistem tepsisi – konsol küçültülünce pencere gizlenir ve tepsi simgesi gösterilir.
/// </summary>
internal sealed class TrayIconService : IDisposable
{
    private readonly System.Windows.Window _window;
    private TaskbarIcon? _tray;
    /// <summary>
    /// Set only by ExitApp and never cleared, so both window handlers do nothing once an exit has
    /// started.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// While true, any StateChanged raised during the hide block is ignored instead of being
    /// handled again.
    /// </summary>
    private bool _suppressState;

    public TrayIconService(System.Windows.Window window)
    {
        _window = window;
        _window.StateChanged += WindowOnStateChanged;
        _window.Closing += WindowOnClosing;
    }

    public void Dispose()
    {
        try
        {
            _window.StateChanged -= WindowOnStateChanged;
        }
        catch
        {
            // ignore
        }

        try
        {
            _window.Closing -= WindowOnClosing;
        }
        catch
        {
            // ignore
        }

        DestroyIcon();
    }

    /// <summary>Tepsi simgesini ve menüsünü henüz yoksa oluşturur.</summary>
    private void EnsureIcon()
    {
        if (_tray != null)
            return;

        var menu = new WpfContextMenu();
        var openItem = new WpfMenuItem { Header = "Konsolu aç" };
        openItem.Click += (_, _) => ShowMainWindow();
        var exitItem = new WpfMenuItem { Header = "Çıkış" };
        exitItem.Click += (_, _) => ExitApp();

        menu.Items.Add(openItem);
        menu.Items.Add(new WpfSeparator());
        menu.Items.Add(exitItem);

        // The icon starts collapsed and becomes visible only on minimize. IconSource is null when
        // the icon file cannot be loaded.
        _tray = new TaskbarIcon
        {
            ToolTipText = "Taş Yazılım Destek Konsol",
            Visibility = System.Windows.Visibility.Collapsed,
            ContextMenu = menu,
            IconSource = LoadAppIcon()
        };
        _tray.TrayMouseDoubleClick += (_, _) => ShowMainWindow();
    }

    private static System.Windows.Media.Imaging.BitmapFrame? LoadAppIcon()
    {
        try
        {
            // The pack URI points at the icon in the application's resources. Any load failure
            // returns null, so the tray icon is still created, just without an image.
            return System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute));
        }
        catch
        {
            return null;
        }
    }

    private void WindowOnStateChanged(object? sender, EventArgs e)
    {
        if (_suppressState || _exitRequested)
            return;
        // Only minimizing sends the window to the tray. Restoring or maximizing falls through
        // here.
        if (_window.WindowState != System.Windows.WindowState.Minimized)
            return;

        EnsureIcon();
        _suppressState = true;
        try
        {
            _window.Hide();
            // Removes the taskbar button while the window is hidden. ShowMainWindow and ExitApp
            // set it back to true.
            _window.ShowInTaskbar = false;
            if (_tray != null)
            {
                _tray.Visibility = System.Windows.Visibility.Visible;
                try
                {
                    _tray.ShowBalloonTip(
                        "Destek Konsol",
                        "Arka planda çalışıyor. Açmak için tepsiden çift tıklayın.",
                        BalloonIcon.Info);
                }
                catch
                {
                    // balon gösterilemezse pencere zaten gizli
                }
            }
        }
        finally
        {
            _suppressState = false;
        }
    }

    private void WindowOnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // During ExitApp the icon is already gone. Closing is not cancelled here, so the window
        // really closes and the icon is removed along with it.
        if (_exitRequested)
            return;

        // Çarpı ile kapatınca simge kalmasın
        DestroyIcon();
    }

    public void ShowMainWindow()
    {
        EnsureIcon();
        if (_tray != null)
            _tray.Visibility = System.Windows.Visibility.Collapsed;

        _window.ShowInTaskbar = true;
        _window.Show();
        // The window comes back still minimized, so after Show its state must be set to Normal
        // before activating it.
        _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }

    private void ExitApp()
    {
        _exitRequested = true;
        DestroyIcon();
        _window.ShowInTaskbar = true;

        try
        {
            _window.Close();
        }
        catch
        {
            // ignore
        }

        try
        {
            WpfApplication.Current?.Shutdown();
        }
        catch
        {
            // ignore
        }
    }

    private void DestroyIcon()
    {
        if (_tray == null)
            return;

        try
        {
            _tray.Visibility = System.Windows.Visibility.Collapsed;
        }
        catch
        {
            // ignore
        }

        try
        {
            _tray.Dispose();
        }
        catch
        {
            // ignore
        }

        // Clearing the field lets EnsureIcon build a new icon later and makes repeated calls
        // return early.
        _tray = null;
    }
}
