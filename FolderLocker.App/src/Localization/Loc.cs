/*
 * Resolves localized UI strings for the active UI culture and formats them with culture-aware
 * placeholders.
 */
using System.Globalization;
using System.Resources;

namespace FolderLocker.App.Localization;

public static class Loc
{
    private static readonly ResourceManager Manager =
        new("FolderLocker.App.Resources.Strings", typeof(Loc).Assembly);

    /// <summary>
    /// Missing resources return the key itself, so gaps show as visible keys rather than failing.
    /// </summary>
    public static string T(string key) =>
        Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentUICulture, T(key), args);
}
