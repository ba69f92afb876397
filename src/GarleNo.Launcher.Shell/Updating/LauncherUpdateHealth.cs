/*
 * Links an update worker and the launcher it starts through a named manual-reset event.
 * CreateWaitHandle makes a new event whose name is a fixed Local\ prefix plus a random GUID. That
 * name goes on the started launcher's command line after the health switch. SignalStartupHealthy
 * in that launcher reads the name back and sets the event. ShouldSkipUpdateCheck returns true when
 * the skip switch is present or when a well-formed health argument is present.
 */
namespace GarleNo.Launcher.Shell.Updating;

/// <summary>
/// Private startup health channel between an update worker and a launcher it starts.
/// </summary>
public static class LauncherUpdateHealth
{
    internal const string StartupHealthSwitch = "--update-health";
    internal const string SkipUpdateSwitch = "--skip-update-once";
    private const string EventPrefix = @"Local\GarleNo.Launcher.UpdateHealth.";

    /// <summary>Signals the waiting updater from a healthy launcher.</summary>
    public static bool SignalStartupHealthy()
    {
        return SignalStartupHealthy(Environment.GetCommandLineArgs());
    }

    internal static bool ShouldSkipUpdateCheck()
    {
        return ShouldSkipUpdateCheck(Environment.GetCommandLineArgs());
    }

    internal static bool ShouldSkipUpdateCheck(string[] args)
    {
        // A launcher started under health watch also skips its update check. For example,
        // arguments "--update-health" followed by the prefix and a valid 32-digit GUID return true
        // even without the skip switch.
        return args.Any(argument => argument.Equals(SkipUpdateSwitch, StringComparison.Ordinal)) ||
            TryGetEventName(args, out _);
    }

    internal static bool SignalStartupHealthy(string[] args)
    {
        // Without a valid switch-and-name pair nothing is opened, so an ordinary start returns
        // false.
        if (!TryGetEventName(args, out var eventName))
            return false;

        try
        {
            // OpenExisting never creates the event. Setting it only succeeds while some process
            // still holds a handle to that name.
            using var startupHealth = EventWaitHandle.OpenExisting(eventName);
            return startupHealth.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // Direct launches and duplicate/stale launchers are ordinary.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // Denied access is reported as false, the same as a missing event, so startup
            // continues instead of throwing.
            return false;
        }
    }

    internal static EventWaitHandle CreateWaitHandle(out string eventName)
    {
        // Up to three names are tried. Each attempt uses a fresh GUID, and createdNew being false
        // means the name already existed.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            eventName = EventPrefix + Guid.NewGuid().ToString("N");
            var handle = new EventWaitHandle(
                false, EventResetMode.ManualReset, eventName, out var createdNew);
            if (createdNew)
                return handle;
            // A handle to an event that was already there is closed rather than returned, so the
            // caller only ever waits on an event it created itself.
            handle.Dispose();
        }

        // Reached only after three name collisions in a row.
        throw new IOException("Could not create a unique launcher startup health event.");
    }

    private static bool TryGetEventName(string[] args, out string eventName)
    {
        // The bound index + 1 < args.Length means the switch must be followed by a value. With
        // ["app", "--update-health"] the loop never looks at the trailing switch, and the method
        // returns false.
        for (var index = 0; index + 1 < args.Length; index++)
        {
            if (!args[index].Equals(StartupHealthSwitch, StringComparison.Ordinal))
                continue;

            var candidate = args[index + 1];
            // The value must be the prefix followed by exactly 32 hex digits, which is what
            // ToString("N") produces. A malformed value after the first matching switch stops the
            // search, so later occurrences of the switch are never used.
            if (!candidate.StartsWith(EventPrefix, StringComparison.Ordinal) ||
                !Guid.TryParseExact(
                    candidate[EventPrefix.Length..], "N", out _))
            {
                break;
            }

            eventName = candidate;
            return true;
        }

        // Callers must rely on the return value. On failure the name is an empty string, not null.
        eventName = string.Empty;
        return false;
    }
}
