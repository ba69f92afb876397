using System.Diagnostics;

namespace GarleNo.Launcher.Shell;

/// <summary>
/// The window's shell actions — things handed off rather than run here: URLs and paths go to the
/// OS shell, which opens them in the operating system's own handlers (the browser, Explorer), never
/// inside the launcher's embedded view.
/// </summary>
internal static class ShellActions {
    /// <summary>Hands a target — URL or path — to the operating system's shell.</summary>
    /// <param name="target">The URL or file path to open.</param>
    /// <param name="arguments">Arguments for an executable target; empty for URLs and paths.</param>
    public static void Open(string target, string arguments = "") {
        using Process? process = Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true });
    }

    /// <summary>Deletes a file if present; a missing or locked file is not an error.</summary>
    /// <param name="path">The file to delete.</param>
    public static void TryDelete(string path) {
        // File.Delete does not throw for a missing file. The catch absorbs every other failure,
        // such as a locked or denied file, so callers never see an exception.
        try { File.Delete(path); } catch { /* Best-effort cleanup. */ }
    }
}
