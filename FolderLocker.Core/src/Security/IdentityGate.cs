/*
 * Confirms a decision by asking for Windows Hello first and, whenever Hello returns anything other
 * than Verified, prompting for the Windows account password through WindowsCredentialGate. The
 * Hello or password result is mapped onto a single IdentityOutcome for the caller.
 */
using System.Threading.Tasks;

namespace FolderLocker.Core.Security;

/// <summary>
/// Confirms a decision with Windows Hello, with a live Windows account password
/// as the fallback when Hello does not verify.
/// </summary>
public static class IdentityGate
{
    public static async Task<IdentityOutcome> ConfirmAsync(nint owner, string message, string caption)
    {
        // A zero owner handle makes HelloGate return Unavailable without showing anything. Hello
        // being cancelled, failing or unavailable all lead to the password prompt.
        var hello = await HelloGate.RequestAsync(message, owner);
        if (hello == HelloOutcome.Verified)
        {
            return new IdentityOutcome(IdentityStatus.Success, IdentityMethod.Hello,
                Detail: null, TypedAccount: null);
        }

        // Hello did not verify: offer the Windows account password.
        var credential = WindowsCredentialGate.Verify(owner, message, caption,
            out var userName, out var error);

        // WrongPassword, WrongAccount and TooManyAttempts all become Failed with the error text.
        // Unavailable, or any other value, becomes Unavailable with method None. TypedAccount is
        // the composed name the user entered, or null if the prompt never returned one.
        return credential switch
        {
            CredentialGateResult.Success =>
                new IdentityOutcome(IdentityStatus.Success, IdentityMethod.Password,
                    Detail: null, TypedAccount: userName, Credential: credential),
            CredentialGateResult.Cancelled =>
                new IdentityOutcome(IdentityStatus.Cancelled, IdentityMethod.Password,
                    Detail: null, TypedAccount: userName, Credential: credential),
            CredentialGateResult.WrongPassword or CredentialGateResult.WrongAccount
                or CredentialGateResult.TooManyAttempts
                    => new IdentityOutcome(IdentityStatus.Failed, IdentityMethod.Password,
                        Detail: error, TypedAccount: userName, Credential: credential),
            _ => new IdentityOutcome(IdentityStatus.Unavailable, IdentityMethod.None,
                Detail: error, TypedAccount: userName, Credential: credential),
        };
    }
}
