using System;
using System.IO;

namespace QuietTunnel.Core;

/// <summary>
/// Files the app keeps in its own folder, beside the sing-box kernel.
/// </summary>
public static class Paths
{
    private static readonly string Root = AppContext.BaseDirectory;

    public static string StateFile => Path.Combine(Root, "state.json");
    public static string SingBoxExe => Path.Combine(Root, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
    public static string SingBoxConfigFile => Path.Combine(Root, "sing-box.json");
    public static string SingBoxLogFile => Path.Combine(Root, "sing-box.log");
    public static string SrsDir => Path.Combine(Root, "srs");
}
