/*
 * Gives each test its own temporary directory, with helpers for building paths and writing files
 * inside it, and removes the directory on dispose.
 */
namespace GarleNo.Launcher.Tests;

/// <summary>A folder of its own for one test, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("garleno-test-").FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string Write(string relative, byte[] bytes)
    {
        var path = Path(relative);
        // Creates any missing parent folders, so nested relative paths like "a/b/c.bin" can be
        // written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose()
    {
        // An IOException during cleanup is ignored so the test does not fail; other exceptions
        // still propagate.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
