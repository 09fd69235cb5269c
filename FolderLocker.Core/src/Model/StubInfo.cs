using System;
using System.Text;
using System.Text.Json;

namespace FolderLocker.Core.Model;

/// <summary>
/// The metadata a locked folder carries on disk.
/// </summary>
public sealed class StubInfo
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Local time with offset, like LockEntry.CreatedUtc.
    /// </summary>
    public DateTimeOffset LockedUtc { get; set; } = DateTimeOffset.Now;

    public string? Hint { get; set; }

    public string? RecoveryHash { get; set; }

    public string App { get; set; } = "FolderLocker";

    /// <summary>
    /// Changing property names or Version changes what FromText can read back from existing stubs.
    /// </summary>
    public int Version { get; set; } = 2;

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static StubInfo? FromJson(string json)
    {
        try
        {
            // Returns null for malformed JSON rather than throwing; a literal "null" document also
            // gives null.
            return JsonSerializer.Deserialize<StubInfo>(json, Options);
        }
        catch
        {
            return null;
        }
    }

    // Lightly obfuscate the stub's JSON (recovery hash + hint) so a casual look
    // does not read it as plaintext. Base64 + XOR with a fixed key: deterrence
    // against casual reading, NOT confidentiality.
    // ToText output is never plaintext JSON, so it is trivially distinguishable
    // from a legacy stub (which starts with '{').
    private const string ObfuscationKey = "FolderLocker stub obfuscation v1";

    public string ToObfuscatedText()
    {
        var json = ToJson();
        var data = Encoding.UTF8.GetBytes(json);
        var key = Encoding.UTF8.GetBytes(ObfuscationKey);
        var outBytes = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
            outBytes[i] = (byte)(data[i] ^ key[i % key.Length] ^ (byte)((i * 31) + 7));
        return Convert.ToBase64String(outBytes);
    }

    public static StubInfo? FromText(string? text)
    {
        // Null, empty or whitespace text means there is no stub.
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // Legacy stubs are plaintext JSON and still parse directly.
        if (text.StartsWith("{", StringComparison.Ordinal))
            return FromJson(text);
        try
        {
            var data = Convert.FromBase64String(text);
            var key = Encoding.UTF8.GetBytes(ObfuscationKey);
            var outBytes = new byte[data.Length];
            for (var i = 0; i < data.Length; i++)
                outBytes[i] = (byte)(data[i] ^ key[i % key.Length] ^ (byte)((i * 31) + 7));
            return FromJson(Encoding.UTF8.GetString(outBytes));
        }
        catch
        {
            // Bad Base64, or bytes that do not decode to valid JSON, give null, like an unreadable
            // stub.
            return null;
        }
    }
}
