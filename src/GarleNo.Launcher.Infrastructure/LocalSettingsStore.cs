using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;

namespace GarleNo.Launcher.Infrastructure;

/// <summary>
/// The launcher's device-local settings in a small JSON file. Every read goes to the file, so the
/// shell's short-lived copies and the host's see the same values.
/// </summary>
public sealed class LocalSettingsStore : ILocalSettings
{
    readonly string _path;

    public LocalSettingsStore(string? path = null)
    {
        _path = path ?? LauncherPaths.Settings;
    }

    public string? GameClientPath => Read().GameClientPath;

    public string? Language => Read().Language;

    public void SetGameClientPath(string path) => Write(Read() with { GameClientPath = path });

    public void SetLanguage(string language) => Write(Read() with { Language = language });

    /// <summary>A missing or unreadable file reads as no settings.</summary>
    Stored Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(_path)) ?? new Stored(null, null);
        }
        catch (Exception ex) when (ex is JsonException || ex.IsFileAccessError())
        {
            return new Stored(null, null);
        }
    }

    void Write(Stored settings) => AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(settings));

    sealed record Stored(string? GameClientPath, string? Language);
}
