using System.Diagnostics;
using GarleNo.Launcher.Core;

namespace GarleNo.Launcher.Infrastructure;

/// <summary>The game clients running from a game folder.</summary>
public static class GameProcesses
{
    /// <summary>Whether the process shows a main window; false once it is gone.</summary>
    public static bool HasGameWindow(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.MainWindowHandle != IntPtr.Zero;
        }
        catch (Exception ex) when (ex is ArgumentException || ex.IsProcessGone())
        {
            return false;
        }
    }

    public static bool IsRunning(string gameDirectory, string exe)
    {
        var clients = Find(gameDirectory, exe);
        foreach (var client in clients)
            client.Dispose();
        return clients.Count > 0;
    }

    /// <summary>
    /// Clients of that exe whose image lies in the game folder. The caller disposes them.
    /// </summary>
    public static IReadOnlyList<Process> Find(string gameDirectory, string exe)
    {
        var expected = Path.GetFullPath(Path.Combine(gameDirectory, exe));
        var found = new List<Process>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            try
            {
                if (string.Equals(process.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(process);
                    continue;
                }
            }
            catch (Exception ex) when (ex.IsProcessGone() || ex is NotSupportedException)
            {
            }
            process.Dispose();
        }
        return found;
    }

    /// <summary>Id and start time of each client, so a reused id is never taken for one of them.</summary>
    public static IReadOnlyList<(int Id, DateTime StartedAt)> Identities(IReadOnlyList<Process> processes)
    {
        var identities = new List<(int, DateTime)>();
        foreach (var process in processes)
        {
            try { identities.Add((process.Id, process.StartTime)); }
            catch (Exception ex) when (ex.IsProcessGone()) { }
        }
        return identities;
    }

    /// <summary>The clients of <see cref="Identities"/> that still run; the caller disposes them.</summary>
    public static IReadOnlyList<Process> Reopen(IReadOnlyList<(int Id, DateTime StartedAt)> identities)
    {
        var found = new List<Process>();
        foreach (var (id, startedAt) in identities)
        {
            try
            {
                var process = Process.GetProcessById(id);
                if (!process.HasExited && process.StartTime == startedAt)
                {
                    found.Add(process);
                    continue;
                }
                process.Dispose();
            }
            catch (Exception ex) when (ex is ArgumentException || ex.IsProcessGone())
            {
            }
        }
        return found;
    }

    /// <summary>Ends every client of the game folder with its child processes.</summary>
    public static void Kill(string gameDirectory, string exe)
    {
        foreach (var client in Find(gameDirectory, exe))
        {
            using (client)
            {
                try { client.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex.IsProcessGone()) { }
            }
        }
    }
}
