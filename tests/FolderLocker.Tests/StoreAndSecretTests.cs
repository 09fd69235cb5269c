using System.IO;
using System.Text.RegularExpressions;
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
    public void SecretsHashAndVerify()
    {
        var hash = SecretHasher.Hash("pässword");

        Assert.Matches(@"^pbkdf2-sha256\$600000\$[^$]+\$[^$]+$", hash);
        Assert.True(SecretHasher.Verify("pässword", hash));
        Assert.False(SecretHasher.Verify("password", hash));
        Assert.False(SecretHasher.Verify("pässword", null));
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
