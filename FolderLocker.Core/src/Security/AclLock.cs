/*
 * Reads, writes and resets the DACL of a path through Win32 security calls. CaptureSddl saves the
 * current descriptor as SDDL, Apply writes a DACL that denies Everyone, and Restore writes a saved
 * string back. Apply and Restore both go through ApplyRawSddl, and IsDenied looks for a lock's
 * deny entry in a captured string.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using FolderLocker.Core.Interop;

namespace FolderLocker.Core.Security
{
    public static class AclLock
    {
        public static string CurrentUserSid()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                string sid = identity.User?.Value;
                if (sid == null) throw new FolderLockerException("ErrNoUserSid");
                return sid;
            }
        }

        public static string CaptureSddl(string path)
        {
            // Owner, group and DACL are all captured so the string can be handed to Restore, but
            // ApplyRawSddl writes only the DACL part, so owner and group stay as they are.
            const uint info = NativeMethods.OWNER_SECURITY_INFORMATION | NativeMethods.GROUP_SECURITY_INFORMATION | NativeMethods.DACL_SECURITY_INFORMATION;
            uint rc = NativeMethods.GetNamedSecurityInfo(
                path,
                NativeMethods.SE_FILE_OBJECT,
                info,
                out var _,
                out var _,
                out var _,
                out var _,
                out IntPtr sd);
            if (rc != 0) throw new FolderLockerException("ErrAclRead", path, rc);
            try
            {
                if (!NativeMethods.ConvertSecurityDescriptorToStringSecurityDescriptor(
                        sd, NativeMethods.SDDL_REVISION_1, info, out IntPtr sddlPtr, out _))
                    throw new FolderLockerException("ErrAclRead", path, (uint)Marshal.GetLastWin32Error());
                // The SDDL string and the descriptor are both allocated by the system, and each is
                // released with LocalFree in its own finally block, so neither leaks when
                // conversion throws.
                try { return Marshal.PtrToStringUni(sddlPtr); }
                finally { NativeMethods.LocalFree(sddlPtr); }
            }
            finally { NativeMethods.LocalFree(sd); }
        }

        public static void Apply(string path, string userSid = null)
        {
            if (userSid == null) userSid = CurrentUserSid();
            // The P and AI flags block entries inherited from the parent. SYSTEM gets full access
            // that its children inherit (OICI), and the user gets read-control and write-DACL on
            // the folder alone. Everyone (WD) is then denied the mask on the folder and its
            // children. Access checks read entries in order, and a later deny cannot take back
            // bits already granted, so the user keeps the right to rewrite this DACL.
            string sddl =
                "D:" +
                "PAI" +
                "(A;OICI;FA;;;SY)" +
                $"(A;;RC;;;{userSid})" +
                $"(A;;WD;;;{userSid})" +
                "(D;OICI;0x1017F;;;WD)";
            ApplyRawSddl(path, sddl);
        }

        public static void Restore(string path, string sddl)
        {
            ApplyRawSddl(path, sddl);
        }

        public static void ResetToInherited(string path)
        {
            // Empty DACL written as unprotected, so the folder takes up the parent's inheritable
            // entries and hands them on to what it holds.
            var acl = new byte[8];
            if (!NativeMethods.InitializeAcl(acl, acl.Length, NativeMethods.ACL_REVISION))
                throw new FolderLockerException("ErrAclWrite", path, Marshal.GetLastWin32Error());
            uint rc = NativeMethods.SetNamedSecurityInfo(path, NativeMethods.SE_FILE_OBJECT,
                NativeMethods.DACL_SECURITY_INFORMATION | NativeMethods.UNPROTECTED_DACL_SECURITY_INFORMATION,
                IntPtr.Zero, IntPtr.Zero, acl, IntPtr.Zero);
            if (rc != 0) throw new FolderLockerException("ErrAclWrite", path, rc);
        }

        private static void ApplyRawSddl(string path, string sddl)
        {
            if (!NativeMethods.ConvertStringSecurityDescriptorToSecurityDescriptor(
                    sddl, NativeMethods.SDDL_REVISION_1, out IntPtr sd, out _))
            {
                throw new FolderLockerException("ErrSddlParse", path);
            }

            try
            {
                bool ok = NativeMethods.SetFileSecurity(
                    path,
                    NativeMethods.DACL_SECURITY_INFORMATION,
                    sd);
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new FolderLockerException("ErrAclWrite", path, err);
                }
            }
            finally
            {
                NativeMethods.LocalFree(sd);
            }
        }

        public static bool IsDenied(string path)
        {
            try
            {
                string sddl = CaptureSddl(path);
                // Both markers are matched case-insensitively. Any failure to read the descriptor,
                // including a missing path, returns false instead of throwing.
                return sddl.IndexOf("(D;", StringComparison.OrdinalIgnoreCase) >= 0 &&
                       sddl.IndexOf(";;;WD)", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
