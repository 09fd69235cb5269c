using System;
using System.Runtime.InteropServices;
using FolderLocker.App.Licensing;
using FolderLocker.App.Localization;
using FolderLocker.Core;
using Microsoft.Win32;

namespace FolderLocker.App;

/// <summary>
/// The Explorer integration of the unpackaged build, under HKCU\Software\Classes: "lock" and
/// "hide" on folders, and .flock stubs opening in this program. A Store package brings its own.
/// </summary>
public static class ShellIntegration
{
    private const string Classes = @"Software\Classes\";
    private const string ProgId = "FolderLocker.LockedFolder";
    private const string LockVerb = @"Directory\shell\FolderLocker.lock";
    private const string HideVerb = @"Directory\shell\FolderLocker.hide";
    private const int ShcneAssocChanged = 0x08000000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    public static bool IsPackaged => StoreLicenseProvider.IsPackaged;

    /// <summary>Writes (or relabels, after a language switch) the menu and the .flock association.</summary>
    public static void RegisterAll()
    {
        var exe = "\"" + Environment.ProcessPath + "\"";
        WriteVerb(LockVerb, Loc.T("MenuLock"), exe + " --lock \"%1\"", exe);
        WriteVerb(HideVerb, Loc.T("MenuHide"), exe + " --hide \"%1\"", exe);
        using (var ext = Registry.CurrentUser.CreateSubKey(Classes + LockService.StubExtension))
            ext.SetValue(null, ProgId);
        using (var open = Registry.CurrentUser.CreateSubKey(Classes + ProgId + @"\shell\open\command"))
            open.SetValue(null, exe + " \"%1\"");
        IconService.ApplyToShell();
        NotifyAssociationChanged();
    }

    /// <summary>Removes what RegisterAll wrote.</summary>
    public static void UnregisterAll()
    {
        foreach (var key in new[] { LockVerb, HideVerb, LockService.StubExtension, ProgId })
            Registry.CurrentUser.DeleteSubKeyTree(Classes + key, throwOnMissingSubKey: false);
        NotifyAssociationChanged();
    }

    /// <summary>Tells Explorer that associations and their icons changed.</summary>
    public static void NotifyAssociationChanged() => SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);

    private static void WriteVerb(string verb, string label, string command, string icon)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(Classes + verb))
        {
            key.SetValue(null, label);
            key.SetValue("Icon", icon);
        }
        using (var cmd = Registry.CurrentUser.CreateSubKey(Classes + verb + @"\command"))
            cmd.SetValue(null, command);
    }
}
