/*
 * Names every file and folder the launcher keeps for itself under a single GarleNo folder in local
 * application data. Each path is recomputed on every read and nothing is created here, so a caller
 * creates the folder before writing.
 */
namespace GarleNo.Launcher.Core;

/// <summary>The launcher's own files, under the user's local application data.</summary>
public static class LauncherPaths
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarleNo");
    public static string Sessions => Path.Combine(Root, "sessions.dat");
    public static string Device => Path.Combine(Root, "device.dat");
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string Looks => Path.Combine(Root, "looks");
    public static string TrayHint => Path.Combine(Root, "tray-hint");
    public static string Season => Path.Combine(Root, "season");
    public static string Logs => Path.Combine(Root, "logs");
    public static string Updates => Path.Combine(Root, "updates");
    public static string WebView2 => Path.Combine(Root, "WebView2");
}
