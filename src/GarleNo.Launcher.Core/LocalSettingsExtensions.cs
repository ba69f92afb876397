using GarleNo.Launcher.Core.Abstractions;

namespace GarleNo.Launcher.Core;

public static class LocalSettingsExtensions
{
    /// <summary>The game folder the player chose, else the configured default.</summary>
    public static string GameDirectory(this ILocalSettings settings, LauncherConfig config) =>
        settings.GameClientPath is { Length: > 0 } chosen ? chosen : config.GameClientDir;

    /// <summary>An absolute folder on this machine: no share, no URL, no relative path.</summary>
    public static bool IsLocalFolder(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && Path.IsPathFullyQualified(path)
        && !path.StartsWith(@"\\", StringComparison.Ordinal)
        && !path.StartsWith("//", StringComparison.Ordinal)
        && !path.Contains("://", StringComparison.Ordinal);
}
