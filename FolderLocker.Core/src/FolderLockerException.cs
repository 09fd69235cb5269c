/*
 * Carries a resource key, used as both the message and Key, plus format arguments in Args for the
 * caller to localize.
 */
using System;

namespace FolderLocker.Core;

/// <summary>
/// 带本地化键的业务异常：Key 为资源键，上层据此翻译并格式化 Args。
/// </summary>
public sealed class FolderLockerException : Exception
{
    public string Key { get; }

    public object[] Args { get; }

    public FolderLockerException(string key, params object[] args)
        : base(key)
    {
        Key = key;
        Args = args;
    }
}
