/*
 * Declares the Win32 functions, constants and structures the core passes through P/Invoke for
 * security descriptors, DPAPI encryption, file moves, shell notification, logon and credential
 * prompts. It only declares them; callers own the native buffers and handles that come back.
 * Security descriptors, SDDL strings and DPAPI output are released with LocalFree, and logon
 * tokens with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FolderLocker.Core.Interop;

/// <summary>The Win32 entry points the core calls: ACLs, DPAPI, moves, shell notify, credentials.</summary>
internal static class NativeMethods
{
    public const uint OWNER_SECURITY_INFORMATION = 0x1;
    public const uint GROUP_SECURITY_INFORMATION = 0x2;
    public const uint DACL_SECURITY_INFORMATION = 0x4;
    public const uint SE_FILE_OBJECT = 1;
    public const uint SDDL_REVISION_1 = 1;
    /// <summary>
    /// Used together with DACL_SECURITY_INFORMATION, this lets the folder's DACL inherit entries
    /// from its parent again.
    /// </summary>
    public const uint UNPROTECTED_DACL_SECURITY_INFORMATION = 0x20000000;
    public const uint ACL_REVISION = 2;

    /// <summary>
    /// Follows the native DATA_BLOB layout, a byte count and then a pointer, so the field order
    /// must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// Sequential Unicode layout matching CREDUI_INFOW; cbSize must hold the marshalled size of the
    /// struct before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CREDUI_INFO
    {
        public int cbSize;
        public IntPtr hwndParent;
        public string pszMessageText;
        public string pszCaptionText;
        public IntPtr hbmBanner;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr LocalFree(IntPtr hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool MoveFileEx(string existingFileName, string newFileName, uint flags);

    /// <summary>
    /// Returns a Win32 error code instead of setting the last error, which is why SetLastError is
    /// not declared; zero means success.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "GetNamedSecurityInfoW", CharSet = CharSet.Unicode)]
    public static extern uint GetNamedSecurityInfo(string objectName, uint objectType, uint securityInfo,
        out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr securityDescriptor);

    [DllImport("advapi32.dll", EntryPoint = "ConvertSecurityDescriptorToStringSecurityDescriptorW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(IntPtr securityDescriptor,
        uint revision, uint securityInfo, out IntPtr sddl, out uint sddlLength);

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW",
        CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision,
        out IntPtr securityDescriptor, out uint size);

    [DllImport("advapi32.dll", EntryPoint = "SetFileSecurityW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetFileSecurity(string fileName, uint securityInfo, IntPtr securityDescriptor);

    /// <summary>
    /// Also returns its error code directly. The DACL travels as a byte array, such as one prepared
    /// with InitializeAcl, while owner, group and SACL are pointers.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "SetNamedSecurityInfoW", CharSet = CharSet.Unicode)]
    public static extern uint SetNamedSecurityInfo(string objectName, uint objectType, uint securityInfo,
        IntPtr owner, IntPtr group, byte[] dacl, IntPtr sacl);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool InitializeAcl(byte[] acl, int aclLength, uint aclRevision);

    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LogonUser(string userName, string? domain, string? password, uint logonType,
        uint logonProvider, out nint token);

    /// <summary>
    /// The description string is stored with the encrypted blob; entropy and prompt are passed as
    /// raw pointers.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptProtectData(ref DATA_BLOB dataIn, string description, IntPtr entropy,
        IntPtr reserved, IntPtr promptStruct, int flags, out DATA_BLOB dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern bool CryptUnprotectData(ref DATA_BLOB dataIn, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr promptStruct, int flags, out DATA_BLOB dataOut);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern void SHChangeNotify(int eventId, uint flags, string? item1, string? item2);

    /// <summary>
    /// Returns an error code, not a boolean; the output buffer is native memory that stays with the
    /// caller.
    /// </summary>
    [DllImport("credui.dll", EntryPoint = "CredUIPromptForWindowsCredentialsW", CharSet = CharSet.Unicode)]
    public static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO info, int authError,
        ref uint authPackage, IntPtr inAuthBuffer, uint inAuthBufferSize, out IntPtr outAuthBuffer,
        out uint outAuthBufferSize, ref bool save, uint flags);

    /// <summary>
    /// Each StringBuilder's capacity goes in its matching ref count, which the call updates with
    /// the needed size when the buffer is too small.
    /// </summary>
    [DllImport("credui.dll", EntryPoint = "CredUnPackAuthenticationBufferW", CharSet = CharSet.Unicode,
        SetLastError = true)]
    public static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr authBuffer, uint authBufferSize,
        StringBuilder userName, ref int maxUserName, StringBuilder domainName, ref int maxDomainName,
        StringBuilder password, ref int maxPassword);
}
