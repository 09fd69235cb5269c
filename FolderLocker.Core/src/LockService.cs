/*
 * Locks a folder by moving it into a hidden vault directory on the same volume, tightening its ACL
 * there, and leaving a small stub file beside the old path that points back to the lock record.
 * Every record change goes through the shared LockStore and is saved at the end of each operation.
 * Lock and Unlock mirror each other, so permissions change only while the folder sits inside the
 * vault. The stub helpers, Reconcile and TryRecoverFromStub repair records when the stub, the
 * vault directory and the store no longer agree after an interrupted operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FolderLocker.Core.Model;
using FolderLocker.Core.Security;
using FolderLocker.Core.Storage;

namespace FolderLocker.Core;

/// <summary>
/// 加锁/解锁的总编排。
/// 加锁时序：先快照 SDDL → 移入金库 → 设置权限（失败则移回）→ 写入桩 → 写入记录。
/// 解锁时序：先恢复权限 → 移回原位 → 删除桩 → 标记解锁 → 写入记录。
/// </summary>
public sealed class LockService
{
    /// <summary>
    /// Appended to the folder's full path to form the stub path: C:\Data\Docs becomes
    /// C:\Data\Docs.flock. TryRecoverFromStub strips exactly this many characters back off.
    /// </summary>
    public const string StubExtension = ".flock";

    private readonly LockStore _store;

    public LockService(LockStore? store = null)
    {
        // Without an injected store, a default one is created and loaded at once, so Entries is
        // usable right after construction.
        if (store == null)
        {
            _store = new LockStore(null);
            _store.Load(true);
            return;
        }
        _store = store;
    }

    public LockStore Store => _store;

    /// <summary>所有锁记录。</summary>
    public IReadOnlyList<LockEntry> Entries => _store.Entries;

    /// <summary>仅已上锁项。</summary>
    public IReadOnlyList<LockEntry> LockedEntries
        => _store.Entries.Where(e => e.State == LockState.Locked).ToList();

    /// <summary>锁定文件夹。</summary>
    public LockResult Lock(string folderPath, string? password, string? hint, bool allowHello,
        LockMode mode = LockMode.Normal)
    {
        var full = LockStore.NormalizePath(folderPath);
        ValidateLockable(full);

        // An existing record for the same path that is no longer locked is reused. The folder
        // therefore keeps its Id across relocks, and can also keep its password and recovery code.
        var existing = _store.FindByOriginalPath(full);
        if (existing is { State: LockState.Locked })
        {
            throw new FolderLockerException("ErrLockedTwin", full);
        }

        var stubPath = full + StubExtension;
        if (File.Exists(stubPath))
        {
            // 桩文件已存在却无对应锁记录：可能是上次半残的加锁，拒绝覆盖以免破坏数据。
            throw new FolderLockerException("ErrStubExists", stubPath);
        }

        // The Id also names the vault subdirectory, so reusing it keeps the vault path the same
        // for the same folder.
        var id = existing?.Id ?? Guid.NewGuid().ToString("N");
        // The snapshot is taken before the move and before Apply changes the ACL. Taken later, it
        // would hold the vault-side permissions instead of the folder's original ones.
        var sddl = AclLock.CaptureSddl(full);
        // ResolveRoot can throw ErrVaultCreate here, before anything on disk has moved.
        var vaultRoot = VaultService.ResolveRoot(full);
        var vaultDir = VaultService.BuildVaultPath(vaultRoot, id);

        // 先把文件夹移入金库，再设置权限。
        VaultService.Move(full, vaultDir);
        try
        {
            AclLock.Apply(vaultDir, null);
        }
        catch
        {
            // 权限设置失败：把目录原样还回去，避免目录被锁在金库里。
            VaultService.Move(vaultDir, full);
            // Rethrowing keeps the original ACL failure visible to the caller once the folder is
            // back in place.
            throw;
        }

        string? passwordHash;
        string recoveryHash;
        string? recoveryPlain;

        if (string.IsNullOrEmpty(password) && existing is { HasPassword: true })
        {
            // 未给新密码且旧记录有密码：沿用原密码哈希与恢复码，不重新生成。
            passwordHash = existing.PasswordHash;
            recoveryHash = existing.RecoveryHash!;
            recoveryPlain = string.Empty;
        }
        else
        {
            // A null or empty password gives a record with no password hash, but a fresh recovery
            // code is still created. The code is hashed in its normalized form because
            // VerifyRecoveryCode normalizes its input the same way before comparing.
            passwordHash = string.IsNullOrEmpty(password) ? null : SecretHasher.Hash(password);
            recoveryPlain = SecretHasher.CreateRecoveryCode();
            recoveryHash = SecretHasher.Hash(SecretHasher.NormalizeRecoveryCode(recoveryPlain));
        }

        // When recoveryPlain is empty, RecoveryCode keeps the previous plain code. The record
        // still holds the code while LockResult returns an empty string.
        var entry = new LockEntry
        {
            Id = id,
            DisplayName = Path.GetFileName(full),
            OriginalPath = full,
            VaultPath = vaultDir,
            StubPath = stubPath,
            State = LockState.Locked,
            PasswordHash = passwordHash,
            RecoveryHash = recoveryHash,
            RecoveryCode = string.IsNullOrEmpty(recoveryPlain)
                ? existing?.RecoveryCode
                : recoveryPlain,
            Hint = hint,
            AllowHello = allowHello,
            Mode = mode,
            Sddl = sddl,
            CreatedUtc = DateTimeOffset.Now,
        };

        // The stub is written before the record is saved. It carries the Id and recovery hash that
        // ResolveFromStub and TryRecoverFromStub rely on if the store entry is lost.
        WriteStub(stubPath, entry);
        _store.Upsert(entry);
        _store.Save();
        // The parent is notified because the folder left it and the stub appeared in it.
        VaultService.Notify(Path.GetDirectoryName(full));

        return new LockResult(entry, recoveryPlain);
    }

    /// <summary>
    /// 解锁并恢复到指定路径（为空则回原位）。
    /// 若原位（或指定路径）已被占用：抛 <see cref="FolderLockerException"/> 且键为 ErrTargetOccupied，
    /// 由上层提供“另存到 / 重命名后保留 / 放弃”。
    /// </summary>
    public string Unlock(LockEntry entry, string? restorePath = null)
    {
        // All three checks run before any change. A record that is not Locked, a missing vault
        // directory or an occupied target each throw without touching disk or store.
        if (entry.State != LockState.Locked)
        {
            throw new FolderLockerException("ErrAlreadyUnlocked", entry.OriginalPath);
        }

        if (!Directory.Exists(entry.VaultPath))
        {
            throw new FolderLockerException("ErrVaultMissing", entry.VaultPath);
        }

        // A blank or whitespace restorePath means the original location. Any other value is
        // normalized the same way as stored paths.
        var target = string.IsNullOrWhiteSpace(restorePath)
            ? entry.OriginalPath
            : LockStore.NormalizePath(restorePath);

        if (Directory.Exists(target) || File.Exists(target))
        {
            throw new FolderLockerException("ErrTargetOccupied", target);
        }

        // Captured now because StubPath is rewritten below to match the new target, and the stub
        // to delete is the old one.
        var stubPath = entry.StubPath;

        // 恢复权限优先；恢复 ACL 之前不要把目录“露”出金库。
        RestorePermissions(entry);

        // Move passes no flags to MoveFileEx, so it fails instead of overwriting if something
        // appeared at the target after the check above.
        VaultService.Move(entry.VaultPath, target);
        DeleteStub(stubPath);

        entry.State = LockState.Unlocked;
        entry.LastUnlockedUtc = DateTimeOffset.Now;
        // The record follows the folder: restoring elsewhere updates OriginalPath, DisplayName and
        // StubPath, so a later Relock locks it at its new location.
        entry.OriginalPath = target;
        entry.DisplayName = Path.GetFileName(target);
        entry.StubPath = target + StubExtension;
        _store.Upsert(entry);
        _store.Save();
        VaultService.Notify(Path.GetDirectoryName(target));

        return target;
    }

    /// <summary>为解锁冲突提供的建议路径：原名加后缀。</summary>
    public static string SuggestRestorePath(LockEntry entry, string suffix)
    {
        var original = entry.OriginalPath;
        var parent = Path.GetDirectoryName(original) ?? string.Empty;
        var leaf = Path.GetFileName(original);

        // Example: OriginalPath C:\Data\Docs with suffix restored gives C:\Data\Docs (restored).
        // If that exists it tries C:\Data\Docs (restored 2), then 3, and so on up to 999, and
        // returns the last candidate tried.
        var candidate = Path.Combine(parent, leaf + " (" + suffix + ")");
        for (var i = 2; i < 1000 && (Directory.Exists(candidate) || File.Exists(candidate)); i++)
        {
            candidate = Path.Combine(parent, $"{leaf} ({suffix} {i})");
        }

        return candidate;
    }

    /// <summary>按原路径查一条已上锁项。</summary>
    public LockEntry? FindLockedTwin(string folderPath)
    {
        // A record for this path that is not Locked is treated as absent.
        var entry = _store.FindByOriginalPath(LockStore.NormalizePath(folderPath));
        return entry is { State: LockState.Locked } ? entry : null;
    }

    /// <summary>恢复文件夹权限：优先 SDDL 快照；缺失则退回父目录继承。</summary>
    private static void RestorePermissions(LockEntry entry)
    {
        // An empty or whitespace snapshot, as in records rebuilt by TryRecoverFromStub, goes
        // straight to inherited permissions.
        if (!string.IsNullOrWhiteSpace(entry.Sddl))
        {
            try
            {
                // Works on the vault path because Unlock calls this while the folder is still
                // inside the vault.
                AclLock.Restore(entry.VaultPath, entry.Sddl!);
                return;
            }
            catch
            {
                // 快照腐坏时走降级路径，仍尝试恢复。
            }
        }

        AclLock.ResetToInherited(entry.VaultPath);
    }

    public LockResult Relock(LockEntry entry)
    {
        // Passes no password, so Lock reuses the stored password hash and recovery code when the
        // record has a password. Otherwise a new recovery code is issued.
        return Lock(entry.OriginalPath, null, entry.Hint, entry.AllowHello, entry.Mode);
    }

    /// <summary>校验密码。</summary>
    public static bool VerifyPassword(LockEntry entry, string password)
        => SecretHasher.Verify(password, entry.PasswordHash);

    /// <summary>校验恢复码。</summary>
    public static bool VerifyRecoveryCode(LockEntry entry, string code)
        => SecretHasher.Verify(SecretHasher.NormalizeRecoveryCode(code), entry.RecoveryHash);

    /// <summary>修改密码（更新哈希）。不改变金库位置。</summary>
    public void ChangePassword(LockEntry entry, string newPassword)
    {
        // Only the password hash changes. RecoveryHash and the copy in the stub stay as they were,
        // so the old recovery code still verifies.
        entry.PasswordHash = SecretHasher.Hash(newPassword);
        _store.Upsert(entry);
        _store.Save();
    }
    /// <summary>
    /// 一致性自修复：已上锁但金库目录不存在、而原路径上已有文件夹或文件的记录，
    /// 置为 Unlocked 并删除残留的桩。
    /// </summary>
    /// <returns>修复条目数。</returns>
    public int Reconcile()
    {
        var fixedCount = 0;

        // The locked entries are copied with ToList first, so Upsert can change the store while
        // the loop runs.
        foreach (var e in _store.Entries.Where(e => e.State == LockState.Locked).ToList())
        {
            // A record whose vault is missing and whose original path is empty stays Locked, and
            // Unlock will then report ErrVaultMissing for it.
            if (!Directory.Exists(e.VaultPath))
            {
                // 金库目录没了而原路径已存在：视为已解锁，清理桩
                if (Directory.Exists(e.OriginalPath) || File.Exists(e.OriginalPath))
                {
                    e.State = LockState.Unlocked;
                    e.LastUnlockedUtc = DateTimeOffset.Now;
                    _store.Upsert(e);
                    DeleteStub(e.StubPath);
                    fixedCount++;
                }
            }
        }

        // The store is saved once at the end, and only if something changed.
        if (fixedCount > 0)
        {
            _store.Save();
        }

        return fixedCount;
    }
     // ───────── 桩文件 ─────────

    /// <summary>写桩文件（按模式混淆或明文）。</summary>
    public static void WriteStub(string stubPath, LockEntry entry)
    {
        // Only the Id, name, hint, lock time and recovery hash go into the stub. The password
        // hash, SDDL and vault path stay in the store.
        var content = new StubInfo
        {
            Id = entry.Id,
            Name = entry.DisplayName,
            Hint = entry.Hint,
            LockedUtc = entry.CreatedUtc,
            RecoveryHash = entry.RecoveryHash,
        };

        var mask = entry.Mode == LockMode.Stealth;
        File.WriteAllText(stubPath, mask ? content.ToObfuscatedText() : content.ToJson());
        // 隐蔽模式下桩标记为隐藏+系统，否则为普通文件
        File.SetAttributes(stubPath, mask
            ? FileAttributes.Hidden | FileAttributes.System
            : FileAttributes.Normal);
    }

    /// <summary>读桩信息；解析失败返回 null。</summary>
    public static StubInfo? ReadStub(string stubPath)
    {
        try
        {
            // Any failure, whether a missing file, unreadable text or a parse error, becomes null,
            // so callers need only one check.
            return StubInfo.FromText(File.ReadAllText(stubPath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>删桩；失败容忍（磁盘异常或被占用，绝不阻断关键动作）。</summary>
    private static void DeleteStub(string stubPath)
    {
        try
        {
            if (!File.Exists(stubPath)) return;
            // Attributes are reset to Normal first, clearing the flags WriteStub may have set,
            // before the file is deleted.
            File.SetAttributes(stubPath, FileAttributes.Normal);
            File.Delete(stubPath);
        }
        catch
        {
            // 删桩失败不阻塞解锁完成，残留无妨
        }
    }

    /// <summary>读取桩并按其 Id 查找锁记录；找不到返回 null。</summary>
    public LockEntry? ResolveFromStub(string stubPath)
    {
        // Only the stub's Id is used here; its name and hint are ignored.
        var info = ReadStub(stubPath);
        if (info != null)
        {
            return _store.FindById(info.Id);
        }
        return null;
    }

    /// <summary>
    /// 崩溃再生：桩在但锁记录没了，按桩中的 Id 在各候选金库根下查找金库目录并补回记录。
    /// </summary>
    public LockEntry? TryRecoverFromStub(string stubPath)
    {
        var info = ReadStub(stubPath);
        if (info == null) return null;

        // 先按桩中的 Id 查找，记录仍在则直接返回
        var existing = _store.FindById(info.Id);
        if (existing != null) return existing;

        // 从桩路径反推原路径：去掉末尾 ".flock"
        var rawPath = stubPath.Substring(0, stubPath.Length - StubExtension.Length);
        var rawParent = Path.GetDirectoryName(stubPath);
        if (rawParent == null) return null;

        // Candidates are tried in order and the first existing directory wins. For Id abc and stub
        // D:\Work\Proj.flock, the list is the PreferredRoot vault, then D:\$FolderLocker\abc, then
        // D:\Work\.folderlocker-vault\abc.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(VaultService.PreferredRoot))
        {
            candidates.Add(Path.Combine(VaultService.PreferredRoot!, info.Id));
        }

        // 回退：根卷 $FolderLocker 与桩父文件夹的 .folderlocker-vault。
        var root = Path.GetPathRoot(rawPath);
        if (!string.IsNullOrEmpty(root))
        {
            candidates.Add(Path.Combine(root, VaultService.PrimaryVaultName, info.Id));
        }

        candidates.Add(Path.Combine(rawParent, VaultService.FallbackVaultName, info.Id));

        foreach (var path in candidates)
        {
            if (!Directory.Exists(path)) continue;
            // 金库目录在 → 补一条锁记录
            var entry = new LockEntry
            {
                Id = info.Id,
                DisplayName = info.Name,
                OriginalPath = LockStore.NormalizePath(rawPath),
                VaultPath = path,
                StubPath = stubPath,
                State = LockState.Locked,
                AllowHello = true,
                Sddl = null,  // 无 SDDL → 解锁时退回父目录继承
                RecoveryHash = info.RecoveryHash,
                CreatedUtc = info.LockedUtc,
            };
            _store.Upsert(entry);
            _store.Save();
            return entry;
        }
        return null;
    }

    /// <summary>文件夹上锁前置校验：必须是目录、非卷根、非金库自身、不是重解析点、非网络共享、须为 NTFS。</summary>
    private static void ValidateLockable(string full)
    {
        // Checks throw on the first failure. Existence comes first because GetAttributes below
        // needs the path to exist.
        if (!Directory.Exists(full))
        {
            throw new FolderLockerException("ErrNotDirectory", full);
        }

        // Example: for C:\ the root equals the normalized path itself, so locking a whole drive is
        // refused.
        var root = Path.GetPathRoot(full);
        if (!string.IsNullOrEmpty(root)
            && string.Equals(full, LockStore.NormalizePath(root), StringComparison.OrdinalIgnoreCase))
        {
            throw new FolderLockerException("ErrRootLocked");
        }

        // 绝不锁金库目录本身或其内部
        if (full.IndexOf(VaultService.PrimaryVaultName, StringComparison.OrdinalIgnoreCase) >= 0
            || full.IndexOf(VaultService.FallbackVaultName, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // This is a plain substring match, so any path that contains either vault name
            // anywhere is rejected, not just the vault itself.
            throw new FolderLockerException("ErrVaultSelf");
        }

        // 拒绝重解析点（含联接与卷装载点）
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
        {
            throw new FolderLockerException("ErrReparsePoint", full);
        }

        // Paths without a root skip the drive checks.
        if (string.IsNullOrEmpty(root))
        {
            return;
        }

        try
        {
            // DriveInfo can throw for unknown or unready drives. The filter below swallows only
            // those errors and lets the two FolderLockerException checks reach the caller.
            var drive = new DriveInfo(root);
            if (drive.DriveType == DriveType.Network)
            {
                throw new FolderLockerException("ErrNetworkShare", full);
            }
            if (!string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            {
                throw new FolderLockerException("ErrNotNtfs", full, drive.DriveFormat);
            }
        }
        catch (Exception ex) when (ex is not FolderLockerException)
        {
            // 无法取得磁盘信息：不因此阻断加锁，由文件系统层最终兜底
        }
    }
}
