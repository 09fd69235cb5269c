namespace FolderLocker.Core.Model;

/// <summary>Normal leaves a plain stub; Stealth writes an obfuscated, hidden one.</summary>
public enum LockMode
{
    Normal,
    Stealth,
}
