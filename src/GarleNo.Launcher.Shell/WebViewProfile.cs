namespace GarleNo.Launcher.Shell;

/// <summary>The WebView2 user-data folder, which only one browser process may hold at a time.</summary>
internal static class WebViewProfile
{
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Waits until no earlier run still holds the folder: its browser keeps the profile's lock file
    /// open until it has exited. Gives up after a while and lets the start go on.
    /// </summary>
    public static async Task ReleaseAsync(string folder, CancellationToken ct)
    {
        var lockFile = Path.Combine(folder, "EBWebView", "lockfile");
        var until = DateTime.UtcNow + MaxWait;
        while (File.Exists(lockFile) && DateTime.UtcNow < until)
        {
            try
            {
                using (new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return;
            }
            catch (IOException)
            {
                await Task.Delay(250, ct);
            }
        }
    }
}
