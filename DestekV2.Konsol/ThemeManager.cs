/*
 * Switches the application between light and dark palettes by replacing named brushes in the
 * application resources, and keeps the choice in a small JSON file under local application data.
 * LoadAndApply reads the file at start-up, Toggle flips the choice and saves it, and Apply sets
 * the brushes. All three keep IsLight in step with the applied palette.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace DestekV2.Konsol;

/// <summary>Light/Dark tema — kullanıcı tercihi kalıcı.</summary>
public static class ThemeManager
{
    private static readonly string PrefPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DestekV2", "theme.json");

    /// <summary>
    /// False, meaning the dark palette, unless a saved preference says otherwise.
    /// </summary>
    public static bool IsLight { get; private set; }

    public static void LoadAndApply()
    {
        try
        {
            // A missing file, invalid JSON or a non-boolean "light" value leaves IsLight
            // unchanged, and the current palette is still applied below.
            if (File.Exists(PrefPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(PrefPath));
                if (doc.RootElement.TryGetProperty("light", out var l))
                    IsLight = l.GetBoolean();
            }
        }
        catch { /* varsayılan koyu */ }
        Apply(IsLight);
    }

    public static void Toggle()
    {
        // The palette changes first, so if saving fails the change lasts only for this run.
        Apply(!IsLight);
        try
        {
            var dir = Path.GetDirectoryName(PrefPath)!;
            Directory.CreateDirectory(dir);
            // Writes, for example, {"light":true}, which is the shape LoadAndApply reads back.
            File.WriteAllText(PrefPath, JsonSerializer.Serialize(new { light = IsLight }));
        }
        catch { /* sessiz */ }
    }

    public static void Apply(bool light)
    {
        // IsLight is set even when no Application exists; in that case no brushes change.
        IsLight = light;
        var app = Application.Current;
        if (app is null) return;

        if (light)
        {
            SetBrush("BgBrush", "#F4F6F8");
            SetBrush("SurfaceBrush", "#FFFFFF");
            SetBrush("PanelBrush", "#FFFFFF");
            SetBrush("ToolbarBrush", "#EEF1F4");
            SetBrush("BorderBrushKey", "#D0D7DE");
            SetBrush("TextBrush", "#1A1F26");
            SetBrush("MutedBrush", "#5C6670");
            SetBrush("AccentBrush", "#0D9488");
            SetBrush("AccentHoverBrush", "#0F766E");
            // An eight-digit hex value is ARGB; the leading byte sets transparency, for example
            // #220D9488 is the accent colour with alpha 0x22.
            SetBrush("AccentSoftBrush", "#220D9488");
            SetBrush("DangerBrush", "#C23B3B");
            SetBrush("InputBgBrush", "#F0F3F6");
            SetBrush("OnlineBrush", "#1A8F4A");
            SetBrush("OfflineBrush", "#8A8F98");
            SetBrush("RowHoverBrush", "#0D000000");
            SetBrush("RowAltBrush", "#08000000");
        }
        else
        {
            SetBrush("BgBrush", "#0F1419");
            SetBrush("SurfaceBrush", "#171C22");
            SetBrush("PanelBrush", "#1C232B");
            SetBrush("ToolbarBrush", "#222A33");
            SetBrush("BorderBrushKey", "#2E3844");
            SetBrush("TextBrush", "#E8EDF2");
            SetBrush("MutedBrush", "#8B95A1");
            SetBrush("AccentBrush", "#0D9488");
            SetBrush("AccentHoverBrush", "#14B8A6");
            SetBrush("AccentSoftBrush", "#330D9488");
            SetBrush("DangerBrush", "#E05A5A");
            SetBrush("InputBgBrush", "#12171D");
            SetBrush("OnlineBrush", "#2FB567");
            SetBrush("OfflineBrush", "#8A8F98");
            SetBrush("RowHoverBrush", "#0DFFFFFF");
            SetBrush("RowAltBrush", "#0AFFFFFF");
        }
    }

    private static void SetBrush(string key, string hex)
    {
        var app = Application.Current;
        // Each call puts a new brush under the key, so elements bound with DynamicResource pick up
        // the change while StaticResource references keep the old brush.
        app.Resources[key] = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }
}
