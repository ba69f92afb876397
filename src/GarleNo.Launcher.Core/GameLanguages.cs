namespace GarleNo.Launcher.Core;

public static class GameLanguages
{
    /// <summary>
    /// The launcher language as the platform's play-token call takes it: the language subtag in
    /// lower case ("en-GB" gives "en"), English when none is set.
    /// </summary>
    public static string AccountLanguage(string? launcherLanguage) =>
        string.IsNullOrWhiteSpace(launcherLanguage) ? "en" : launcherLanguage.Split('-')[0].Trim().ToLowerInvariant();
}
