using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using FolderLocker.App.Licensing;
using FolderLocker.App.Localization;
using FolderLocker.Compat;
using FolderLocker.Core;
using FolderLocker.Core.Licensing;

namespace FolderLocker.App;

/// <summary>
/// Startup: native library probing path, UI language and vault root, the lock service and the
/// licence, then the window the command line asks for (the Explorer menu passes --lock, --hide or
/// a .flock stub; no argument opens the main window).
/// </summary>
public partial class App : Application
{
    private static Window? _mainWindow;

    public static LockService Service { get; private set; } = null!;

    public static LicenseManager License { get; private set; } = null!;

    /// <summary>The window whose handle owns the Store's dialogs.</summary>
    public static void TrackMainWindow(Window window) => _mainWindow = window;

    public static Task RefreshLicenseAsync() => License.RefreshAsync();

    /// <summary>
    /// A FolderLockerException becomes its localized text formatted with its arguments (the
    /// unformatted text when they don't fit); any other exception its message.
    /// </summary>
    public static string Describe(Exception ex)
    {
        if (ex is not FolderLockerException fl) return ex.Message;
        var text = Loc.T(fl.Key);
        try { return string.Format(CultureInfo.CurrentUICulture, text, fl.Args); }
        catch (FormatException) { return text; }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        StartupTrace.Log("startup", string.Join(" ", e.Args));
        // Must run before anything loads native libraries.
        NativeBootstrap.AddLibDirectory();
        AppSettings.Current.UiLanguage = LocalizationManager.ApplyStartup();
        // Metadata can be overridden only once per type, before the first window loads.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag)));
        VaultService.PreferredRoot = string.IsNullOrWhiteSpace(AppSettings.Current.VaultRoot)
            ? null
            : AppSettings.Current.VaultRoot;
        base.OnStartup(e);

        Service = new LockService();
        License = new LicenseManager(ShellIntegration.IsPackaged
            ? new StoreLicenseProvider(() => _mainWindow == null ? 0 : new WindowInteropHelper(_mainWindow).Handle)
            : new PortableLicenseProvider());
        // Not awaited: the window opens on the cached mode and follows Changed.
        _ = License.RefreshAsync();

        var window = e.Args switch
        {
            ["--lock", var folder, ..] => new LockWindow(folder),
            ["--hide", var folder, ..] => new LockWindow(folder, stealth: true),
            [var stub, ..] when stub.EndsWith(LockService.StubExtension, StringComparison.OrdinalIgnoreCase)
                => OpenStub(stub),
            _ => new MainWindow(),
        };
        // A window opened from the menu is the only one, so closing it ends the program.
        if (window == null) Shutdown();
        else
        {
            TrackMainWindow(window);
            window.Show();
        }
    }

    /// <summary>The unlock window for a stub's folder, or null after saying the stub names none.</summary>
    private static Window? OpenStub(string stubPath)
    {
        var entry = Service.TryRecoverFromStub(stubPath);
        if (entry != null) return new UnlockWindow(entry);
        MessageBox.Show(Loc.Format("MsgStubUnknownFormat", stubPath), Loc.T("ErrorTitle"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return null;
    }
}
