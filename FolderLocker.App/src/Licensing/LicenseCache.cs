/*
 * Persists the last confirmed license mode as a small JSON file under the local application data
 * folder and reads it back. Load falls back to Free when the file is missing, unreadable or
 * malformed, or names an unknown mode. Save writes the mode name with a UTC timestamp. Both
 * methods swallow every exception, so a failed write goes unnoticed.
 */
using System;
using System.IO;
using System.Text.Json;
using FolderLocker.Core.Licensing;

namespace FolderLocker.App.Licensing;

/// <summary>
/// Tiny on-disk cache of the last confirmed license mode. Free is the safe
/// default whenever nothing usable is cached.
/// </summary>
public static class LicenseCache
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FolderLocker", "license.json");

    public static LicenseMode Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return LicenseMode.Free;
            var snap = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(FilePath));
            // The parse ignores case, so a stored "pro" restores Pro.
            return snap is not null && Enum.TryParse(snap.Mode, true, out LicenseMode m) ? m : LicenseMode.Free;
        }
        catch
        {
            return LicenseMode.Free;
        }
    }

    public static void Save(LicenseMode mode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var snap = new Snapshot(mode.ToString(), DateTimeOffset.UtcNow);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(snap));
        }
        catch
        {
        }
    }

    private sealed record Snapshot(string Mode, DateTimeOffset CheckedUtc);
}
