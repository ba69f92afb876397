namespace GarleNo.Launcher.Core;

public static class LanguageTable
{
    public const string English = "en-GB";

    /// <summary>The entry for a launcher language, English when there is none (a null language included).</summary>
    public static T For<T>(IReadOnlyDictionary<string, T> table, string? language) =>
        language is not null && table.TryGetValue(language, out var entry) ? entry : table[English];
}
