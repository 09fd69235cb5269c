namespace FolderLocker.Core.Security;

/// <summary>The result of confirming the user's identity.</summary>
public sealed record IdentityOutcome(
    IdentityStatus Status,
    IdentityMethod Method,
    string? Detail,
    string? TypedAccount,
    CredentialGateResult? Credential = null);
