using FolderLocker.Core;

namespace FolderLocker.App;

/// <summary>
/// Diagnostic lines in %LOCALAPPDATA%\FolderLocker\startup.log, rolled like hello.log. Never throws.
/// </summary>
public static class StartupTrace
{
    public static void Log(string stage, string detail) => Log(stage + "\t" + detail);

    public static void Log(string message) => DiagnosticLog.Append("startup", message);
}
