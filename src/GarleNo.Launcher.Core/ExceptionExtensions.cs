using System.ComponentModel;

namespace GarleNo.Launcher.Core;

public static class ExceptionExtensions
{
    /// <summary>A file or folder that could not be read or written.</summary>
    public static bool IsFileAccessError(this Exception exception) =>
        exception is IOException or UnauthorizedAccessException;

    /// <summary>A process that exited, or whose handle can no longer be read, while it was used.</summary>
    public static bool IsProcessGone(this Exception exception) =>
        exception is InvalidOperationException or Win32Exception;
}
