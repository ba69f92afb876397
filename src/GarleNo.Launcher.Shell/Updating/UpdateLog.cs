/*
 * Appends timestamped lines to updater.log in the launcher log folder. The file is deleted first
 * once it grows past 1,000,000 bytes. Every I/O failure is swallowed, so logging can never break
 * an update step.
 */
using GarleNo.Launcher.Core;

namespace GarleNo.Launcher.Shell.Updating;

internal static class UpdateLog
{
    private static readonly string LogPath = Path.Combine(
        LauncherPaths.Logs, "updater.log");

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var info = new FileInfo(LogPath);
            if (info is { Exists: true, Length: > 1_000_000 })
                File.Delete(LogPath);
            File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
