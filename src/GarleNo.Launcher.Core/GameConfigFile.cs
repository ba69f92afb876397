/*
 * Maps the game's settings file to a GameConfigDto and back: Load reads integer-valued lines into
 * a case-insensitive map and falls back to defaults, while Save drops the lines of known settings
 * and appends their new values after everything else.
 */
using GarleNo.Launcher.Protocol;

namespace GarleNo.Launcher.Core;

/// <summary>
/// The Game Settings form as <c>Config.dat</c> in the game folder: one <c>Name value</c> line per
/// setting. Lines it does not know are kept as they are.
/// </summary>
public static class GameConfigFile
{
    public const string FileName = "Config.dat";

    /// <summary>The settings, null when the game folder has no Config.dat.</summary>
    public static GameConfigDto? Load(string gameDirectory)
    {
        var path = Path.Combine(gameDirectory, FileName);
        if (!File.Exists(path)) return null;
        // Each line is split only at its first space and trimmed, so "Fps  120" gives Fps and 120;
        // lines with no space or a non-integer value are dropped, and a name given twice keeps its
        // last value.
        var values = File.ReadLines(path)
            .Select(line => line.Split(' ', 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && int.TryParse(parts[1], out _))
            .GroupBy(parts => parts[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => int.Parse(group.Last()[1]), StringComparer.OrdinalIgnoreCase);
        int Value(string name, int fallback) => values.GetValueOrDefault(name, fallback);
        // A missing setting falls back to windowed, resolution 0, OpenGl off, 60 fps and the rest
        // on; any value but 1 reads as false.
        return new GameConfigDto(Value("FullScreen", 0) == 1, Value("Resolution", 0), Value("TrueColor", 1) == 1, Value("Effects", 1) == 1,
            Value("Music", 1) == 1, Value("Sound3D", 1) == 1, Value("OpenGl", 0) == 1, Value("Fps", 60));
    }

    public static void Save(string gameDirectory, GameConfigDto settings)
    {
        var path = Path.Combine(gameDirectory, FileName);
        var lines = new Dictionary<string, int>
        {
            ["FullScreen"] = settings.FullScreen ? 1 : 0,
            ["Resolution"] = settings.Resolution,
            ["TrueColor"] = settings.TrueColor ? 1 : 0,
            ["Effects"] = settings.Effects ? 1 : 0,
            ["Music"] = settings.Music ? 1 : 0,
            ["Sound3D"] = settings.Sound3D ? 1 : 0,
            ["OpenGl"] = settings.OpenGl ? 1 : 0,
            ["Fps"] = settings.Fps,
        };
        // Known names are matched case-sensitively here, so a line such as "fps 30" is kept, but
        // it still loses on Load because the new values come after it and Load keeps the last.
        var kept = File.Exists(path)
            ? File.ReadLines(path).Where(line => !lines.ContainsKey(line.Split(' ', 2)[0].Trim())).ToList()
            : [];
        Directory.CreateDirectory(gameDirectory);
        File.WriteAllLines(path, kept.Concat(lines.Select(pair => $"{pair.Key} {pair.Value}")));
    }
}
