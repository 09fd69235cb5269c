/*
 * Chooses, applies and persists the UI language. At startup the saved setting wins when it names a
 * valid culture; otherwise the system UI culture is mapped onto the supported list, falling back
 * to English. Switch sets the culture before saving and then asks LocalizationSource to refresh,
 * so live bindings re-read strings in the new language. Available is the supported list, sorted
 * into a fixed display order.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FolderLocker.App.Localization;

public static class LocalizationManager
{
    public const string DefaultCode = "en";

    /// <summary>
    /// Codes missing here sort last, and OrderBy is stable, so ties keep declaration order; for
    /// example "id" is declared first but has index 4, so it lists fifth.
    /// </summary>
    private static readonly string[] PreferredOrder =
        { "en", "fr", "de", "hi", "id", "it", "zh-Hans", "zh-Hant", "ja", "ko", "pt-BR", "ru", "es", "tr", "ur", "vi" };

    public static readonly IReadOnlyList<LanguageInfo> Available =
        new LanguageInfo[]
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
            new("vi", "Vietnamese", "Tiếng Việt")
        }
            .OrderBy(Order)
            .ToArray();

    private static int Order(LanguageInfo language)
    {
        var index = System.Array.IndexOf(PreferredOrder, language.Code);
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>
    /// Reads the saved setting rather than the active culture, so it can differ after a startup
    /// that fell back to the system language.
    /// </summary>
    public static string CurrentCode => AppSettings.Current.UiLanguage;

    public static bool IsRightToLeft => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

    public static string ApplyStartup()
    {
        var saved = AppSettings.Current.UiLanguage;
        if (!string.IsNullOrWhiteSpace(saved) && TrySetCulture(saved))
            return saved;

        // Reached when nothing is saved or the saved code fails; CurrentUICulture is still the
        // system one here because a failed TrySetCulture changes nothing, and the matched code is
        // applied but not saved.
        var matched = MatchSystemLanguage();
        TrySetCulture(matched);
        return matched;
    }

    private static string MatchSystemLanguage()
    {
        var system = CultureInfo.CurrentUICulture;
        var name = system.Name;

        // Traditional Chinese is detected by script or region, so "zh-TW" or "zh-Hant-HK" both
        // give zh-Hant.
        if (name.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase) &&
            (name.IndexOf("Hant", System.StringComparison.OrdinalIgnoreCase) >= 0
             || name.EndsWith("-TW", System.StringComparison.OrdinalIgnoreCase)
             || name.EndsWith("-HK", System.StringComparison.OrdinalIgnoreCase)
             || name.EndsWith("-MO", System.StringComparison.OrdinalIgnoreCase)))
        {
            return "zh-Hant";
        }

        var exact = Available.FirstOrDefault(l =>
            string.Equals(l.Code, name, System.StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact.Code;

        // Language-family match: "pt-PT" gives pt-BR, and "zh-CN" gives zh-Hans as the first "zh"
        // entry in sorted order; anything unmatched, such as "nl-NL", gives English.
        var two = system.TwoLetterISOLanguageName;
        var family = Available.FirstOrDefault(l =>
            string.Equals(l.Code.Split('-')[0], two, System.StringComparison.OrdinalIgnoreCase));
        return family?.Code ?? DefaultCode;
    }

    /// Switches the UI language, persists the choice, and refreshes bindings.
    /// Returns false when the code is not a supported culture.
    public static bool Switch(string code)
    {
        // The culture is set before saving, so an unrecognised code is never persisted, and before
        // Refresh, so bindings re-read in the new language.
        if (!TrySetCulture(code)) return false;
        AppSettings.Current.UiLanguage = code;
        AppSettings.Save();
        LocalizationSource.Instance.Refresh();
        return true;
    }

    private static bool TrySetCulture(string code)
    {
        try
        {
            var culture = new CultureInfo(code);
            // The default covers threads that never set a UI culture of their own; the next line
            // updates the calling thread.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
            return true;
        }
        catch (CultureNotFoundException)
        {
            // CurrentUICulture stays on the fallback.
            return false;
        }
    }
}

/// One row of the language switcher.
public sealed record LanguageInfo(string Code, string EnglishName, string NativeName)
{
    /// English name first, with the native name as a qualifier — so every
    /// language is recognisable regardless of the active UI language.
    public string DisplayName =>
        string.Equals(EnglishName, NativeName, System.StringComparison.Ordinal)
            ? EnglishName
            : $"{EnglishName} · {NativeName}";
}
