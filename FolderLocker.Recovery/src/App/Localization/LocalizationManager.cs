/*
 * Chooses and applies the UI language. At startup the saved setting wins if it names a valid
 * culture; otherwise the system UI culture is matched against the supported list, falling back to
 * English. Switch sets the culture, saves it to AppSettings and then refreshes LocalizationSource
 * so live bindings re-read their strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FolderLocker.App.Localization;

public sealed record LanguageInfo(string Code, string EnglishName, string NativeName)
{
    // English name first, native name second — keeps the list scannable
    // for users who don't read the other script.
    public string DisplayName => EnglishName.Equals(NativeName, StringComparison.Ordinal)
        ? EnglishName
        : $"{EnglishName} · {NativeName}";
}

/// <summary>
/// Applies the UI language. Strings are pulled through Loc.T / LocalizationSource,
/// and a language switch raises a change notification so every open window re-reads.
/// </summary>
public static class LocalizationManager
{
    public const string DefaultCode = "en";
    private static readonly string[] PreferredOrder =
        ["en", "fr", "de", "hi", "id", "it", "zh-Hans", "zh-Hant", "ja", "ko", "pt-BR", "ru", "es", "tr", "ur", "vi"];

    /// <summary>
    /// Sorted by each code's position in PreferredOrder; a code missing from that list gets
    /// int.MaxValue and sorts after all listed ones.
    /// </summary>
    public static readonly IReadOnlyList<LanguageInfo> Available = new LanguageInfo[]
    {
        new("id", "Indonesian", "Bahasa Indonesia"),
        new("zh-Hans", "Chinese (Simplified)", "简体中文"),
        new("zh-Hant", "Chinese (Traditional)", "繁體中文"),
        new("en", "English", "English"),
        new("fr", "French", "Français"),
        new("de", "German", "Deutsch"),
        new("hi", "Hindi", "हिन्दी"),
        new("it", "Italian", "Italiano"),
        new("ja", "Japanese", "日本語"),
        new("ko", "Korean", "한국어"),
        new("pt-BR", "Portuguese", "Português (Brasil)"),
        new("ru", "Russian", "Русский"),
        new("es", "Spanish", "Español"),
        new("tr", "Turkish", "Türkçe"),
        new("ur", "Urdu", "اردو"),
        new("vi", "Vietnamese", "Tiếng Việt"),
    }.OrderBy(l =>
    {
        var index = Array.IndexOf(PreferredOrder, l.Code);
        return index < 0 ? int.MaxValue : index;
    }).ToArray();

    public static string CurrentCode => AppSettings.Current.UiLanguage;
    public static bool IsRightToLeft => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

    public static string ApplyStartup()
    {
        var configured = AppSettings.Current.UiLanguage;
        // A blank setting or an unknown culture name falls through to system matching. The result
        // is returned but not saved here.
        if (!string.IsNullOrWhiteSpace(configured) && TrySetCulture(configured))
            return configured;
        var matched = MatchSystemLanguage();
        TrySetCulture(matched);
        return matched;
    }

    private static string MatchSystemLanguage()
    {
        var culture = CultureInfo.CurrentUICulture;
        var name = culture.Name;

        // Traditional Chinese is recognised by script or region. For example "zh-TW" or
        // "zh-Hant-HK" gives "zh-Hant", while "zh-CN" falls through.
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) &&
            (name.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0 ||
             name.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
             name.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
             name.EndsWith("-MO", StringComparison.OrdinalIgnoreCase)))
            return "zh-Hant";

        // Exact name match, e.g. "pt-BR" or "ja".
        var exact = Available.FirstOrDefault(l => string.Equals(l.Code, name, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact.Code;

        // Fall back to a match on the language part only.
        var two = culture.TwoLetterISOLanguageName;
        // Language-only match takes the first hit in sorted order. "de-AT" gives "de", "pt-PT"
        // gives "pt-BR", and "zh-CN" gives "zh-Hans", which sorts before "zh-Hant". An unsupported
        // language such as "sv-SE" gives "en".
        return Available.FirstOrDefault(l => string.Equals(l.Code.Split('-')[0], two, StringComparison.OrdinalIgnoreCase))?.Code
            ?? DefaultCode;
    }

    public static bool Switch(string code)
    {
        // An unknown code returns false with the culture and settings untouched.
        if (!TrySetCulture(code)) return false;
        AppSettings.Current.UiLanguage = code;
        AppSettings.Save();
        // Runs after the culture is set, so the refreshed bindings resolve in the new language.
        LocalizationSource.Instance.Refresh();
        return true;
    }

    private static bool TrySetCulture(string code)
    {
        try
        {
            var culture = new CultureInfo(code);
            // The default covers threads created later, and CurrentUICulture covers the calling
            // thread.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }
}
