/*
 * Each constant is a fixed message name, kept in one place so code that sends a message and code
 * that matches it use the same text.
 */
namespace GarleNo.Launcher.Shell;

internal static class PageMessages
{
    public const string WindowFocus = "window-focus";
    public const string ToggleMute = "toggle-mute";
    public const string ConfirmClose = "confirm-close";
    public const string WindowShown = "window-shown";
    public const string WindowHidden = "window-hidden";
    public const string FolderPicked = "folder-picked";
    /// <summary>
    /// Two naming styles appear: colon-separated names such as window:minimize or game:ready, and
    /// hyphenated names such as window-focus. Any comparison has to use the exact string.
    /// </summary>
    public const string WindowMinimize = "window:minimize";
    public const string WindowMaximize = "window:maximize";
    public const string WindowClose = "window:close";
    public const string WindowCloseConfirmed = "window:close-confirmed";
    public const string WindowDrag = "window:drag";
    public const string Music = "music";
    public const string PickFolder = "pick-folder";
    public const string Season = "season";
    public const string OpenGameFolder = "open-game-folder";
    public const string GameReady = "game:ready";
}
