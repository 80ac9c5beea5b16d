/*
 * Opts the whole process into per-monitor DPI awareness through user32; the call's result is
 * ignored and any exception is swallowed, so startup continues either way.
 */
using System.Runtime.InteropServices;

namespace DestekV2.Agent;

public static class DpiBootstrap
{
    private const int DpiAwarenessContextPerMonitorAwareV2 = -4;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    public static void Ensure()
    {
        try
        {
            SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);
        }
        catch
        {
        }
    }
}
