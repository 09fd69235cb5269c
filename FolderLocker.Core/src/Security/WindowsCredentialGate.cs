/*
 * Checks a Windows account password against the Windows user running the process. Verify shows the
 * Windows credential prompt, unpacks the typed user name, domain and password, and passes them to
 * ValidateCredentials. ValidateCredentials calls LogonUser and accepts the credentials only when
 * the token's user SID equals the current user's SID. A static counter shared by all calls counts
 * failed logons, makes Verify refuse to prompt once it reaches five, and is reset by a success.
 * Every validation result is appended to a gate.log file under local application data.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using FolderLocker.Compat;
using FolderLocker.Core.Interop;

namespace FolderLocker.Core.Security;

/// <summary>
/// Verifies the identity without any password tied to Folder Locker.
///
/// The typed credentials are validated with LogonUserW against the exact account
/// name the user provided, and the outcome is only accepted if the logon token's
/// SID equals the current user's SID.
/// </summary>
public static class WindowsCredentialGate
{
    /// <summary>
    /// When _failed reaches this value, Verify returns TooManyAttempts without prompting, and the
    /// failing attempt itself is reported as TooManyAttempts.
    /// </summary>
    private const int MaxAttempts = 5;
    /// <summary>
    /// Win32 error returned when the account lacks the requested logon right; this error alone
    /// triggers the retry with a network logon.
    /// </summary>
    private const int ERROR_LOGON_TYPE_NOT_GRANTED = 1385;
    private const int ErrorCancelled = 1223;
    /// <summary>
    /// The generic flag asks for a plain user name and password, and the second flag lists only the
    /// current user in the prompt.
    /// </summary>
    private const uint CredUiWinGeneric = 0x1;
    private const uint CredUiWinEnumerateCurrentUser = 0x200;
    private const uint LogonProviderDefault = 0;

    /// <summary>
    /// Counts failed logons since the last success. An empty user name or a SID mismatch does not
    /// add to it.
    /// </summary>
    private static int _failed;

    public static CredentialGateResult Verify(nint owner, string message, string caption,
        out string? userName, out string? error)
    {
        userName = null;
        error = null;

        if (_failed >= MaxAttempts)
        {
            return CredentialGateResult.TooManyAttempts;
        }

        var info = new NativeMethods.CREDUI_INFO
        {
            cbSize = Marshal.SizeOf<NativeMethods.CREDUI_INFO>(),
            hwndParent = owner,
            pszMessageText = message,
            pszCaptionText = caption,
            hbmBanner = IntPtr.Zero,
        };

        uint pkg = 0;
        var save = false;
        const uint flags = CredUiWinGeneric | CredUiWinEnumerateCurrentUser;

        // On success the prompt returns a packed buffer and its size. The outer finally frees that
        // buffer even when unpacking fails.
        var rc = NativeMethods.CredUIPromptForWindowsCredentials(
            ref info, 0, ref pkg, IntPtr.Zero, 0, out var buffer, out var packedSize,
            ref save, flags);

        if (rc == ErrorCancelled)
        {
            return CredentialGateResult.Cancelled;
        }

        if (rc != 0)
        {
            // Any other failure: the prompt could not be shown.
            error = $"CredUI hr=0x{rc:X8}";
            return CredentialGateResult.Unavailable;
        }

        try
        {
            // These sizes are the character capacities passed to the unpack call as in/out
            // lengths.
            var userCap = 514;
            var outUser = new StringBuilder(userCap);
            var domainCap = 256;
            var outDomain = new StringBuilder(domainCap);
            var passCap = 256;
            var outPass = new StringBuilder(passCap);

            var userLen = userCap;
            var domainLen = domainCap;
            var passLen = passCap;

            // A false return sets error to the system message for the last Win32 error and reports
            // Unavailable.
            if (!NativeMethods.CredUnPackAuthenticationBuffer(
                    0,
                    buffer,
                    packedSize,
                    outUser, ref userLen,
                    outDomain, ref domainLen,
                    outPass, ref passLen))
            {
                error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                return CredentialGateResult.Unavailable;
            }

            try
            {
                var typedUser = outUser.ToString();
                var typedDomain = outDomain.ToString();
                var typedPass = outPass.ToString();
                // The out name is set before validation, so callers see the typed account even
                // when validation fails.
                userName = Compose(typedUser, typedDomain);

                // Shared validation path: token/SID comparison, attempt counting, audit trail.
                return ValidateCredentials(typedUser, typedDomain, typedPass, out error);
            }
            finally
            {
                // Wipe the buffered password out of memory.
                for (var i = 0; i < outPass.Length; i++)
                {
                    outPass[i] = '\0';
                }
            }
        }
        finally
        {
            FreeAuthBuffer(buffer);
        }
    }

    /// <summary>
    /// Validates typed credentials and checks that they belong to the current Windows user.
    /// </summary>
    public static CredentialGateResult ValidateCredentials(string? userName, string? domain,
        string? password, out string? detail)
    {
        detail = null;

        // An empty name is reported as WrongPassword without calling LogonUser and without
        // counting toward the limit.
        if (string.IsNullOrWhiteSpace(userName))
        {
            detail = "empty user name";
            Audit("(empty)", detail, CredentialGateResult.WrongPassword);
            return CredentialGateResult.WrongPassword;
        }

        var typed = Compose(userName, domain ?? string.Empty);

        // Try LOGON32_LOGON_INTERACTIVE (2) first. Where policy does not grant it,
        // fall back to LOGON32_LOGON_NETWORK (3), which is enough because we
        // immediately verify the SID and never use the session.
        var ok = TryLogon(userName, domain, password, logonType: 2, out var token);
        // Only ERROR_LOGON_TYPE_NOT_GRANTED leads to the network retry. Any other error keeps its
        // system message as detail. If the retry also fails, detail stays null and the audit
        // records "logon failed".
        if (!ok)
        {
            var native = Marshal.GetLastWin32Error();
            if (native == ERROR_LOGON_TYPE_NOT_GRANTED)
            {
                ok = TryLogon(userName, domain, password, logonType: 3, out token);
            }
            else
            {
                detail = new System.ComponentModel.Win32Exception(native).Message;
            }
        }

        if (!ok)
        {
            _failed++;
            // For example, after four earlier failures this one raises _failed to 5 and returns
            // TooManyAttempts, and the next Verify refuses before prompting.
            var result = _failed >= MaxAttempts
                ? CredentialGateResult.TooManyAttempts
                : CredentialGateResult.WrongPassword;
            Audit(typed, detail ?? "logon failed", result);
            return result;
        }

        try
        {
            // The token is closed in the finally whether or not the SID matches.
            if (!IsSameAsCurrentUser(token))
            {
                detail = typed;
                Audit(typed, "SID mismatch", CredentialGateResult.WrongAccount);
                return CredentialGateResult.WrongAccount;
            }
        }
        finally
        {
            NativeMethods.CloseHandle(token);
        }

        // Reached only when the logon succeeded and the SID matched, so the failure count resets.
        _failed = 0;
        Audit(typed, "ok", CredentialGateResult.Success);
        return CredentialGateResult.Success;
    }

    private static bool TryLogon(string userName, string? domain, string? password,
        uint logonType, out nint token)
        => NativeMethods.LogonUser(
            userName,
            domain,
            password,
            logonType,
            LogonProviderDefault,
            out token);

    private static string Compose(string userName, string domain)
    {
        if (!string.IsNullOrWhiteSpace(domain) &&
            !userName.Contains('\\') && !userName.Contains('@'))
        {
            return $"{domain}\\{userName}";
        }

        return userName;
    }

    /// <summary>
    /// The buffer is zero when the prompt returned none, in which case there is nothing to free.
    /// </summary>
    private static void FreeAuthBuffer(nint buffer)
    {
        if (buffer == IntPtr.Zero)
        {
            return;
        }

        // The prompt allocates the buffer with the COM task allocator, so it is released with
        // CoTaskMemFree.
        try
        {
            Marshal.FreeCoTaskMem(buffer);
        }
        catch
        {
            // Intentionally swallowed: a leaked authentication buffer is safer
            // than crashing the auth surface while disposing of secure memory.
        }
    }

    /// <summary>
    /// Any exception while building either identity counts as a mismatch. A null User SID on either
    /// side also returns false.
    /// </summary>
    private static bool IsSameAsCurrentUser(nint token)
    {
        try
        {
            using var typed = new WindowsIdentity(token);
            using var current = WindowsIdentity.GetCurrent();
            return typed.User is not null && current.User is not null &&
                   typed.User.Equals(current.User);
        }
        catch
        {
            return false;
        }
    }

    // Durable record of every credential check and any wrong-identity rejection
    // (typed vs current account).
    private static void Audit(string typedUser, string detail, CredentialGateResult result)
    {
        // Any I/O error here is swallowed, so writing the audit line never changes the validation
        // result.
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderLocker");
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, "gate.log");
            var info = new System.IO.FileInfo(path);
            // Above 262144 bytes the log is moved to gate.1.log, replacing any earlier copy, so at
            // most one older file is kept. If the move fails, the current log keeps growing.
            if (info.Exists && info.Length > 262144)
            {
                try
                {
                    FileEx.Move(path, System.IO.Path.Combine(dir, "gate.1.log"), overwrite: true);
                }
                catch { }
            }
            // Each entry is one tab-separated line: local timestamp, typed account, result, detail
            // and current account. The password is not part of it.
            var line = string.Join("\t", new[]
            {
                System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "typed=" + typedUser,
                "result=" + result.ToString(),
                "detail=" + detail,
                "current=" + SafeCurrentUser(),
            });
            System.IO.File.AppendAllText(path, line + Environment.NewLine, System.Text.Encoding.UTF8);
        }
        catch
        {
        }
    }

    public static string CurrentAccountName => SafeCurrentUser();

    private static string SafeCurrentUser()
    {
        try
        {
            return WindowsIdentity.GetCurrent().Name;
        }
        catch
        {
            return $"{Environment.UserDomainName}\\{Environment.UserName}";
        }
    }
}
