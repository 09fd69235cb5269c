/*
 * Tests the portable licence provider's activation, query and deactivation against a locally
 * started licence service, and the store provider when the app is unpackaged. The module
 * initializer starts that service and sets FOLDERLOCKER_LICENSE_URL before the licence classes
 * read it. Each test clears the portable licence file before and after it runs. Stored is written
 * to that file whenever a test needs an activated record to exist.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FolderLocker.App.Licensing;
using FolderLocker.Core.Licensing;
using FolderLocker.Core.Model;
using FolderLocker.Stubs;
using Xunit;

namespace FolderLocker.Tests;

/// <summary>The portable licence against the licence service's stand-in, which refuses every key.</summary>
public class LicenseServiceTests : IDisposable
{
    /// <summary>Points the licence classes at the stand-in before any of them is first used.</summary>
    [ModuleInitializer]
    internal static void StartStandIn()
        => Environment.SetEnvironmentVariable("FOLDERLOCKER_LICENSE_URL", LicenseServiceStandIn.Start());

    /// <summary>
    /// The timestamp is taken once, when the type loads, and is shared by every test that saves
    /// this record.
    /// </summary>
    private static readonly PortableLicenseRecord Stored =
        new("KEY-1234", "instance-1", "PC", DateTimeOffset.UtcNow);

    public LicenseServiceTests() => PortableLicenseFile.Clear();

    public void Dispose() => PortableLicenseFile.Clear();

    [Fact]
    public async Task ActivationOfAnUnknownKeyIsRefusedAndLeavesTheFreeLimits()
    {
        var license = new LicenseManager(new PortableLicenseProvider());

        // A blank key and a padded key both come back as InvalidKey, and a refused activation
        // leaves no record on disk.
        Assert.Equal(ActivationOutcome.InvalidKey, await PortableLicenseProvider.ActivateAsync("   "));
        Assert.Equal(ActivationOutcome.InvalidKey, await PortableLicenseProvider.ActivateAsync(" KEY-1234 "));
        Assert.Null(PortableLicenseFile.Load());
        await license.RefreshAsync();

        Assert.False(license.IsPro);
        // The portable provider offers no in-app purchase, and one locked Stealth folder already
        // uses up the free Stealth limit.
        Assert.False(license.CanPurchaseInApp);
        var locked = new[] { new LockEntry { Mode = LockMode.Stealth, State = LockState.Locked } };
        Assert.False(license.CheckLock(LockMode.Stealth, locked).Allowed);
    }

    [Fact]
    public async Task QueryIsFreeWithoutARecordAndClearsARecordTheServiceCallsInactive()
    {
        var provider = new PortableLicenseProvider();
        Assert.Equal(LicenseMode.Free, await provider.QueryAsync());

        // With a record saved, the query reaches the service; its inactive answer both yields Free
        // and deletes the record.
        PortableLicenseFile.Save(Stored);
        Assert.Equal(LicenseMode.Free, await provider.QueryAsync());
        Assert.Null(PortableLicenseFile.Load());
    }

    [Fact]
    public async Task DeactivationNeedsARecordAndClearsItOnAnAnswer()
    {
        // Without a record there is nothing to deactivate, so the call returns false.
        Assert.False(await PortableLicenseProvider.DeactivateAsync());

        PortableLicenseFile.Save(Stored);
        // An answer from the service makes the call return true and removes the record.
        Assert.True(await PortableLicenseProvider.DeactivateAsync());
        Assert.Null(PortableLicenseFile.Load());
    }

    [Fact]
    public async Task StoreProviderIsUnavailableUnpackaged()
    {
        // When the app is unpackaged, IsAvailable is false, QueryAsync throws, a purchase reports
        // Unavailable and there is no price text.
        var store = new StoreLicenseProvider(() => 0);

        Assert.False(store.IsAvailable);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.QueryAsync());
        Assert.Equal(PurchaseStatus.Unavailable, (await store.PurchaseAsync()).Status);
        Assert.Null(await store.GetPriceTextAsync());
    }
}
