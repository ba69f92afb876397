namespace GarleNo.Launcher.Core.Abstractions;

public interface ILocalSettings
{
    /// <summary>
    /// Null until a game client path has been set.
    /// </summary>
    string? GameClientPath { get; }
    void SetGameClientPath(string path);

    // UI language (two-letter code, e.g. "en"/"de"/"fr"/"it"). Device-local
    // preference, separate from per-account gameplay Language.
    string? Language { get; }
    void SetLanguage(string language);
}
