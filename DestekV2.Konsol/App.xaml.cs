using System.Runtime.InteropServices;
using System.Windows;
using DestekV2.Agent;

namespace DestekV2.Konsol;

public partial class App : Application
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public App()
    {
        // Captures and injected input use physical pixels.
        DpiBootstrap.Ensure();
    }

    public static void ForceForeground(IntPtr hwnd)
    {
        try { SetForegroundWindow(hwnd); }
        catch { /* ignore */ }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeManager.LoadAndApply();
        new LoginWindow().Show();
    }
}
