using System;
using System.IO;
using FolderLocker.Compat;

namespace FolderLocker.App;

/// <summary>
/// Diagnostic lines in %LOCALAPPDATA%\FolderLocker\startup.log, rolled to startup.1.log above
/// 128 KiB like hello.log. Never throws.
/// </summary>
public static class StartupTrace
{
    public static void Log(string stage, string detail) => Log(stage + "\t" + detail);

    public static void Log(string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderLocker");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "startup.log");
            var info = new FileInfo(path);
            if (info.Exists && info.Length > 128 * 1024)
            {
                try { FileEx.Move(path, Path.Combine(dir, "startup.1.log"), overwrite: true); } catch { }
            }

            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never affect the program.
        }
    }
}
