using System;
using System.IO;
using FolderLocker.Compat;

namespace FolderLocker.Core;

/// <summary>
/// Diagnostic lines in %LOCALAPPDATA%\FolderLocker\&lt;name&gt;.log (hello.log, startup.log).
/// Never throws.
/// </summary>
public static class DiagnosticLog
{
    public static void Append(string name, string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderLocker");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name + ".log");

            // Keep the last roll of the log instead of growing without bound.
            var info = new FileInfo(path);
            // Above 128 KiB the log rolls to <name>.1.log, replacing the older roll, so at most two
            // files are ever kept.
            if (info.Exists && info.Length > 128 * 1024)
            {
                try { FileEx.Move(path, Path.Combine(dir, name + ".1.log"), overwrite: true); } catch { }
            }

            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never affect protection or the program.
        }
    }
}
