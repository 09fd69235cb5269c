using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FolderLocker.Compat;

/// <summary>Lets the native helper DLLs load from the per-architecture folder beside the program.</summary>
public static class NativeBootstrap
{
    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string path);

    /// <summary>
    /// Puts e.g. "x64" or "arm64" beside the program on the DLL search path when that folder
    /// exists; failures are ignored, so the default search path stays in force.
    /// </summary>
    public static void AddLibDirectory()
    {
        try
        {
            var arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
            var dir = Path.Combine(AppContext.BaseDirectory, arch);
            if (Directory.Exists(dir)) SetDllDirectory(dir);
        }
        catch
        {
        }
    }
}
