/*
 * Shows the Windows folder chooser through COM and returns the chosen folder's file-system path.
 * Pick creates the dialog object and adds the folder-picking and file-system-only flags to its
 * current options. It can point the dialog at a starting folder, then shows it and reads the
 * result item's name as a path. The interfaces list vtable slots in order, so their methods must
 * keep that order even though most are never called. The dialog object is released in a finally
 * block, whether Pick returns or throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FolderLocker.Compat;

/// <summary>The shell's folder picker (IFileOpenDialog with FOS_PICKFOLDERS).</summary>
public static class FolderPicker
{
    private const uint FosPickFolders = 0x20;
    private const uint FosForceFileSystem = 0x40;
    private const uint SigdnFileSysPath = 0x80058000;
    private const int ErrorCancelled = unchecked((int)0x800704C7);

    /// <summary>
    /// Shows the picker owned by <paramref name="owner"/>, starting in
    /// <paramref name="initialPath"/> when that folder exists; null when cancelled.
    /// </summary>
    public static string? Pick(nint owner, string title, string? initialPath = null)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            // The options are read first and ORed, so the dialog's default flags are kept.
            dialog.GetOptions(out var options);
            dialog.SetOptions(options | FosPickFolders | FosForceFileSystem);
            dialog.SetTitle(title);
            if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
            {
                var iid = typeof(IShellItem).GUID;
                // Zero means success; a path that cannot be parsed is skipped and the dialog opens
                // at its usual place.
                if (SHCreateItemFromParsingName(initialPath, IntPtr.Zero, ref iid, out var folder) == 0)
                    dialog.SetFolder(folder);
            }

            var hr = dialog.Show(owner);
            // Cancelling is the only outcome turned into null; any other failing HRESULT is thrown
            // as an exception.
            if (hr == ErrorCancelled) return null;
            Marshal.ThrowExceptionForHR(hr);

            dialog.GetResult(out var item);
            item.GetDisplayName(SigdnFileSysPath, out var name);
            // The shell allocates the name with CoTaskMemAlloc, so it is freed after copying, even
            // when the copy throws.
            try { return Marshal.PtrToStringUni(name); }
            finally { Marshal.FreeCoTaskMem(name); }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext,
        ref Guid riid, out IShellItem item);

    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog
    {
    }

    /// <summary>The vtable up to GetResult, the last slot called here.</summary>
    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT instead of throwing, so a cancel can be told apart
        /// from an error.
        /// </summary>
        [PreserveSig] int Show(nint owner);
        void SetFileTypes(uint count, IntPtr filterSpec);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out IntPtr name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
    }

    /// <summary>The vtable up to GetDisplayName.</summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid riid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint sigdn, out IntPtr name);
    }
}
