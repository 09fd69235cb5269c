/*
 * Tests the free-plan lock limits, the licence cache and the UI language switch, using the app's
 * real per-user data folder under local application data. The constructor clears the portable
 * licence record and deletes the cached licence file, so each test starts with neither, and
 * Dispose deletes the cache again. The licence tests build a LicenseManager over a provider, call
 * RefreshAsync, then pass CheckLock a list of already locked entries. The language test changes
 * the process-wide culture and the saved settings, then restores both in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FolderLocker.App;
using FolderLocker.App.Licensing;
using FolderLocker.App.Localization;
using FolderLocker.Core.Licensing;
using FolderLocker.Core.Model;
using Xunit;

namespace FolderLocker.Tests;

public class AppTests : IDisposable
{
    /// <summary>
    /// This is the folder that holds settings.json and license.json, so these tests read and write
    /// real user data, not a temporary copy.
    /// </summary>
    private static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderLocker");

    private static readonly string CacheFile = Path.Combine(Data, "license.json");

    public AppTests()
    {
        PortableLicenseFile.Clear();
        // The folder is created before the delete because File.Delete throws when the folder is
        // missing, though not when only the file is absent.
        Directory.CreateDirectory(Data);
        File.Delete(CacheFile);
    }

    public void Dispose() => File.Delete(CacheFile);

    /// <summary>
    /// Normal entries come first, then Stealth ones, all in Locked state; for example, Locked(2, 1)
    /// gives two Normal entries and one Stealth entry.
    /// </summary>
    private static LockEntry[] Locked(int normal, int hidden) =>
        Enumerable.Repeat(LockMode.Normal, normal).Concat(Enumerable.Repeat(LockMode.Stealth, hidden))
            .Select(mode => new LockEntry { Mode = mode, State = LockState.Locked }).ToArray();

    [Fact]
    public async Task FreePlanAllowsThreeNormalAndOneHiddenFolder()
    {
        var license = new LicenseManager(new PortableLicenseProvider());
        await license.RefreshAsync();
        Assert.False(license.IsPro);

        // The Normal limit is three, so with two Normal folders locked, Remaining is 3 - 2 = 1.
        // The locked Stealth entry does not count against that limit, or Remaining would be 0.
        var below = license.CheckLock(LockMode.Normal, Locked(2, 1));
        Assert.True(below.Allowed);
        Assert.Equal(1, below.Remaining);
        Assert.False(license.CheckLock(LockMode.Normal, Locked(3, 0)).Allowed);
        // Stealth has its own limit of one, so three Normal locks do not block it. One locked
        // Stealth entry leaves 1 - 1 = 0, and the refusal is flagged as Stealth.
        Assert.True(license.CheckLock(LockMode.Stealth, Locked(3, 0)).Allowed);
        var hidden = license.CheckLock(LockMode.Stealth, Locked(0, 1));
        Assert.False(hidden.Allowed);
        Assert.Equal(0, hidden.Remaining);
        Assert.True(hidden.Stealth);
    }

    [Fact]
    public async Task RefreshKeepsTheCachedModeWhenTheProviderThrowsAndTakesItsAnswerOtherwise()
    {
        // The cache is seeded as Pro. The store provider built this way throws from its query when
        // the app is unpackaged, so RefreshAsync keeps the cached Pro and raises no Changed event.
        LicenseCache.Save(LicenseMode.Pro);
        var changes = 0;

        var store = new LicenseManager(new StoreLicenseProvider(() => 0));
        store.Changed += (_, _) => changes++;
        await store.RefreshAsync();
        Assert.True(store.IsPro);
        Assert.Equal(0, changes);

        // A new manager reports the cached Pro before any refresh. The portable provider answers
        // Free when there is no record, so the refresh fires Changed once and writes Free back to
        // the cache.
        var portable = new LicenseManager(new PortableLicenseProvider());
        portable.Changed += (_, _) => changes++;
        Assert.True(portable.IsPro);
        await portable.RefreshAsync();
        Assert.False(portable.IsPro);
        Assert.Equal(1, changes);
        Assert.Equal(LicenseMode.Free, LicenseCache.Load());
    }

    [Fact]
    public void LicenseCacheReadsMissingOrDamagedAsFree()
    {
        Assert.Equal(LicenseMode.Free, LicenseCache.Load());
        // Unparsable JSON and an unknown Mode value both load as Free instead of throwing.
        File.WriteAllText(CacheFile, "{ damaged");
        Assert.Equal(LicenseMode.Free, LicenseCache.Load());
        File.WriteAllText(CacheFile, "{\"Mode\":\"Gold\",\"CheckedUtc\":\"2026-01-01T00:00:00Z\"}");
        Assert.Equal(LicenseMode.Free, LicenseCache.Load());
    }

    [Fact]
    public void SwitchSetsAndSavesTheLanguageAndTextsFallBackToEnglish()
    {
        // Both values are captured first because Switch changes the process-wide UI culture and
        // writes settings.json.
        var culture = CultureInfo.CurrentUICulture;
        var saved = AppSettings.Current.UiLanguage;
        try
        {
            Assert.True(LocalizationManager.Switch("de"));

            Assert.Equal("de", CultureInfo.CurrentUICulture.Name);
            Assert.Equal("de", LocalizationManager.CurrentCode);
            // The file is checked as raw text, so the match depends on the space after the colon
            // in the saved JSON.
            Assert.Contains("\"UiLanguage\": \"de\"", File.ReadAllText(Path.Combine(Data, "settings.json")));
            // The language is German, yet the header is English: keys missing from the German
            // texts fall back to English, and an unknown key comes back as the key itself.
            Assert.Equal("Lock a folder", Loc.T("LockHeader"));
            Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));
            Assert.Equal("Hint: x", Loc.Format("UnlockHintFormat", "x"));
        }
        finally
        {
            // The default thread culture is reset along with the current one, so threads started
            // later do not keep the switched language.
            CultureInfo.DefaultThreadCurrentUICulture = null;
            CultureInfo.CurrentUICulture = culture;
            AppSettings.Current.UiLanguage = saved;
            AppSettings.Save();
        }
    }
}
