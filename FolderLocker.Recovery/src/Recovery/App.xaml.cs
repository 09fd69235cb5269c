using System.Windows;
using System.Windows.Markup;
using FolderLocker.App;
using FolderLocker.App.Localization;
using FolderLocker.Compat;

namespace FolderLocker.Recovery;

/// <summary>
/// Startup glue: native library probing path, UI language, then the
/// recovery window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Must run before anything loads native libraries.
        NativeBootstrap.AddLibDirectory();
        // Writes back the effective code so CurrentCode reports the language actually applied, not
        // an empty follow-system value.
        AppSettings.Current.UiLanguage = LocalizationManager.ApplyStartup();
        // Set the ambient xml:lang once so every element resolves to the UI culture.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(
                System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag)));
        // The language metadata override must precede base.OnStartup, which loads the StartupUri
        // window; metadata can be overridden only once per type.
        base.OnStartup(e);
    }
}
