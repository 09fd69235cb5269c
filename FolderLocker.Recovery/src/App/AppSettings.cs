using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FolderLocker.App;

/// <summary>
/// Simple settings persisted to %LOCALAPPDATA%\FolderLocker\settings.json.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Cached after the first read; Save always writes this instance, so changes made through
    /// Current are what gets persisted.
    /// </summary>
    private static AppSettings? _current;
    public static AppSettings Current => _current ??= Load();

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FolderLocker", "settings.json");

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A file containing the JSON literal null deserializes to null, so defaults are
                // substituted rather than returning null.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch { /* corrupt settings shouldn't prevent startup */ }
        return new AppSettings();
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write failures are swallowed, so a setting change can be lost silently and is only
            // kept in memory for this run.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Current,
                new JsonSerializerOptions
                {
                    WriteIndented = true,
                    // Store plain Unicode rather than \uXXXX escapes.
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }));
        }
        catch { }
    }

    /// <summary>UI language code (e.g. "en", "de") or empty for follow-system.</summary>
    public string UiLanguage { get; set; } = string.Empty;

    /// <summary>Default state of the per-folder "Allow Windows Hello" option.</summary>
    public bool AllowHelloByDefault { get; set; } = true;

    public string VaultRoot { get; set; } = string.Empty;
}
