/*
 * Finds lock-store files. Each volume's vault has an index folder with one file per user tag, and
 * two more files sit under local application data. Discover checks ready local volumes first, then
 * the legacy and offline files, and returns full paths in that order without duplicates. IsOwnFile
 * tells this user's files apart from other tags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FolderLocker.Compat;

namespace FolderLocker.Core.Storage
{
    public static class StoreLocator
    {
        public const string IndexFolderName = "_index";
        private const string FilePrefix = "store-";
        private const string FileSuffix = ".bin";

        /// <summary>
        /// The name is fixed for the process. It is store- plus the first 8 hex characters of
        /// Hashing.Sha256 over the lowercased profile path (or the user name when that is empty),
        /// so different casings of the same path give one tag. Any failure gives the tag default.
        /// </summary>
        public static string FileName { get; } = FilePrefix + BuildUserTag() + FileSuffix;

        public static bool IsOwnFile(string path)
        {
            return string.Equals(
                Path.GetFileName(path), FileName, StringComparison.OrdinalIgnoreCase);
        }

        public static string LegacyStorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FolderLocker",
            "store.bin");

        public static string OfflineStorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FolderLocker",
            "store-offline.bin");

        public static IReadOnlyList<string> Discover()
        {
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var drive in EnumerateVolumes())
            {
                // A volume that throws is skipped so that one bad drive does not stop discovery.
                try { AddIfExistsAll(drive.RootDirectory.FullName, found, seen); }
                catch { }
            }

            AddIfExists(LegacyStorePath, found, seen);
            AddIfExists(OfflineStorePath, found, seen);
            return found;
        }

        private static IEnumerable<DriveInfo> EnumerateVolumes()
        {
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); }
            catch { yield break; }

            foreach (var drive in drives)
            {
                bool ready;
                try
                {
                    // Network and optical drives are skipped, as is any drive whose readiness or
                    // type check throws.
                    ready = drive.IsReady && drive.DriveType is
                        DriveType.Unknown or DriveType.Removable or DriveType.Fixed or DriveType.Ram;
                }
                catch
                {
                    ready = false;
                }
                if (ready) yield return drive;
            }
        }

        private static string BuildUserTag()
        {
            try
            {
                string raw = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(raw)) raw = Environment.UserName;
                byte[] hash = Hashing.Sha256(Encoding.UTF8.GetBytes(raw.ToLowerInvariant()));

                return Hashing.ToHex(hash).Substring(0, 8);
            }
            catch
            {
                return "default";
            }
        }

        public static string IndexDirectory(string vaultRoot)
        {
            return Path.Combine(vaultRoot, IndexFolderName);
        }

        public static string PathIn(string vaultRoot)
        {
            return Path.Combine(IndexDirectory(vaultRoot), FileName);
        }

        private static void AddIfExists(string path, List<string> found, HashSet<string> seen)
        {
            try
            {
                if (!File.Exists(path)) return;
                string full = Path.GetFullPath(path);
                if (seen.Add(full)) found.Add(full);
            }
            catch
            {
            }
        }

        private static void AddIfExistsAll(string volumeRoot, List<string> found, HashSet<string> seen)
        {
            try
            {
                string dir = IndexDirectory(Path.Combine(volumeRoot, VaultService.PrimaryVaultName));
                if (!Directory.Exists(dir)) return;

                AddIfExists(Path.Combine(dir, FileName), found, seen);

                // This user's file is added first, then every store-*.bin in the folder, including
                // files with other users' tags. The seen set of full paths keeps each file once.
                foreach (string file in Directory.EnumerateFiles(dir, FilePrefix + "*" + FileSuffix))
                    AddIfExists(file, found, seen);
            }
            catch
            {
            }
        }
    }
}
