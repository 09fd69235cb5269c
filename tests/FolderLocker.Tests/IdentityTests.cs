/*
 * Exercises the identity gate and the Windows credential check in one fixed sequence, because the
 * failure counter lasts across calls in the process. Called with 0, no prompt can be shown, so
 * ConfirmAsync first reports Unavailable. After the wrong passwords, the same lockout comes back
 * from ValidateCredentials, Verify and ConfirmAsync.
 */
using System.Threading.Tasks;
using FolderLocker.Core.Security;
using Xunit;

namespace FolderLocker.Tests;

public class IdentityTests
{
    /// <summary>One test, in this order: the gate's failure counter lasts for the whole process.</summary>
    [Fact]
    public async Task GateIsUnavailableWithoutPromptAndLocksOutAfterFiveFailures()
    {
        var outcome = await IdentityGate.ConfirmAsync(0, "message", "caption");
        Assert.Equal(IdentityStatus.Unavailable, outcome.Status);
        Assert.Equal(CredentialGateResult.Unavailable, outcome.Credential);

        // A blank user name is refused before any check and does not add to the counter; if it
        // did, six calls would already have caused a lockout.
        for (var i = 0; i < 6; i++)
        {
            Assert.Equal(CredentialGateResult.WrongPassword,
                WindowsCredentialGate.ValidateCredentials(" ", null, "pw", out var detail));
            Assert.Equal("empty user name", detail);
        }
        // Four wrong passwords return WrongPassword, and the fifth call already answers
        // TooManyAttempts.
        for (var i = 1; i < 5; i++)
            Assert.Equal(CredentialGateResult.WrongPassword,
                WindowsCredentialGate.ValidateCredentials("someone", "PC", "wrong", out _));
        Assert.Equal(CredentialGateResult.TooManyAttempts,
            WindowsCredentialGate.ValidateCredentials("someone", "PC", "wrong", out _));

        // Once the counter is exhausted, Verify gives the lockout directly, and ConfirmAsync turns
        // it into Failed rather than Unavailable.
        Assert.Equal(CredentialGateResult.TooManyAttempts,
            WindowsCredentialGate.Verify(0, "message", "caption", out _, out _));
        outcome = await IdentityGate.ConfirmAsync(0, "message", "caption");
        Assert.Equal(IdentityStatus.Failed, outcome.Status);
        Assert.Equal(CredentialGateResult.TooManyAttempts, outcome.Credential);
    }
}
