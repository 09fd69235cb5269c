using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FolderLocker.Core;
using FolderLocker.Core.Model;
using FolderLocker.Core.Storage;

namespace FolderLocker.Recovery;

internal sealed record ScanProgress(string Stage, int Files);

internal sealed class ScanReport
{
    public bool VolumeMode { get; init; }
    public string Root { get; init; } = string.Empty;

    /// <summary>Vault roots under the volume that actually exist.</summary>
    public List<string> VaultRoots { get; } = new();

    public int VaultDirs { get; set; }
    public int OrphanVaultDirs { get; set; }
    /// <summary>
    /// Counted only for locked entries whose vault path is on the scanned volume.
    /// </summary>
    public int MissingVaultDirs { get; set; }   // registry points at a folder that isn't there

    // Tree mode extras.
    public int StubFiles { get; set; }
    public int Recovered { get; set; }
    public int FilesScanned { get; set; }
    public int DirsScanned { get; set; }

    public bool Cancelled { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Volume mode (root = volume root) inspects the vault roots on that volume
/// for orphaned and missing vault folders; tree mode walks a chosen folder
/// and recovers *.flock stub files.
/// </summary>
internal static class RecoveryScanner
{
    /// <summary>True when <paramref name="path"/> is a volume root (e.g. "C:\\").</summary>
    public static bool IsVolumeRoot(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root)) return false;
            // Normalise both sides (strip any trailing separator + compare
            // case-insensitively) so the check holds with or without a
            // trailing "\".
            static string Trim(string r) => r.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // "C:" and "C:\" both compare equal to root "C:\" after trimming; a subfolder never
            // does.
            return string.Equals(Trim(full), Trim(root), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs the scan in volume or tree mode depending on <paramref name="root"/>;
    /// cancellation and errors are recorded on the report.
    /// </summary>
    public static ScanReport Scan(LockService service, string root, IProgress<ScanProgress>? progress, CancellationToken token)
    {
        // Cancellation and errors never propagate; the caller checks Cancelled and Error on the
        // returned report.
        var report = new ScanReport { Root = root, VolumeMode = IsVolumeRoot(root) };
        try
        {
            if (report.VolumeMode)
            {
                ScanVaults(service, root, report, token);
                return report;
            }
            ScanTree(service, root, report, progress, token);
        }
        catch (OperationCanceledException) { report.Cancelled = true; }
        catch (Exception ex) { report.Error = ex.Message; }
        return report;
    }

    private static void ScanVaults(LockService service, string volumeRoot, ScanReport report, CancellationToken token)
    {
        // Case-insensitive to match Windows paths; an orphan is a directory whose full path equals
        // no entry's VaultPath exactly.
        var registered = new HashSet<string>(service.Entries.Select(e => e.VaultPath), StringComparer.OrdinalIgnoreCase);

        // Count locked entries on this volume whose vault folder is gone.
        foreach (var entry in service.Entries)
        {
            token.ThrowIfCancellationRequested();
            if (entry.State != LockState.Locked)
                continue;
            // GetPathRoot returns "C:\" with a separator, so volumeRoot must be passed in that
            // form for entries to match.
            if (!string.Equals(Path.GetPathRoot(entry.VaultPath), volumeRoot, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!Directory.Exists(entry.VaultPath))
                report.MissingVaultDirs++;
        }

        foreach (var candidate in CandidateVaultRoots(volumeRoot))
        {
            token.ThrowIfCancellationRequested();
            if (!Directory.Exists(candidate))
                continue;

            report.VaultRoots.Add(candidate);
            IEnumerable<string> dirs;
            // Directory.EnumerateDirectories can fail on access; that root stays listed in
            // VaultRoots but contributes no counts.
            try { dirs = Directory.EnumerateDirectories(candidate); }
            catch { continue; }

            foreach (var dir in dirs)
            {
                token.ThrowIfCancellationRequested();
                var name = Path.GetFileName(dir);
                // Index folder shares the vault root and must not be counted as a vault.
                if (name.Equals(StoreLocator.IndexFolderName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Vault dirs are named after a vault ID — 32 hex chars.
                // Anything else under the vault root is noise, not an orphan.
                if (name.Length != 32 || !name.All(Uri.IsHexDigit))
                    continue;
                report.VaultDirs++;
                if (!registered.Contains(dir))
                    report.OrphanVaultDirs++;
            }
        }
    }

    /// <summary>
    /// Where vault metadata can live on this volume: the $FolderLocker
    /// fallback root under the volume root, plus the configured preferred
    /// root when it is on this same volume and differs from the fallback.
    /// </summary>
    private static IEnumerable<string> CandidateVaultRoots(string volumeRoot)
    {
        yield return Path.Combine(volumeRoot, VaultService.PrimaryVaultName);

        // When the preferred root lies on another volume it is scanned only when that volume is
        // chosen.
        var preferred = VaultService.PreferredRoot;
        if (string.IsNullOrWhiteSpace(preferred))
            yield break;

        string preferredFull;
        try { preferredFull = Path.GetFullPath(preferred); }
        catch { yield break; }

        if (!string.Equals(Path.GetPathRoot(preferredFull), volumeRoot, StringComparison.OrdinalIgnoreCase))
            yield break;

        // Already emitted above — don't scan the same folder twice.
        if (string.Equals(preferredFull, Path.Combine(volumeRoot, VaultService.PrimaryVaultName), StringComparison.OrdinalIgnoreCase))
            yield break;

        yield return preferredFull;
    }

    // ---------------------------------------------------------------- tree

    // System folders skipped only when they sit directly under a volume root
    // that is itself the scan root; same-named folders deeper down are user data.
    private static readonly string[] SkipDirectoriesAtVolumeRoot =
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "PerfLogs", "Recovery",
    };

    private static readonly string[] SkipDirectoriesAnywhere =
    {
        VaultService.PrimaryVaultName, VaultService.FallbackVaultName, "$Recycle.Bin", "System Volume Information", "$WinREAgent", "Config.Msi",
    };

    private static void ScanTree(LockService service, string root, ScanReport report, IProgress<ScanProgress>? progress, CancellationToken token)
    {
        // Stack gives depth-first order; the order only affects progress, not totals.
        var queue = new Stack<string>();
        queue.Push(root);
        // Whether the scan root is a volume root — ShouldSkip then applies
        // the volume-root list to the root's direct children only.
        var volumeScan = IsVolumeRoot(root);

        var sinceProgress = 0;
        while (queue.Count > 0)
        {
            // Checked per directory and per file so cancellation is prompt in both wide and deep
            // trees.
            token.ThrowIfCancellationRequested();
            var dir = queue.Pop();
            report.DirsScanned++;

            // Subfolders are queued before files are read, so a file enumeration failure still
            // lets the walk descend.
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    if (!ShouldSkip(sub, dir, volumeScan, root))
                        queue.Push(sub);
                }
            }
            catch { /* unreadable folder — skip */ }

            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    token.ThrowIfCancellationRequested();
                    report.FilesScanned++;
                    sinceProgress++;

                    if (file.EndsWith(LockService.StubExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        report.StubFiles++;
                        // Recovered counts only non-null results; a stub that can't be restored is
                        // still counted in StubFiles.
                        try { if (service.TryRecoverFromStub(file) != null) report.Recovered++; }
                        catch { /* per-file failure must not abort the session */ }
                    }
                }
            }
            catch { }

            // Reported at most once per directory after 400 new files; small folders accumulate
            // until the threshold, and the final count is not reported here.
            if (sinceProgress >= 400)
            {
                sinceProgress = 0;
                progress?.Report(new ScanProgress("tree", report.FilesScanned));
            }
        }
    }

    /// <summary>
    /// Name lists apply to the folder name only; the full path is used just for attributes.
    /// </summary>
    private static bool ShouldSkip(string dir, string parent, bool rootIsVolume, string scanRoot)
    {
        var name = Path.GetFileName(dir);
        foreach (var s in SkipDirectoriesAnywhere)
        {
            if (name.Equals(s, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Only directly under the scan root, and only when that root is a volume root.
        if (rootIsVolume && string.Equals(parent, scanRoot, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var s in SkipDirectoriesAtVolumeRoot)
            {
                if (name.Equals(s, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        // Never follow reparse points (mount points, junctions, symlinks);
        // a folder whose attributes can't be read is skipped too.
        try
        {
            // Skipping reparse points prevents cycles through junctions and walking into another
            // volume.
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                return true;
        }
        catch { return true; }
        return false;
    }
}
