/*
 * Tests LockService on folders left as a crash would leave them: a stub file in place of the
 * folder, a vault folder holding its contents, and no record in the store. Most tests first
 * recover an entry from the stub with TryRecoverFromStub, which puts it in the service's store.
 * They then unlock it, reconcile it, change its password or read stubs back. The base class
 * removes the scratch folder and the records it created after each test.
 */
using System.IO;
using FolderLocker.Core;
using FolderLocker.Core.Model;
using FolderLocker.Core.Storage;
using Xunit;

namespace FolderLocker.Tests;

public class LockServiceTests : TempFolder
{
    /// <summary>
    /// A well-formed code in four groups of five; the leftover keeps only the hash of its
    /// normalized form, and VerifyRecoveryCode checks against that hash.
    /// </summary>
    private const string Code = "ABCDE-FGHJK-MNPQR-STUVW";

    [Fact]
    public void RecoveredStubUnlocksBackInPlaceAndIsSavedAsUnlocked()
    {
        var stub = MakeLockedLeftover("Docs", Code);
        var service = new LockService();
        // Before recovery, no record matches the stub, so ResolveFromStub finds nothing; after
        // recovery, it returns the same entry object.
        Assert.Null(service.ResolveFromStub(stub));

        var entry = service.TryRecoverFromStub(stub);
        Assert.NotNull(entry);
        Assert.Equal(LockState.Locked, entry!.State);
        Assert.Same(entry, service.ResolveFromStub(stub));

        // Unlock puts the contents back at the original path beside the stub, deletes the stub and
        // the vault folder, and saves the entry as Unlocked, which a freshly loaded store
        // confirms.
        var target = service.Unlock(entry);

        Assert.Equal(Path.Combine(Root, "Docs"), target);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "note.txt")));
        Assert.False(File.Exists(stub));
        Assert.False(Directory.Exists(entry.VaultPath));
        var fresh = new LockStore();
        fresh.Load();
        Assert.Equal(LockState.Unlocked, fresh.FindById(entry.Id).State);
    }

    [Fact]
    public void UnlockRefusesUnlockedMissingVaultAndOccupiedTarget()
    {
        var service = new LockService();
        var entry = service.TryRecoverFromStub(MakeLockedLeftover("Docs", Code))!;
        // A folder at the original path makes the default unlock target occupied.
        Directory.CreateDirectory(entry.OriginalPath);

        Assert.Equal("ErrTargetOccupied", Assert.Throws<FolderLockerException>(() => service.Unlock(entry)).Key);
        // The suggestion puts the given label in parentheses after the folder name, giving "Docs
        // (restored)". Unlocking there also rewrites the entry's OriginalPath.
        var alternative = LockService.SuggestRestorePath(entry, "restored");
        Assert.Equal(Path.Combine(Root, "Docs (restored)"), alternative);
        Assert.Equal(alternative, service.Unlock(entry, alternative));
        Assert.True(File.Exists(Path.Combine(alternative, "note.txt")));
        Assert.Equal(alternative, entry.OriginalPath);

        // The entry is now Unlocked, so a second unlock is refused. Forcing it back to Locked
        // shows that the vault is checked next, and it is gone.
        Assert.Equal("ErrAlreadyUnlocked", Assert.Throws<FolderLockerException>(() => service.Unlock(entry)).Key);
        entry.State = LockState.Locked;
        Assert.Equal("ErrVaultMissing", Assert.Throws<FolderLockerException>(() => service.Unlock(entry)).Key);
    }

    [Fact]
    public void SuggestRestorePathCountsPastTakenNames()
    {
        var entry = new LockEntry { OriginalPath = Path.Combine(Root, "Docs") };
        // A folder and a plain file both count as taken names. "Docs (restored)" and "Docs
        // (restored 2)" exist, so the suggestion moves on to 3.
        Directory.CreateDirectory(Path.Combine(Root, "Docs (restored)"));
        File.WriteAllText(Path.Combine(Root, "Docs (restored 2)"), "");

        Assert.Equal(Path.Combine(Root, "Docs (restored 3)"), LockService.SuggestRestorePath(entry, "restored"));
    }

    [Fact]
    public void ReconcileMarksUnlockedOnlyWhereTheVaultIsGoneAndTheFolderIsBack()
    {
        var service = new LockService();
        var gone = service.TryRecoverFromStub(MakeLockedLeftover("Gone", Code))!;
        var kept = service.TryRecoverFromStub(MakeLockedLeftover("Kept", Code))!;
        // Only Gone meets both conditions: its vault is deleted and its folder exists again. So
        // Reconcile returns 1, marks it Unlocked and deletes its stub, while Kept stays Locked
        // with its stub.
        Directory.Delete(gone.VaultPath, true);
        Directory.CreateDirectory(gone.OriginalPath);

        Assert.Equal(1, service.Reconcile());

        // Saving replaces the service's entries with what is on disk, so they are looked up again.
        Assert.Equal(LockState.Unlocked, service.Store.FindById(gone.Id).State);
        Assert.False(File.Exists(gone.StubPath));
        Assert.Equal(LockState.Locked, service.Store.FindById(kept.Id).State);
        Assert.True(File.Exists(kept.StubPath));
    }

    [Fact]
    public void ChangePasswordKeepsTheRecoveryCode()
    {
        var service = new LockService();
        var entry = service.TryRecoverFromStub(MakeLockedLeftover("Docs", Code))!;
        // A recovered entry has only the recovery hash from the stub and no password.
        Assert.False(entry.HasPassword);

        service.ChangePassword(entry, "secret");

        // Passwords are compared case-sensitively. The recovery code is normalized first, so lower
        // case with spaces instead of dashes still matches, but one changed letter does not.
        Assert.True(LockService.VerifyPassword(entry, "secret"));
        Assert.False(LockService.VerifyPassword(entry, "Secret"));
        Assert.True(LockService.VerifyRecoveryCode(entry, "abcde fghjk mnpqr stuvw"));
        Assert.False(LockService.VerifyRecoveryCode(entry, "ABCDE-FGHJK-MNPQR-STUVX"));
    }

    [Fact]
    public void LockRefusesWhatIsNoFolderOrAVault()
    {
        var service = new LockService();
        // A folder inside a directory with the fallback vault name is refused as part of a vault,
        // and a path that does not exist is refused as not a directory.
        var vault = Directory.CreateDirectory(Path.Combine(Root, VaultService.FallbackVaultName, "x")).FullName;

        Assert.Equal("ErrNotDirectory", Assert.Throws<FolderLockerException>(
            () => service.Lock(Path.Combine(Root, "missing"), "pw", null, true)).Key);
        Assert.Equal("ErrVaultSelf", Assert.Throws<FolderLockerException>(
            () => service.Lock(vault, "pw", null, true)).Key);
    }

    [Fact]
    public void StubsReadBackPlainObfuscatedOrNotAtAll()
    {
        var plain = MakeLockedLeftover("Plain", Code);
        var hidden = MakeLockedLeftover("Hidden", Code, LockMode.Stealth);

        // A Normal stub is readable JSON, while a Stealth stub does not contain the folder name in
        // plain text; ReadStub reads both back.
        Assert.StartsWith("{", File.ReadAllText(plain));
        Assert.DoesNotContain("Hidden", File.ReadAllText(hidden));
        Assert.Equal("Plain", LockService.ReadStub(plain)!.Name);
        Assert.Equal("Hidden", LockService.ReadStub(hidden)!.Name);
        // FromText returns null for non-stub text, broken JSON and whitespace, and ReadStub
        // returns null for a missing file instead of throwing.
        Assert.Null(StubInfo.FromText("not a stub"));
        Assert.Null(StubInfo.FromText("{ broken"));
        Assert.Null(StubInfo.FromText("  "));
        Assert.Null(LockService.ReadStub(Path.Combine(Root, "none.flock")));
    }
}
