/*
 * Keeps lock entries in encrypted JSON files: one index file per volume, plus offline and legacy
 * files under local application data. Load merges every discovered file by id. Upsert and Remove
 * then change Entries in memory and record each id as dirty or removed. Save sends each entry to
 * the index file on its own volume and merges with what other processes wrote in the meantime. It
 * parks unplaceable entries offline and prunes stale ids from files that received nothing. Load
 * and Save hold both _gate and a named cross-process mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using FolderLocker.Compat;
using FolderLocker.Core.Model;

namespace FolderLocker.Core.Storage
{
    public sealed class LockStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        private const string MutexName = "Local\\FolderLocker.Store";

        private readonly string _fixedPath;
        private readonly object _gate = new object();
        private readonly List<string> _paths = new List<string>();
        /// <summary>
        /// _dirty holds ids changed here since the last Load or Save, and their in-memory copy
        /// beats the one on disk. _removed holds ids deleted here, which are dropped from every
        /// file Save writes.
        /// </summary>
        private readonly HashSet<string> _dirty =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _removed =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These are files that exist but failed to load. Save never writes to them and sends their
        /// entries offline instead, so an unreadable file is never overwritten.
        /// </summary>
        private readonly HashSet<string> _unreadable =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Caches the prepared vault root for each volume root. A failure is cached as null, so
        /// that volume is not retried for the life of this instance.
        /// </summary>
        private readonly Dictionary<string, string> _indexRootByVolume =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LockStore(string path = null)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                _fixedPath = path;
                _paths.Add(path);
            }
        }

        public IReadOnlyList<string> StorePaths => _paths;

        public string StorePath =>
            _paths.Count == 0 ? string.Empty : string.Join("; ", _paths);

        public List<LockEntry> Entries { get; private set; } = new List<LockEntry>();

        public string LastLoadError { get; private set; }

        /// <summary>
        /// All state from an earlier load is discarded, so upserts and removals that were not saved
        /// are lost.
        /// </summary>
        public void Load(bool quarantineOnFailure = true) { lock (_gate) using (new ProcessLock()) {
            Entries = new List<LockEntry>();
            _dirty.Clear();
            _removed.Clear();
            _unreadable.Clear();
            LastLoadError = null;

            _paths.Clear();
            if (_fixedPath != null)
                _paths.Add(_fixedPath);
            else
                _paths.AddRange(StoreLocator.Discover());

            var byId = new Dictionary<string, LockEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _paths)
            {
                List<LockEntry> list;
                try
                {
                    if (!File.Exists(p)) continue;
                    list = ReadFile(p);
                }
                catch (Exception ex)
                {
                    // Only a file carrying this user's tag sets LastLoadError (first failure only)
                    // and is moved aside as .bad. Other files that fail, and own files that cannot
                    // be moved, are marked unreadable.
                    if (StoreLocator.IsOwnFile(p))
                    {
                        if (LastLoadError == null) LastLoadError = ex.Message;
                        if (quarantineOnFailure && Quarantine(p)) continue;
                    }
                    _unreadable.Add(p);
                    continue;
                }

                if (list == null) continue;
                foreach (var e in list)
                {
                    // Entries without an id are dropped. TryAdd keeps the first copy of each id,
                    // so with discovered paths a volume index file wins over the legacy and
                    // offline files.
                    if (!string.IsNullOrEmpty(e.Id))
                        byId.TryAdd(e.Id, e);
                }
            }

            Entries = byId.Values.ToList();
        } }

        public void Save() { lock (_gate) using (new ProcessLock()) {
            var groups = new Dictionary<string, List<LockEntry>>(StringComparer.OrdinalIgnoreCase);
            var offline = new List<LockEntry>();

            foreach (var entry in Entries)
            {
                if (_removed.Contains(entry.Id)) continue;
                // The target comes from the volume of the vault path, or of the original path when
                // no vault path is set. An entry with no usable volume, or whose file failed to
                // load, goes to the offline file.
                var p = _fixedPath ?? TargetPath(entry);
                if (p == null || _unreadable.Contains(p))
                {
                    offline.Add(entry);
                    continue;
                }

                if (!groups.TryGetValue(p, out var g))
                    groups[p] = g = new List<LockEntry>();
                g.Add(entry);
            }

            var saved = new List<LockEntry>();
            foreach (var (p, mine) in groups)
            {
                try
                {
                    // Re-reading the file keeps entries that another process added since Load. If
                    // the read or the write throws, the group falls back to the offline file and
                    // is not lost.
                    var merged = MergeGroup(mine, TryRead(p));
                    WriteFile(p, merged);
                    saved.AddRange(merged);
                    Remember(p);
                }
                catch
                {
                    offline.AddRange(mine);
                }
            }

            // Order matters: offline handling first, then pruning, and the legacy store is retired
            // only when every entry reached a volume file. A pinned store leaves the shared offline
            // and legacy files alone unless its own file could not take its entries.
            if (_fixedPath == null || offline.Count > 0) SaveOffline(offline, saved);
            PruneRemovedFiles(groups);
            if (offline.Count == 0 && _fixedPath == null) RetireLegacyStore();
            Entries = Dedupe(saved);
            _dirty.Clear();
            _removed.Clear();
        } }

        private void SaveOffline(List<LockEntry> offline, List<LockEntry> saved)
        {
            string path = StoreLocator.OfflineStorePath;
            if (offline.Count == 0)
            {
                // Even with nothing to park, the offline file is kept if it holds an id that is
                // not removed and not in Entries, which means this instance never loaded it. Its
                // entries are then added to saved. Otherwise the file is deleted and dropped from
                // _paths.
                var orphans = TryRead(path)?.Where(e => !_removed.Contains(e.Id)).ToList();
                if (orphans != null && orphans.Count > 0 &&
                    orphans.Any(e => Entries.All(x => !string.Equals(
                        x.Id, e.Id, StringComparison.OrdinalIgnoreCase))))
                {
                    saved.AddRange(orphans);
                    return;
                }
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                _paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
                return;
            }

            try
            {
                var merged = MergeGroup(offline, TryRead(path));
                WriteFile(path, merged);
                saved.AddRange(merged);
                Remember(path);
            }
            catch
            {
                // The entries still join saved, so they stay in Entries and are tried again on the
                // next Save.
                saved.AddRange(offline);
            }
        }

        /// <summary>
        /// Index files and the legacy file that received no group this time may still hold locally
        /// removed ids, or stale copies of ids changed here and saved elsewhere; they are rewritten
        /// without them, or deleted once empty.
        /// </summary>
        private void PruneRemovedFiles(Dictionary<string, List<LockEntry>> written)
        {
            foreach (var own in _paths.ToList())
            {
                if (written.ContainsKey(own)) continue;
                if (!StoreLocator.IsOwnFile(own) &&
                    !string.Equals(own, StoreLocator.LegacyStorePath, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(own, StoreLocator.OfflineStorePath, StringComparison.OrdinalIgnoreCase)) continue;

                var list = TryRead(own);
                // A file is rewritten only when it holds a removed or dirty id. Merging with an
                // empty local list keeps only the other ids: a file with A, B (removed) and C
                // (dirty) is rewritten with A alone.
                if (list == null || !list.Any(e => _removed.Contains(e.Id) || _dirty.Contains(e.Id))) continue;

                try { WriteFileOrPrune(own, MergeGroup(new List<LockEntry>(), list)); }
                catch { }
            }
        }

        /// <summary>
        /// An empty list deletes the file, then the index folder if it is now empty, then the
        /// folder above it if that is empty too. If the file cannot be deleted, the folders are
        /// left alone.
        /// </summary>
        private static void WriteFileOrPrune(string path, List<LockEntry> entries)
        {
            if (entries.Count > 0) { WriteFile(path, entries); return; }

            try { if (File.Exists(path)) File.Delete(path); } catch { return; }
            try
            {
                var folder = Path.GetDirectoryName(path);
                if (folder != null && Directory.Exists(folder) &&
                    Directory.GetFileSystemEntries(folder).Length == 0)
                {
                    Directory.Delete(folder);
                    var root = Path.GetDirectoryName(folder);
                    if (root != null && Directory.Exists(root) &&
                        Directory.GetFileSystemEntries(root).Length == 0)
                        Directory.Delete(root);
                }
            }
            catch { }
        }

        private void RetireLegacyStore()
        {
            string legacy = StoreLocator.LegacyStorePath;
            try
            {
                if (!File.Exists(legacy)) return;
                // A legacy file that failed to load stays in place so its entries are not lost.
                // After the rename to .migrated, Discover no longer finds it.
                if (_unreadable.Contains(legacy)) return;
                string claimed = legacy + ".migrated";
                FileEx.Move(legacy, claimed, true);
                _paths.RemoveAll(p => string.Equals(p, legacy, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
            }
        }

        private string TargetPath(LockEntry entry)
        {
            string full = !string.IsNullOrWhiteSpace(entry.VaultPath)
                ? entry.VaultPath
                : entry.OriginalPath;
            if (string.IsNullOrWhiteSpace(full)) return null;

            string root;
            try { root = Path.GetPathRoot(Path.GetFullPath(full)) ?? string.Empty; }
            catch { return null; }
            if (root.Length == 0) return null;

            try { if (!Directory.Exists(root)) return null; }
            catch { return null; }

            // Example: a vault path on D:\ gives root D:\, and the file is PathIn of D:\ combined
            // with PrimaryVaultName. EnsureDirectory also creates the index folder and marks it
            // Hidden and System.
            if (!_indexRootByVolume.TryGetValue(root, out var vaultRoot))
            {
                vaultRoot = EnsureDirectory(Path.Combine(root, VaultService.PrimaryVaultName));
                _indexRootByVolume[root] = vaultRoot;
            }
            return vaultRoot == null ? null : StoreLocator.PathIn(vaultRoot);
        }

        private static string EnsureDirectory(string vaultRoot)
        {
            try
            {
                string dir = StoreLocator.IndexDirectory(vaultRoot);
                Directory.CreateDirectory(dir);
                FileAttributes attrs = File.GetAttributes(dir);
                if ((attrs & (FileAttributes.Hidden | FileAttributes.System)) !=
                    (FileAttributes.Hidden | FileAttributes.System))
                {
                    File.SetAttributes(dir, attrs | FileAttributes.Hidden | FileAttributes.System);
                }
                return vaultRoot;
            }
            catch
            {
                return null;
            }
        }

        private void Remember(string path)
        {
            if (_paths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) return;
            _paths.Add(path);
        }

        private static List<LockEntry> Dedupe(List<LockEntry> entries)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<LockEntry>(entries.Count);
            foreach (var e in entries)
            {
                if (seen.Add(e.Id)) unique.Add(e);
            }
            return unique;
        }

        private List<LockEntry> TryRead(string path)
        {
            try { return File.Exists(path) ? ReadFile(path) : null; }
            catch { return null; }
        }

        private List<LockEntry> MergeGroup(List<LockEntry> mine, List<LockEntry> disk)
        {
            if (disk == null) return mine.Where(e => !_removed.Contains(e.Id)).ToList();

            var diskById = new Dictionary<string, LockEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in disk)
            {
                if (!_removed.Contains(e.Id)) diskById[e.Id] = e;
            }

            var result = new List<LockEntry>();
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in mine)
            {
                if (_removed.Contains(m.Id)) continue;
                // An entry not changed here takes the disk copy, which may hold another process's
                // update, while a dirty entry keeps the local copy. Example: mine A and B (dirty),
                // disk A', B' and C gives A', B and C.
                result.Add(diskById.TryGetValue(m.Id, out var d) && !_dirty.Contains(m.Id) ? d : m);
                handled.Add(m.Id);
            }

            // Entries only on disk were written by another process and are kept, unless changed here
            // and saved to another file.
            foreach (var d in disk)
            {
                if (!_removed.Contains(d.Id) && !_dirty.Contains(d.Id) && handled.Add(d.Id)) result.Add(d);
            }
            return result;
        }

        private static void WriteFile(string path, List<LockEntry> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string json = JsonSerializer.Serialize(entries, JsonOptions);
            byte[] blob = Dpapi.Protect(Encoding.UTF8.GetBytes(json));
            // The data is written to a .tmp file and then moved over the target, so a failure
            // while writing leaves the existing file untouched.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, blob);
            FileEx.Move(tmp, path, true);
        }

        private static bool Quarantine(string path)
        {
            try
            {
                string bad = path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bad";
                FileEx.Move(path, bad, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static List<LockEntry> ReadFile(string path)
        {
            byte[] cipher = File.ReadAllBytes(path);
            byte[] plain = Dpapi.Unprotect(cipher);
            string json = Encoding.UTF8.GetString(plain);
            // A failure to read, unprotect or parse throws to the caller. JSON that is null yields
            // null, which Load skips.
            return JsonSerializer.Deserialize<List<LockEntry>>(json);
        }

        public LockEntry FindById(string id)
        {
            return Entries.FirstOrDefault(e =>
                string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public LockEntry FindByOriginalPath(string path)
        {
            // Both sides go through NormalizePath, so trailing separators and relative forms still
            // match. Path.GetFullPath throws on a null or malformed path, whether that is the
            // argument or an entry's OriginalPath.
            return Entries.FirstOrDefault(e =>
                string.Equals(
                    NormalizePath(e.OriginalPath),
                    NormalizePath(path),
                    StringComparison.OrdinalIgnoreCase));
        }

        public void Upsert(LockEntry entry)
        {
            // Only the in-process lock is taken, and changes stay in memory until Save. Clearing
            // the removed mark undoes an earlier Remove, which keeps _dirty and _removed disjoint.
            lock (_gate)
            {
                int idx = Entries.FindIndex(e => string.Equals(e.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) Entries[idx] = entry; else Entries.Add(entry);
                _dirty.Add(entry.Id);
                _removed.Remove(entry.Id);
            }
        }

        public void Remove(LockEntry entry)
        {
            lock (_gate)
            {
                Entries.RemoveAll(e => string.Equals(e.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                _removed.Add(entry.Id);
                _dirty.Remove(entry.Id);
            }
        }

        public static string NormalizePath(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private sealed class ProcessLock : IDisposable
        {
            private readonly Mutex _mutex;
            private readonly bool _held;

            public ProcessLock()
            {
                // If the named mutex cannot be opened, a private unnamed one is marked held, so
                // the work goes ahead without cross-process exclusion.
                try { _mutex = new Mutex(false, MutexName); }
                catch { _mutex = new Mutex(); _held = true; return; }

                // After three seconds without the mutex, the work still goes ahead, unguarded. An
                // abandoned mutex becomes owned by this thread, so it counts as held.
                try { _held = _mutex.WaitOne(TimeSpan.FromSeconds(3)); }
                catch (AbandonedMutexException) { _held = true; }
                catch { _held = false; }
            }

            public void Dispose()
            {
                if (_held) { try { _mutex.ReleaseMutex(); } catch { } }
                try { _mutex.Dispose(); } catch { }
            }
        }
    }
}
