/*
 * Tests the recovery program's scanner and its texts, reached through the Recovery extern alias. A
 * scan below an ordinary folder walks the tree for stub files and recovers records through the
 * given LockService. A scan of a volume root looks at vault roots instead and compares their
 * folders with the store. The report carries the mode, the counts, cancellation and any error.
 */
extern alias Recovery;

using System;
using System.IO;
using System.Threading;
using FolderLocker.Core;
using FolderLocker.Core.Model;
using Recovery::FolderLocker.Recovery;
using Xunit;

namespace FolderLocker.Tests;

public class RecoveryTests : TempFolder
{
    private const string Code = "ABCDE-FGHJK-MNPQR-STUVW";

    [Fact]
    public void TreeScanRecoversRecordsFromStubs()
    {
        MakeLockedLeftover("Docs", Code);
        Directory.CreateDirectory(Path.Combine(Root, "sub"));
        File.WriteAllText(Path.Combine(Root, "sub", "Broken.flock"), "not a stub");
        var service = new LockService();

        // Both .flock files count as stubs, but only the readable one becomes a record, so
        // Recovered is 1 of 2.
        var report = RecoveryScanner.Scan(service, Root, null, CancellationToken.None);

        Assert.False(report.VolumeMode);
        Assert.Equal(2, report.StubFiles);
        Assert.Equal(1, report.Recovered);
        var entry = Assert.Single(service.LockedEntries, e => e.OriginalPath == Path.Combine(Root, "Docs"));
        Assert.Equal(LockState.Locked, entry.State);
    }

    [Fact]
    public void VolumeScanCountsVaultFoldersOrphansAndMissingOnes()
    {
        var vaults = Path.Combine(Root, "vaults");
        // PreferredRoot is process-wide, so it is reset in finally to keep later tests on the
        // default vault root.
        VaultService.PreferredRoot = vaults;
        try
        {
            var service = new LockService();
            service.TryRecoverFromStub(MakeLockedLeftover("Docs", Code, vaultRoot: vaults));
            var missing = service.TryRecoverFromStub(MakeLockedLeftover("Gone", Code, vaultRoot: vaults))!;
            Directory.Delete(missing.VaultPath, true);
            // Of the four folders left, only the Docs vault and the random id count as vault
            // folders, so _index and notes are skipped. The random id has no record and counts as
            // an orphan, and Gone's deleted vault counts as missing.
            Directory.CreateDirectory(Path.Combine(vaults, Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(Path.Combine(vaults, "_index"));
            Directory.CreateDirectory(Path.Combine(vaults, "notes"));

            // Scanning "/" selects volume mode, and the report lists the preferred root among its
            // vault roots.
            var report = RecoveryScanner.Scan(service, "/", null, CancellationToken.None);

            Assert.True(report.VolumeMode);
            Assert.Contains(vaults, report.VaultRoots);
            Assert.Equal(2, report.VaultDirs);
            Assert.Equal(1, report.OrphanVaultDirs);
            Assert.Equal(1, report.MissingVaultDirs);
        }
        finally
        {
            VaultService.PreferredRoot = null;
        }
    }

    [Fact]
    public void CancelledScanIsMarkedCancelled()
    {
        // A token that is already cancelled ends the scan as Cancelled, with no error recorded.
        var report = RecoveryScanner.Scan(new LockService(), Root, null, new CancellationToken(true));

        Assert.True(report.Cancelled);
        Assert.Null(report.Error);
    }

    [Fact]
    public void VolumeRootsAreTold()
    {
        Assert.True(RecoveryScanner.IsVolumeRoot("/"));
        Assert.False(RecoveryScanner.IsVolumeRoot(Root));
    }

    [Fact]
    public void RecTextsComeFromTheProgramsResource()
    {
        // Rec.T returns the key itself for unknown names. Rec.F fills in the arguments, and with
        // too few arguments it returns the pattern unformatted instead of throwing.
        Assert.Equal("FolderLocker Recovery", Rec.T("RecTitle"));
        Assert.Equal("NoSuchKey", Rec.T("NoSuchKey"));
        Assert.Equal("3 files in 4 folders scanned.", Rec.F("RecScanTreeLine", 3, 4));
        Assert.Equal("{0} files in {1} folders scanned.", Rec.F("RecScanTreeLine", 3));
    }
}
