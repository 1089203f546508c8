/*
 * Keeps the app settings in one JSON file at Paths.StateFile. AppState holds string lists for
 * nodes and subscriptions, the route mode, the selected entry, and the theme and mux flags;
 * Store.Load reads the file and Save writes it back indented.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace QuietTunnel.Core;

public sealed class AppState
{
    public List<string> Nodes { get; set; } = new();
    public List<string> Subscriptions { get; set; } = new();
    /// <summary>
    /// Stored as the int value of RouteMode, with Smart as the default.
    /// </summary>
    public int Mode { get; set; } = (int)RouteMode.Smart;
    public string? Selected { get; set; }
    public bool Dark { get; set; }
    public bool Mux { get; set; } = true;
}

public static class Store
{
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public static AppState Load()
    {
        try
        {
            if (System.IO.File.Exists(Paths.StateFile))
            {
                // Properties missing from the file keep the initializer defaults above, and a file
                // holding only null falls through to a fresh state.
                var s = JsonSerializer.Deserialize<AppState>(System.IO.File.ReadAllText(Paths.StateFile));
                if (s != null) return s;
            }
        }
        catch { }
        // A missing, unreadable or malformed file gives a fresh default state instead of an error.
        return new AppState();
    }

    public static void Save(AppState state)
    {
        // A write failure reaches the caller, so the user learns that the settings were not saved.
        try { System.IO.File.WriteAllText(Paths.StateFile, JsonSerializer.Serialize(state, Opt)); }
        catch (System.Exception ex) { throw new System.IO.IOException("设置保存失败：" + ex.Message, ex); }
    }
}
