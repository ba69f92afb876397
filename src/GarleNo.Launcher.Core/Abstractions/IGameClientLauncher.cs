/*
 * Launches the game client with a play token, yielding its Process.
 */
using System.Diagnostics;

namespace GarleNo.Launcher.Core.Abstractions;

public interface IGameClientLauncher
{
    Task<Process> LaunchAsync(string playToken, string accountName, CancellationToken cancellationToken);
}
