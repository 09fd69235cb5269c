namespace FolderLocker.Core.Security;

/// <summary>The result of asking for and checking the Windows account password.</summary>
public enum CredentialGateResult
{
    Success,
    Cancelled,
    WrongPassword,
    WrongAccount,
    TooManyAttempts,
    Unavailable,
}
