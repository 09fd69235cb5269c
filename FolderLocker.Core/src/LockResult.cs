using FolderLocker.Core.Model;

namespace FolderLocker.Core;

/// <summary>
/// 加锁结果：锁记录 + 恢复码（沿用旧恢复码时为空字符串）。
/// </summary>
public sealed record LockResult(LockEntry Entry, string RecoveryCode);
