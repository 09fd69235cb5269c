using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FolderLocker.Core.Licensing;
using FolderLocker.Core.Model;

namespace FolderLocker.App.Licensing;

/// <summary>
/// The licence the program runs under: the cached mode until the provider answers, and the free
/// plan's limits on locked folders.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>Normal locked folders the free plan allows.</summary>
    public const int FreeNormalLimit = 3;

    /// <summary>Hidden locked folders the free plan allows.</summary>
    public const int FreeStealthLimit = 1;

    private readonly ILicenseProvider _provider;
    private LicenseMode _mode = LicenseCache.Load();

    public LicenseManager(ILicenseProvider provider)
    {
        _provider = provider;
    }

    public event EventHandler? Changed;

    public bool IsPro => _mode == LicenseMode.Pro;

    /// <summary>Whether Pro can be bought inside the program: only through an available Store.</summary>
    public bool CanPurchaseInApp => _provider is StoreLicenseProvider && _provider.IsAvailable;

    /// <summary>
    /// Asks the provider and caches its answer; when the provider throws (service unreachable,
    /// Store not available) the mode stays as it was.
    /// </summary>
    public async Task RefreshAsync()
    {
        LicenseMode mode;
        try
        {
            mode = await _provider.QueryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            StartupTrace.Log("license refresh", ex.GetType().Name + ": " + ex.Message);
            return;
        }

        LicenseCache.Save(mode);
        if (mode == _mode) return;
        _mode = mode;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether one more folder may be locked in <paramref name="mode"/>.</summary>
    public LockAllowance CheckLock(LockMode mode, IReadOnlyList<LockEntry> locked)
    {
        var stealth = mode == LockMode.Stealth;
        var used = locked.Count(e => e.Mode == mode);
        var limit = IsPro ? int.MaxValue : stealth ? FreeStealthLimit : FreeNormalLimit;
        return new LockAllowance(used < limit, used, limit, stealth);
    }

    public async Task<string?> GetPriceTextAsync()
        => _provider is ILicensePriceInfo price ? await price.GetPriceTextAsync() : null;

    public async Task<PurchaseOutcome> PurchaseAsync()
    {
        var outcome = await _provider.PurchaseAsync();
        if (outcome.Ok) await RefreshAsync();
        return outcome;
    }
}
