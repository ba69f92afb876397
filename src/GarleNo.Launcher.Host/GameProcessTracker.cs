namespace GarleNo.Launcher.Host;

using System.Collections.Concurrent;
using System.Diagnostics;
using GarleNo.Launcher.Infrastructure;

/// <summary>
/// Per-account registry of running game processes. An entry exists from
/// <see cref="TryRegister"/> until the process exits, so an account already present here
/// must not be launched again.
/// </summary>
public sealed class GameProcessTracker
{
    private readonly ConcurrentDictionary<long, Process> _running = new();
    private readonly Func<int, bool> _hasGameWindow;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _windowGoneFor;

    public GameProcessTracker() : this(GameProcesses.HasGameWindow, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3))
    {
    }

    public GameProcessTracker(Func<int, bool> hasGameWindow, TimeSpan pollInterval, TimeSpan windowGoneFor)
    {
        _hasGameWindow = hasGameWindow;
        _pollInterval = pollInterval;
        _windowGoneFor = windowGoneFor;
    }

    /// <summary>Raised when an account's running state flips. Argument is whether it's running.</summary>
    public event Action<long, bool>? StateChanged;

    /// <summary>
    /// Whether <paramref name="accountId"/>'s game is currently running, as decided by the
    /// tracked process itself.
    /// </summary>
    public bool IsRunning(long accountId) =>
        _running.TryGetValue(accountId, out var process) && !process.HasExited;

    /// <summary>
    /// Tracks a launched game process, taking ownership of it (disposed when tracking ends).
    /// False when the account already has one running.
    /// </summary>
    public bool TryRegister(long accountId, Process process)
    {
        // TryAdd is atomic, so only one concurrent registration per account wins; on false the
        // caller still owns the process, which is left untouched.
        if (!_running.TryAdd(accountId, process))
        {
            return false;
        }

        var ended = false;
        var gate = new Lock();
        void EndTracking()
        {
            // Both the Exited handler and the window watcher call this; the gate makes removal and
            // the false notification happen exactly once, and keeps them after the true one.
            lock (gate)
            {
                if (!ended)
                {
                    ended = true;
                    _running.TryRemove(accountId, out _);
                    StateChanged?.Invoke(accountId, false);
                }
            }
        }

        process.EnableRaisingEvents = true;
        // Subscribing before the HasExited check means an exit at any moment is caught by the
        // check, the event or both.
        process.Exited += (_, _) => EndTracking();

        // A launch that failed instantly would otherwise hold its account forever: nothing
        // else reports the exit of a process we haven't connected to yet.
        if (process.HasExited)
        {
            EndTracking();
            // The watcher is not started on this path, so the process is disposed here.
            process.Dispose();
            return true;
        }

        // An exit between the check and here has already said false; true is not said after it.
        lock (gate)
        {
            if (!ended)
            {
                StateChanged?.Invoke(accountId, true);
            }
        }
        _ = WatchWindowAsync(process, EndTracking);
        return true;
    }

    /// <summary>
    /// Ends tracking once the game's window has been gone for a sustained stretch after it
    /// once appeared, or once the process exits.
    /// </summary>
    private async Task WatchWindowAsync(Process process, Action end)
    {
        var hadWindow = false;
        var goneFor = TimeSpan.Zero;
        try
        {
            while (!process.HasExited)
            {
                await Task.Delay(_pollInterval);
                if (_hasGameWindow(process.Id))
                {
                    hadWindow = true;
                    goneFor = TimeSpan.Zero;
                }
                else if (hadWindow && (goneFor += _pollInterval) >= _windowGoneFor)
                {
                    // Closed via the in-game X: frees the account now instead of once the
                    // process finally exits.
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Process went away under us.
        }

        end();
        process.Dispose();
    }
}
