using System;
using System.IO;
using System.Text.Json;

namespace FolderLocker.App.Licensing;

/// <summary>
/// What FolderLocker remembers locally (in
/// <c>%LOCALAPPDATA%\FolderLocker\portable-license.json</c>) once a license has been
/// activated on this machine: the license key, the instance id issued for this
/// machine, the instance name it was activated under and when.
/// </summary>
internal sealed record PortableLicenseRecord(
    string Key,
    string InstanceId,
    string InstanceName,
    DateTimeOffset ActivatedUtc);

/// <summary>One place that knows where the record lives.</summary>
internal static class PortableLicenseFile
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FolderLocker", "portable-license.json");

    /// <summary>
    /// Returns null for a missing, unreadable or incomplete record, so callers treat all three
    /// cases as "not activated".
    /// </summary>
    public static PortableLicenseRecord? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var record = JsonSerializer.Deserialize<PortableLicenseRecord>(File.ReadAllText(FilePath));
            // Only a record with both a key and an instance id is usable.
            return record is not null
                   && !string.IsNullOrWhiteSpace(record.Key)
                   && !string.IsNullOrWhiteSpace(record.InstanceId)
                ? record
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Errors are swallowed; after a failed save the activation succeeds on the server but the next
    /// query returns Free.
    /// </summary>
    public static void Save(PortableLicenseRecord record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(record));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deleting a file that is already gone is a no-op; other IO errors are swallowed, so the
    /// record can outlive a Clear.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch
        {
        }
    }
}
