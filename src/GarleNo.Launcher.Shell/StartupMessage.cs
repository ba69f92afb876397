using System.Runtime.InteropServices;
using GarleNo.Launcher.Core;

namespace GarleNo.Launcher.Shell;

/// <summary>
/// What the player is told when the launcher cannot go on, and the log it leaves behind. The box is
/// Windows' own, so it shows before and after the WPF application exists.
/// </summary>
internal static class StartupMessage
{
    private const uint Error = 0x10, Warning = 0x30;
    private static int _crashed;

    /// <summary>Records the error and tells the player once, however many handlers report it.</summary>
    public static void Crash(Exception error)
    {
        Record(error);
        if (Interlocked.Exchange(ref _crashed, 1) == 1) return;
        Show("GarleNo stopped because of an unexpected error.\n\n" + error.Message + "\n\nThe details are in " + LauncherPaths.Logs + ".", Error);
    }

    /// <summary>Appends the error to the launcher's log folder; a log that cannot be written is skipped.</summary>
    public static void Record(Exception error)
    {
        try
        {
            Directory.CreateDirectory(LauncherPaths.Logs);
            File.AppendAllText(Path.Combine(LauncherPaths.Logs, "startup.log"), $"{DateTimeOffset.Now:O} {error}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception.IsFileAccessError())
        {
        }
    }

    public static void Warn(string message) => Show(message, Warning);

    private static void Show(string message, uint icon) => MessageBoxW(IntPtr.Zero, message, "GarleNo Launcher", icon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
