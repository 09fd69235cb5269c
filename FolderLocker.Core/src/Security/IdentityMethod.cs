namespace FolderLocker.Core.Security;

/// <summary>How the identity was proven.</summary>
public enum IdentityMethod
{
    None,
    Hello,
    Password,
}
