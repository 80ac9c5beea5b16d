namespace DestekV2.Agent;

/// <summary>
/// This PC's clipboard text, read and written on a short-lived STA thread as the clipboard needs.
/// Null or false where there is no Windows desktop.
/// </summary>
public static class ClipboardService
{
    public static string? GetText()
    {
        if (!OperatingSystem.IsWindows()) return null;
        string? text = null;
        RunSta(() => text = ReadText());
        return text;
    }

    public static bool SetText(string text)
    {
        if (!OperatingSystem.IsWindows()) return false;
        return RunSta(() => WriteText(text));
    }

    private static string? ReadText() => Clipboard.ContainsText() ? Clipboard.GetText() : null;

    private static void WriteText(string text) => Clipboard.SetText(text);

    private static bool RunSta(Action action)
    {
        var ok = false;
        var thread = new Thread(() =>
        {
            try { action(); ok = true; }
            catch { ok = false; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join(TimeSpan.FromSeconds(5));
        return ok;
    }
}
