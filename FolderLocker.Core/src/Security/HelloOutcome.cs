namespace FolderLocker.Core.Security;

/// <summary>The answer of a Windows Hello request.</summary>
public enum HelloOutcome
{
    Verified,
    Cancelled,
    Unavailable,
    Failed,
}
