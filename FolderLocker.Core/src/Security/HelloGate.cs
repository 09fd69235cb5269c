using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FolderLocker.Core.Security;

/// <summary>
/// Windows Hello (PIN / fingerprint / face) verification, brokered by native code.
///
/// Runs on a background thread so the UI stays responsive while Hello is up;
/// requests are serialised.
/// </summary>
public static class HelloGate
{
    /// <summary>
    /// Serialises Hello requests so only one native prompt runs at a time; every WaitAsync is
    /// paired with the Release in RequestAsync's finally.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static class Native
    {
        private const string Dll = "FolderLockerNative.dll";

        [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int FL_HelloAvailable();

        [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int FL_HelloVerify(string? message, nint owner, out int extendedHr);
    }

    /// <summary>Whether Hello can be used, with a short reason so the UI can show WHY not.</summary>
    public static Task<(bool Available, string Reason)> CheckAsync()
    {
        try
        {
            // Native codes map 0 to available, 1 to not configured, 2 to no device and 3 to
            // disabled by policy; any other value reads as unavailable.
            var code = Native.FL_HelloAvailable();
            Log($"availability\t{code}");
            return Task.FromResult(code switch
            {
                0 => (true, "available"),
                1 => (false, "not-configured"),
                2 => (false, "no-device"),
                3 => (false, "disabled-by-policy"),
                _ => (false, "unavailable"),
            });
        }
        catch (Exception ex)
        {
            Log($"check-failed\t{ex.GetType().Name}: {ex.Message}");
            // A failed native call (such as a DLL that cannot load) counts as unavailable, and the
            // exception text becomes the reason.
            return Task.FromResult((false, ex.Message));
        }
    }

    /// <summary>Ask the user: Allow → Verified; Cancel → Cancelled.</summary>
    public static async Task<HelloOutcome> RequestAsync(string? message, nint owner)
    {
        // Without an owner window no prompt is shown, so the caller falls back to the password
        // path.
        if (owner == IntPtr.Zero)
        {
            // No anchored window (e.g. early in startup): let the caller fall back
            // to the password path rather than popping an unowned dialog.
            return HelloOutcome.Unavailable;
        }

        var health = await CheckAsync().ConfigureAwait(false);
        if (!health.Available)
        {
            return HelloOutcome.Unavailable;
        }

        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The blocking native prompt runs on the thread pool so the awaiting thread is not
            // held while Hello is up.
            var (code, extendedHr) = await Task.Run(() =>
            {
                var rc = Native.FL_HelloVerify(message, owner, out var extended);
                return (rc, extended);
            }).ConfigureAwait(false);

            Log($"result\t{code}\thr=0x{extendedHr:X8}");
            return code switch
            {
                0 => HelloOutcome.Verified,
                1 => HelloOutcome.Cancelled,
                2 => HelloOutcome.Unavailable,
                _ => HelloOutcome.Failed,
            };
        }
        catch (Exception ex)
        {
            Log($"request-failed\t{ex.GetType().Name}: {ex.Message}");
            // Exceptions count as Unavailable, not Failed, so IdentityGate still offers the
            // password prompt.
            return HelloOutcome.Unavailable;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static void Log(string message) => DiagnosticLog.Append("hello", message);
}
