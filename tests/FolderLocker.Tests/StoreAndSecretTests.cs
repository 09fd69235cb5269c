/*
 * Tests LockStore's loading, saving and merging across its files, and SecretHasher's password and
 * recovery code helpers. A store given a path uses that file, while one built without a path also
 * reads the legacy file, so the merge test removes its entries and the .migrated file afterwards.
 * A damaged file with the store's own file name is renamed aside and reported. One with another
 * name stays where it is and raises no error.
 */
using System.IO;
using System.Text.RegularExpressions;
using FolderLocker.Core.Model;
using FolderLocker.Core.Security;
using FolderLocker.Core.Storage;
using Xunit;

namespace FolderLocker.Tests;

public class StoreAndSecretTests : TempFolder
{
    [Fact]
    public void UnreadableOwnStoreFileIsQuarantinedAndReported()
    {
        var own = Path.Combine(Root, StoreLocator.FileName);
        File.WriteAllText(own, "damaged");
        var store = new LockStore(own);

        store.Load();

        // The damaged file is renamed to the store's name plus a middle part and .bad, so the
        // store starts empty and the error remains in LastLoadError.
        Assert.NotNull(store.LastLoadError);
        Assert.False(File.Exists(own));
        Assert.Single(Directory.GetFiles(Root, StoreLocator.FileName + ".*.bad"));
        Assert.Empty(store.Entries);
    }

    [Fact]
    public void UnreadableForeignStoreFileIsLeftAloneAndNotReported()
    {
        var foreign = Path.Combine(Root, "store-someone.bin");
        File.WriteAllText(foreign, "damaged");
        var store = new LockStore(foreign);

        store.Load();

        Assert.Null(store.LastLoadError);
        Assert.True(File.Exists(foreign));
    }

    [Fact]
    public void PinnedStoreSavesToItsOwnFile()
    {
        var pinned = Path.Combine(Root, "store.bin");
        var store = new LockStore(pinned);
        var kept = new LockEntry { DisplayName = "Kept", VaultPath = Path.Combine(Root, "v1") };
        var gone = new LockEntry { DisplayName = "Gone", VaultPath = Path.Combine(Root, "v2") };
        store.Upsert(kept);
        store.Upsert(gone);
        // The second save must drop the removed entry from the pinned file itself, so a fresh
        // store on the same path reads back only Kept.
        store.Save();
        store.Remove(store.FindById(gone.Id));
        store.Save();

        var fresh = new LockStore(pinned);
        fresh.Load();
        Assert.Equal(kept.Id, Assert.Single(fresh.Entries).Id);
    }

    [Fact]
    public void RemovedOrMovedEntriesDoNotComeBackFromTheFilesThatHeldThem()
    {
        var store = new LockStore();
        var moved = new LockEntry { DisplayName = "Here", VaultPath = Path.Combine(Root, "v1") };
        store.Upsert(moved);
        store.Save();
        // This entry is written directly into the legacy file, which the default store then also
        // loads, so Old can be found after Load.
        var legacy = new LockStore(StoreLocator.LegacyStorePath);
        var old = new LockEntry { DisplayName = "Old", VaultPath = Path.Combine(Root, "v2") };
        legacy.Upsert(old);
        legacy.Save();

        // The moved entry has no path left, so it goes to the offline file and the legacy file
        // is not retired.
        store.Load();
        store.Remove(store.FindById(old.Id));
        // The same Id replaces the moved entry with a record that has no vault path. Removing Old
        // must keep it from reloading out of the legacy file.
        store.Upsert(new LockEntry { Id = moved.Id, DisplayName = "Offline" });
        store.Save();

        var fresh = new LockStore();
        fresh.Load();
        Assert.Null(fresh.FindById(old.Id));
        Assert.Equal("Offline", fresh.FindById(moved.Id).DisplayName);
        // These lines undo the test's changes to the shared default store and delete the .migrated
        // file.
        fresh.Remove(fresh.FindById(moved.Id));
        fresh.Save();
        File.Delete(StoreLocator.LegacyStorePath + ".migrated");
    }

    [Fact]
    public void SecretsHashAndVerify()
    {
        var hash = SecretHasher.Hash("pässword");

        // The hash has four $-separated fields: the scheme name, the iteration count 600000, and
        // two non-empty fields.
        Assert.Matches(@"^pbkdf2-sha256\$600000\$[^$]+\$[^$]+$", hash);
        Assert.True(SecretHasher.Verify("pässword", hash));
        Assert.False(SecretHasher.Verify("password", hash));
        Assert.False(SecretHasher.Verify("pässword", null));
        // A changed scheme prefix fails verification, and a null hash gives false rather than an
        // exception. Two hashes of one password differ, so passwords must be checked with Verify,
        // not by comparing hashes.
        Assert.False(SecretHasher.Verify("pässword", "sha1" + hash.Substring(13)));
        Assert.NotEqual(hash, SecretHasher.Hash("pässword"));
    }

    [Fact]
    public void RecoveryCodesHaveFourGroupsAndNormalise()
    {
        var code = SecretHasher.CreateRecoveryCode();

        Assert.Matches(new Regex("^[2-9A-HJ-NP-Z]{5}(-[2-9A-HJ-NP-Z]{5}){3}$"), code);
        Assert.NotEqual(code, SecretHasher.CreateRecoveryCode());
        Assert.Equal("ABCDEFGHJK", SecretHasher.NormalizeRecoveryCode(" abcde-fghjk "));
    }
}
