using System.Diagnostics;
using System.Windows;

/// <summary>Process entry point and single-instance takeover.</summary>
namespace GarleNo.Launcher.Shell;

/// <summary>Application entry point.</summary>
public static class Program {
    /// <summary>Runs one launcher window with an unhandled error logger, or applies a launcher update.</summary>
    /// <param name="args">Startup arguments from Windows; <c>--after &lt;processId&gt;</c> waits for an old launcher to exit.</param>
    /// <returns>The Windows process result.</returns>
    [STAThread]
    public static int Main(string[] args) {
        // The update-apply command is checked before the mutex and the window, so an updating
        // process never claims the single instance.
        if (Updating.LauncherUpdateWorker.IsApplyCommand(args))
            return Updating.LauncherUpdateWorker.Run(args);
        // An updated launcher started with --after waits for the old process to exit first, so the
        // old copy can release the mutex before it is requested below.
        if (args is ["--after", var raw] && int.TryParse(raw, out int oldId))
            WaitForExit(oldId);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            StartupMessage.Crash(e.ExceptionObject as Exception ?? new InvalidOperationException("Unknown error."));
        using Mutex instance = new(true, SingleInstance.MutexName, out bool owned);
        // When another process holds the mutex, TakeOver either shows that copy (exit 0) or
        // returns true once this process owns the mutex.
        if (!owned && !SingleInstance.TakeOver(instance)) return 0;
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) => {
            // Marking it handled suppresses WPF's own crash; the error is shown once and the app
            // exits with code 1.
            e.Handled = true;
            StartupMessage.Crash(e.Exception);
            app.Shutdown(1);
        };
        try {
            return app.Run(new MainWindow());
        } catch (Exception ex) {
            StartupMessage.Crash(ex);
            return 1;
        }
    }

    /// <summary>Waits for the previous launcher instance to close before the update continues.</summary>
    /// <param name="processId">Operating-system process ID that must exit.</param>
    private static void WaitForExit(int processId) {
        // The wait is capped at 15 seconds; a copy still running after that is left to the mutex
        // takeover.
        try {
            using Process old = Process.GetProcessById(processId);
            old.WaitForExit(TimeSpan.FromSeconds(15));
        } catch (ArgumentException) {
            // The old process has already gone.
        }
    }
}
