/*
 * Picks and prepares a hidden directory to hold locked folders, and moves folders in and out of it
 * with MoveFileEx. ResolveRoot tries the static PreferredRoot, then a vault at the volume root,
 * then one in the folder's parent. It stops at the first directory that can be created and marked
 * Hidden and System. The same-volume rule comes from Move, which passes no flags and so cannot
 * copy across volumes. PreferredRoot is shared static state that LockService.TryRecoverFromStub
 * also reads.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using FolderLocker.Core.Interop;

namespace FolderLocker.Core;

/// <summary>
/// 金库目录管理：选择金库根、创建隐藏目录、移动文件夹。
/// </summary>
public static class VaultService
{
    /// <summary>优先使用的隐藏金库文件夹名（位于各磁盘根目录）。</summary>
    public const string PrimaryVaultName = "$FolderLocker";

    /// <summary>回退金库名：写不进根目录时，隐藏目录放在原文件夹父目录。</summary>
    public const string FallbackVaultName = ".folderlocker-vault";

    /// <summary>
    /// 用户可选的金库根（为空则自动）。
    /// 仅当与目标文件夹位于同一卷时生效。
    /// </summary>
    public static string? PreferredRoot { get; set; }

    /// <summary>
    /// 选择用于存放目标文件夹金库的根目录。
    /// 优先顺序：用户设置 <see cref="PreferredRoot"/> → 同卷根目录 $FolderLocker → 原文件夹父目录的隐藏目录回退。
    /// </summary>
    /// <exception cref="FolderLockerException">所有位置都无法创建可写金库时抛出。</exception>
    public static string ResolveRoot(string folderFullPath)
    {
        if (TryUsePreferred(folderFullPath, out var preferred))
        {
            return preferred;
        }

        // Example: for D:\Work\Proj the fallbacks are D:\$FolderLocker, then
        // D:\Work\.folderlocker-vault.
        var root = Path.GetPathRoot(folderFullPath);
        if (!string.IsNullOrEmpty(root))
        {
            var primary = Path.Combine(root, PrimaryVaultName);
            if (TryEnsureHiddenDir(primary))
            {
                return primary;
            }
        }

        var parent = Path.GetDirectoryName(folderFullPath);
        if (!string.IsNullOrEmpty(parent))
        {
            var fallback = Path.Combine(parent, FallbackVaultName);
            if (TryEnsureHiddenDir(fallback))
            {
                return fallback;
            }
        }

        throw new FolderLockerException("ErrVaultCreate");
    }

    private static bool TryUsePreferred(string folderFullPath, out string root)
    {
        root = string.Empty;
        var candidate = PreferredRoot;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        try
        {
            var full = Path.GetFullPath(candidate);
            var folderVol = Path.GetPathRoot(folderFullPath) ?? string.Empty;
            var vaultVol = Path.GetPathRoot(full) ?? string.Empty;
            // Volume roots are compared case-insensitively, so C:\ and c:\ match. A preferred root
            // on another drive is skipped without error.
            if (!string.Equals(folderVol, vaultVol, StringComparison.OrdinalIgnoreCase))
            {
                // 金库须与文件夹同卷，才能直接移动。
                return false;
            }
            if (!TryEnsureHiddenDir(full))
            {
                return false;
            }

            root = full;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>根据金库根与锁记录 ID 计算该文件夹的金库目录。</summary>
    public static string BuildVaultPath(string vaultRoot, string id)
    {
        // The Id becomes the folder name inside the vault, so one vault root holds many locked
        // folders.
        return Path.Combine(vaultRoot, id);
    }

    private static bool TryEnsureHiddenDir(string dir)
    {
        try
        {
            // CreateDirectory also succeeds on an existing directory, and OR-ing in the flags
            // keeps the attributes it already has.
            Directory.CreateDirectory(dir);
            var attr = File.GetAttributes(dir);
            File.SetAttributes(dir, attr | FileAttributes.Hidden | FileAttributes.System);
            return true;
        }
        catch
        {
            // 无写权限或路径非法时返回 false，上层按降级顺序继续尝试。
            return false;
        }
    }

    /// <summary>
    /// 用 MoveFileEx 移动目录；失败时抛出带 Win32 错误码的异常。
    /// </summary>
    public static void Move(string from, string to)
    {
        // With flags 0, MoveFileEx neither replaces an existing target nor falls back to copying,
        // so a target that exists or lies on another volume fails.
        if (!NativeMethods.MoveFileEx(from, to, 0u))
        {
            var err = Marshal.GetLastWin32Error();
            // The key's arguments are the source path, the Win32 error code and its system
            // message.
            throw new FolderLockerException("ErrMoveFailed", from, err, new Win32Exception(err).Message);
        }
    }

    /// <summary>通知外壳文件夹内容已变化，刷新资源管理器视图。</summary>
    public static void Notify(string? path)
    {
        // 外壳通知失败与功能无关，吞掉即可
        try
        {
            NativeMethods.SHChangeNotify(0x3000, 0x0005, path, null);
        }
        catch
        {
        }
    }
}
