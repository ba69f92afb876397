namespace GarleNo.Launcher.Core.Patching;

public static class PatchPath
{
    /// <summary>
    /// The full path of a manifest path (backslashes) under the game folder. A path that leaves
    /// the folder is refused.
    /// </summary>
    /// <exception cref="InvalidDataException">The path is rooted or climbs out of the game folder.</exception>
    public static string ResolveUnderGameDirectory(string gameDirectory, string relativePath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory));
        var relative = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // A drive root (D:\, /) keeps its separator.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (Path.IsPathRooted(relative) || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The manifest path {relativePath} leaves the game folder.");
        return full;
    }

    /// <summary>The same file gives the same key whichever manifest names it, in whatever case.</summary>
    public static string Key(string gameDirectory, string relativePath) =>
        ResolveUnderGameDirectory(gameDirectory, relativePath).ToUpperInvariant();
}
