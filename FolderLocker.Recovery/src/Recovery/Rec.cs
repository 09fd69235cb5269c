using System;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.Globalization;

namespace FolderLocker.Recovery;

/// <summary>
/// Localized strings from this exe's own <c>Strings.resources</c>, located by
/// its manifest resource name rather than an assumed BaseName.
/// </summary>
internal static class Rec
{
    private static ResourceManager Create()
    {
        try
        {
            // The manifest name carries the default namespace, which may differ from the assumed
            // one, so it is discovered.
            var names = typeof(Rec).Assembly.GetManifestResourceNames();
            // Prefer exact BaseName: FolderLocker.Recovery.Resources.Strings.resources.
            var manifestName = names.FirstOrDefault(n =>
                n.EndsWith("Resources.Strings.resources", StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(n => n.EndsWith(".Strings.resources", StringComparison.OrdinalIgnoreCase));
            // StripSuffix turns "X.Strings.resources" into the base name "X.Strings" that
            // ResourceManager expects.
            return new ResourceManager(
                StripSuffix(manifestName) ?? "FolderLocker.Recovery.Resources.Strings",
                typeof(Rec).Assembly);
        }
        catch
        {
            return new ResourceManager("FolderLocker.Recovery.Resources.Strings", typeof(Rec).Assembly);
        }
    }

    private static string? StripSuffix(string? manifestName)
    {
        if (string.IsNullOrEmpty(manifestName)) return null;
        const string Suffix = ".resources";
        return manifestName!.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase)
            ? manifestName.Substring(0, manifestName.Length - Suffix.Length)
            : manifestName;
    }

    private static readonly ResourceManager Rm = Create();

    /// <summary>
    /// Display version, sourced from the assembly's
    /// <see cref="AssemblyInformationalVersionAttribute"/>, falling back to
    /// major.minor.build of the assembly version.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        try
        {
            var asm = typeof(Rec).Assembly;
            var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                // Strip any "+<sha>" suffix, e.g. "1.6.0+abc1234".
                var plus = informational!.IndexOf('+');
                // plus > 0 keeps a string starting with "+" whole instead of returning an empty
                // version.
                return plus > 0 ? informational.Substring(0, plus) : informational;
            }

            // Fallback: the assembly version (4 parts, e.g. "1.6.0.0") — drop the revision.
            var v = asm.GetName().Version;
            // Build can be -1 when the version has only two parts, giving e.g. "1.6.-1".
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
        catch
        {
            return "1.0.0";
        }
    }

    public static string T(string key)
    {
        // A missing resource set throws instead of returning null; the key is shown rather than
        // crashing the UI.
        try { return Rm.GetString(key) ?? key; }
        catch { return key; }
    }

    public static string F(string key, params object[] args)
    {
        // A translation whose placeholders don't match args falls back to the unformatted text.
        try { return string.Format(CultureInfo.CurrentCulture, T(key), args); }
        catch (FormatException) { return T(key); }
    }
}
