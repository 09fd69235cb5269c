using System.Globalization;
using System.Resources;

namespace FolderLocker.App.Localization;

/// <summary>
/// Direct lookups against the app .resx (same resource the XAML bindings use).
/// Reads <see cref="CultureInfo.CurrentUICulture"/> at call time — no caching,
/// so language switches apply.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Base name must match the embedded resource of this assembly; a mismatch makes every lookup
    /// return the key itself.
    /// </summary>
    private static readonly ResourceManager Manager =
        new("FolderLocker.App.Resources.Strings", typeof(Loc).Assembly);

    /// <summary>Localized string for <paramref name="key"/>; falls back to the key.</summary>
    public static string T(string key) =>
        Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>Localized string formatted with arguments (e.g. {0}).</summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentUICulture, T(key), args);
}
