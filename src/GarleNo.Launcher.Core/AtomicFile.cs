namespace GarleNo.Launcher.Core;

public static class AtomicFile
{
    /// <summary>Replaces the file whole: the bytes go to a temporary file that is then moved over it.</summary>
    public static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, overwrite: true);
    }
}
