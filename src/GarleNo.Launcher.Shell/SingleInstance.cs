using System.ComponentModel;
using System.Diagnostics;

namespace GarleNo.Launcher.Shell;

/// <summary>
/// The single-instance takeover decision: a launcher already running is asked to show itself; one
/// that does not answer, has run past the grace period and has no game running is replaced.
/// </summary>
public static class SingleInstance {
    /// <summary>The single-instance mutex name shared with GarleNo.</summary>
    public const string MutexName = "Local\\GarleNo.Launcher";

    /// <summary>
    /// Show and Shown form a request and acknowledgement pair. A new copy sets Show and waits on
    /// Shown. The Local\ prefix scopes both to the current session.
    /// </summary>
    private const string ShowEventName = "Local\\GarleNo.Launcher.Show";
    private const string ShownEventName = "Local\\GarleNo.Launcher.Shown";

    /// <summary>How long the newest launcher instance is always kept, so two starting together cannot kill each other.</summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(30);
    /// <summary>
    /// This is how long a running copy has to acknowledge before it is treated as unresponsive.
    /// </summary>
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Whether the previous launcher process is old enough and idle enough to replace.</summary>
    /// <param name="responded">Whether the old process answered the show request.</param>
    /// <param name="runningFor">How long the newest old instance has been running.</param>
    /// <param name="gameRunning">Whether a game process is running right now.</param>
    /// <returns>True to take the old process over; false when it is kept.</returns>
    public static bool ShouldReplace(bool responded, TimeSpan runningFor, bool gameRunning)
        => !responded && runningFor >= StartupGrace && !gameRunning;

    /// <summary>
    /// How long the newest of the given process start times has been running — a launcher relaunched
    /// moments after a crashed sibling is treated as brand new, protected by the grace period.
    /// </summary>
    /// <param name="startTimes">Start times of the other running launcher instances; may be empty.</param>
    /// <param name="now">The current time.</param>
    /// <returns>The age of the newest instance, or zero for no other instance.</returns>
    public static TimeSpan RunningFor(IEnumerable<DateTime> startTimes, DateTime now)
        => now - startTimes.DefaultIfEmpty(now).Max();

    /// <summary>
    /// Hands over from a launcher already running, called before the window opens. A responding
    /// launcher is shown instead; one idle past the grace period, with no game running, is killed so
    /// a relaunch always opens a launcher. A single instance that cannot be taken over is reported.
    /// </summary>
    /// <param name="instance">The mutex held by the current process.</param>
    /// <returns>True to start the window, false when an existing one was handed the request.</returns>
    public static bool TakeOver(Mutex instance) {
        // A copy that acknowledges in time has shown itself, so this process exits without
        // touching it.
        if (ShowRunningLauncher()) return false;
        using Process current = Process.GetCurrentProcess();
        // These are same-named processes other than this one; every one is disposed in the finally
        // block.
        Process[] others = [.. Process.GetProcessesByName(current.ProcessName).Where(process => process.Id != current.Id)];
        try {
            // This is the age of the newest other copy, or zero when there is none.
            TimeSpan age = RunningFor(others.Select(StartedAt), DateTime.Now);
            bool gameRunning = IsRunning(Path.GetFileNameWithoutExtension("GarleNoClientX.exe"));
            // Nothing is killed unless all three hold: no answer, the newest copy is at least 30 s
            // old, and no game is running. With no same-named process, execution falls through to
            // the mutex wait.
            if (others.Length > 0 && !ShouldReplace(false, age, gameRunning)) {
                // The warning appears only when the game alone keeps the old copy; within the
                // grace period this process exits quietly.
                if (gameRunning && age >= StartupGrace)
                    StartupMessage.Warn("GarleNo is already open with the game, but the launcher window is not responding.\n\nClose the game and open the launcher again.");
                return false;
            }
            foreach (Process old in others) {
                try {
                    old.Kill();
                    old.WaitForExit(5000);
                } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) {
                    // Exited between the scan and the kill: nothing left to take over.
                }
            }
        } finally {
            foreach (Process process in others) process.Dispose();
        }
        // A killed owner leaves the mutex abandoned. WaitOne then throws AbandonedMutexException
        // but still grants ownership, so that counts as success.
        try {
            if (instance.WaitOne(TimeSpan.FromSeconds(10))) return true;
        } catch (AbandonedMutexException) {
            return true;
        }
        StartupMessage.Warn("Another GarleNo launcher is open and not responding.\n\nClose LordaDor.exe in Task Manager (or restart the PC) and open it again.");
        return false;
    }

    /// <summary>
    /// Listens for shell show requests. Each signal invokes the supplied callback on a thread-pool
    /// thread; the caller must marshal to its UI thread.
    /// </summary>
    /// <param name="show">Called per request with an acknowledgement that unblocks the requester.</param>
    public static void ListenForShowRequests(Action<Action> show) {
        EventWaitHandle request = new(false, EventResetMode.AutoReset, ShowEventName);
        EventWaitHandle shown = new(false, EventResetMode.AutoReset, ShownEventName);
        // With executeOnlyOnce false and a -1 timeout, the wait re-arms after every signal for the
        // life of the process. AutoReset means each Set wakes it once.
        ThreadPool.RegisterWaitForSingleObject(request, (_, _) => show(() => shown.Set()), null, -1, false);
    }

    private static bool ShowRunningLauncher() {
        if (!EventWaitHandle.TryOpenExisting(ShowEventName, out EventWaitHandle? request)) return false;
        using (request)
        using (EventWaitHandle shown = new(false, EventResetMode.AutoReset, ShownEventName)) {
            // Reset clears a leftover acknowledgement from an earlier request, so only an answer
            // to this Set counts.
            shown.Reset();
            request.Set();
            return shown.WaitOne(ResponseTimeout);
        }
    }

    private static DateTime StartedAt(Process process) {
        try {
            return process.StartTime;
        } catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) {
            // This age is zero, which keeps the process inside the grace period, so it is not
            // killed.
            return DateTime.Now; // Exited between enumeration and query; treated as brand new.
        }
    }

    /// <summary>Whether any process with that name is running right now.</summary>
    private static bool IsRunning(string processName) {
        // Only the count is used, so each returned Process is disposed at once.
        Process[] instances = Process.GetProcessesByName(processName);
        foreach (Process process in instances) process.Dispose();
        return instances.Length > 0;
    }
}
