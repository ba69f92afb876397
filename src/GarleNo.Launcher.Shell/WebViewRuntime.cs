/*
 * Checks for the WebView2 runtime and installs it. IsInstalled asks the WebView2 loader for an
 * available version, while InstallAsync downloads the bootstrapper to a uniquely named temp file,
 * runs it silently and waits for it. The install succeeds only on exit code 0 with the runtime
 * then found, and the installer file is deleted in every case.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace GarleNo.Launcher.Shell;

/// <summary>The Microsoft Edge WebView2 runtime the window's page runs in.</summary>
internal static class WebViewRuntime
{
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);

    public static bool IsInstalled()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
    }

    /// <summary>A silent install with Microsoft's bootstrapper; an install past the time limit is cancelled.</summary>
    public static async Task InstallAsync(CancellationToken ct)
    {
        // One linked source bounds the download and the install together, so either the caller's
        // cancellation or ten minutes in total ends the wait.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(InstallTimeout);
        var setup = Path.Combine(Path.GetTempPath(), $"MicrosoftEdgeWebview2Setup-{Guid.NewGuid():N}.exe");
        try
        {
            // The nested usings close the downloaded file before the installer is started from it.
            using (var http = new HttpClient())
            await using (var file = File.Create(setup))
            await using (var download = await http.GetStreamAsync(BootstrapperUrl, timeout.Token))
                await download.CopyToAsync(file, timeout.Token);

            using var install = Process.Start(new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false })
                ?? throw new InvalidOperationException("The WebView2 installer did not start.");
            await install.WaitForExitAsync(timeout.Token);
            if (install.ExitCode != 0 || !IsInstalled())
                throw new InvalidOperationException($"The WebView2 installer ended with code {install.ExitCode}.");
        }
        finally
        {
            ShellActions.TryDelete(setup);
        }
    }
}
