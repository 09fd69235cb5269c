using System.IO;

namespace FolderLocker.Compat;

/// <summary>File operations whose form differs between target frameworks.</summary>
public static class FileEx
{
    /// <summary>Moves a file, replacing the destination when <paramref name="overwrite"/> is set.</summary>
    public static void Move(string source, string destination, bool overwrite)
        => File.Move(source, destination, overwrite);
}
