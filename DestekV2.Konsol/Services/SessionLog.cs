/*
 * Keeps a thread-safe, in-memory operation log. Each Add stores an entry under a lock. If a WPF
 * application exists, Add then posts the entry's display text to the dispatcher, which appends it
 * to Lines and raises Changed. Entries feeds the full-text export, while Lines is the capped copy
 * for the UI.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace DestekV2.Konsol.Services;

public sealed class SessionLogEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public string Level { get; init; } = "INFO";
    public string Message { get; init; } = "";
    public string Display => $"{Time:HH:mm:ss.fff}  [{Level}]  {Message}";
}

/// <summary>Operasyon günlüğü.</summary>
public static class SessionLog
{
    private static readonly object Gate = new();
    private static readonly List<SessionLogEntry> Entries = new();

    public static ObservableCollection<string> Lines { get; } = new();

    public static event Action? Changed;

    public static void Info(string message) => Add("INFO", message);
    public static void Warn(string message) => Add("WARN", message);
    public static void Error(string message) => Add("ERROR", message);
    public static void Input(string message) => Add("INPUT", message);

    public static void Add(string level, string message)
    {
        var entry = new SessionLogEntry { Level = level, Message = message };
        lock (Gate)
        {
            Entries.Add(entry);
            // Trimming happens in batches: at 2001 entries the 501 oldest are removed, leaving
            // 1500, so removal runs once per 501 adds instead of on every add.
            if (Entries.Count > 2000) Entries.RemoveRange(0, Entries.Count - 1500);
        }

        var app = Application.Current;
        if (app is null) return;

        // Lines is changed only on the dispatcher thread, because Add may be called from any
        // thread.
        app.Dispatcher.BeginInvoke(() =>
        {
            Lines.Add(entry.Display);
            while (Lines.Count > 1500) Lines.RemoveAt(0);
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Reads Entries rather than Lines, so the text can hold up to 2000 lines.
    /// </summary>
    public static string GetAllText()
    {
        lock (Gate)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var e in Entries)
                sb.AppendLine(e.Display);
            return sb.ToString();
        }
    }

    public static void Clear()
    {
        lock (Gate)
            Entries.Clear();

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Lines.Clear();
            Changed?.Invoke();
        });
    }
}
