namespace FolderLocker.App;

/// <summary>Fixed facts about the program.</summary>
public static class AppInfo
{
    /// <summary>The home page, beside the licence service's host.</summary>
    public const string HomePage = "https://folderlocker.example/";
}
