// Stand-in for the tray-icon library (not served by the package registry): a tray icon whose work
// is handed to Windows Forms' NotifyIcon. Its right click opens the WPF ContextMenu.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    None,
    Info,
    Warning,
    Error
}

public class TaskbarIcon : FrameworkElement, IDisposable
{
    private readonly Forms.NotifyIcon _icon = new();
    private System.Drawing.Icon? _image;
    private ImageSource? _source;

    static TaskbarIcon()
    {
        VisibilityProperty.OverrideMetadata(typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(Visibility.Visible, (d, _) => ((TaskbarIcon)d).UpdateVisible()));
    }

    public TaskbarIcon()
    {
        _icon.MouseDoubleClick += (_, _) => TrayMouseDoubleClick?.Invoke(this, new RoutedEventArgs());
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button != Forms.MouseButtons.Right || ContextMenu is null) return;
            ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
        };
    }

    /// <summary>
    /// A plain CLR event here; in the library, TrayMouseDoubleClick is a bubbling routed event.
    /// </summary>
    public event RoutedEventHandler? TrayMouseDoubleClick;

    public string ToolTipText
    {
        get => _icon.Text;
        set => _icon.Text = value.Length > 127 ? value[..127] : value;
    }

    /// <summary>
    /// A plain property here, unlike the library's dependency property, so bindings cannot set it.
    /// </summary>
    public ImageSource? IconSource
    {
        get => _source;
        set
        {
            _source = value;
            _image?.Dispose();
            _image = value is BitmapSource bitmap ? ToIcon(bitmap) : null;
            _icon.Icon = _image;
        }
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        var icon = symbol switch
        {
            BalloonIcon.Info => Forms.ToolTipIcon.Info,
            BalloonIcon.Warning => Forms.ToolTipIcon.Warning,
            BalloonIcon.Error => Forms.ToolTipIcon.Error,
            _ => Forms.ToolTipIcon.None
        };
        _icon.ShowBalloonTip(5000, title, message, icon);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _image?.Dispose();
        GC.SuppressFinalize(this);
    }

    private void UpdateVisible() => _icon.Visible = Visibility == Visibility.Visible;

    private static System.Drawing.Icon ToIcon(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        ms.Position = 0;
        using var bitmap = new System.Drawing.Bitmap(ms);
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }
}
