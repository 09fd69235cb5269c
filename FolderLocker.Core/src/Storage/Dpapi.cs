/*
 * Wraps the Win32 CryptProtectData and CryptUnprotectData calls, copying managed bytes into an
 * unmanaged DATA_BLOB and back. Each call owns two buffers: the input, allocated with AllocHGlobal
 * and freed with FreeHGlobal, and the output, allocated by DPAPI and released with LocalFree. Both
 * are freed in finally blocks, so this happens even when the native call fails. The string helpers
 * add UTF-8 and Base64 on top.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using FolderLocker.Core.Interop;

namespace FolderLocker.Core.Storage;

/// <summary>
/// DPAPI 封装（dwFlags = 0，即当前用户作用域）。
/// 密文绑定当前用户与本机，换用户或重装系统后通常无法再解密（属 DPAPI 固有限制）。
/// </summary>
public static class Dpapi
{
    /// <summary>用 DPAPI 加密字节。</summary>
    public static byte[] Protect(byte[] plain)
    {
        var input = ToBlob(plain);
        try
        {
            // Passes a fixed description and no entropy, prompt or reserved pointer.
            if (!NativeMethods.CryptProtectData(ref input, "FolderLocker", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, out var output))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DPAPI 加密失败");
            }

            try
            {
                return FromBlob(output);
            }
            finally
            {
                NativeMethods.LocalFree(output.pbData);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
        }
    }

    /// <summary>解密 DPAPI 密文。</summary>
    public static byte[] Unprotect(byte[] cipher)
    {
        var input = ToBlob(cipher);
        try
        {
            // Like Protect, this passes no entropy, so any ciphertext from Protect decrypts here
            // under the same user scope.
            if (!NativeMethods.CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, out var output))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DPAPI 解密失败");
            }

            try
            {
                return FromBlob(output);
            }
            finally
            {
                NativeMethods.LocalFree(output.pbData);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.pbData);
        }
    }

    /// <summary>加密字符串并返回 Base64。</summary>
    public static string ProtectString(string plain)
    {
        return Convert.ToBase64String(Protect(System.Text.Encoding.UTF8.GetBytes(plain)));
    }

    /// <summary>解密 Base64 字串并返回明文。</summary>
    public static string UnprotectString(string cipherBase64)
    {
        // A string that is not valid Base64 throws FormatException before any native call.
        return System.Text.Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(cipherBase64)));
    }

    private static NativeMethods.DATA_BLOB ToBlob(byte[] data)
    {
        var blob = new NativeMethods.DATA_BLOB
        {
            cbData = data.Length,
            pbData = Marshal.AllocHGlobal(Math.Max(data.Length, 1)),
        };
        Marshal.Copy(data, 0, blob.pbData, data.Length);
        return blob;
    }

    private static byte[] FromBlob(NativeMethods.DATA_BLOB blob)
    {
        var data = new byte[blob.cbData];
        // cbData bytes are copied out before the caller's finally releases the DPAPI buffer.
        Marshal.Copy(blob.pbData, data, 0, blob.cbData);
        return data;
    }
}
