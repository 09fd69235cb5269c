/*
 * Reports and sells the Pro add-on through the Microsoft Store by calling a native helper DLL, and
 * supplies the add-on's price text. Each public method first honours a simulated mode or price
 * from StoreConfig, then checks that the process runs from a package, then reads the owner window
 * from the delegate and runs the blocking native call on the thread pool. Store failures become
 * exceptions in QueryAsync but PurchaseOutcome values in PurchaseAsync, where DescribeStoreError
 * turns error codes into localized messages. A missing DLL or export is reported as an unavailable
 * store, not a crash.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FolderLocker.Core.Licensing;

namespace FolderLocker.App.Licensing
{
    /// <summary>
    /// Microsoft Store license provider. Reads the add-on entitlement through the
    /// native helper; only available when the build is packaged for the Store.
    /// </summary>
    public sealed class StoreLicenseProvider : ILicenseProvider, ILicensePriceInfo
    {
        /// <summary>
        /// Every import in Native loads from this library when a call is first made, which is why
        /// each call site catches DllNotFoundException.
        /// </summary>
        private const string Dll = "FolderLockerNative.dll";
        private const int NoPackage = 15700;
        private const string AddOnStoreId = "YOUR_ADDON_STORE_ID";
        private readonly Func<nint> _hwndSource;
        /// <summary>
        /// Per-instance copy of the packaged check, null until IsAvailable is first read.
        /// </summary>
        private bool? _packaged;
        private string? _priceText;
        /// <summary>
        /// Set only once a price is in hand, so a failed lookup is retried on the next call.
        /// </summary>
        private bool _priceLoaded;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(
            ref int packageFullNameLength, StringBuilder? packageFullName);

        /// <summary>
        /// hwndSource is invoked on the calling thread before each native call to get the window
        /// that owns Store dialogs.
        /// </summary>
        public StoreLicenseProvider(Func<nint> hwndSource)
        {
            _hwndSource = hwndSource;
        }

        /// <summary>
        /// Copies the process-wide IsPackaged value into _packaged on first read.
        /// </summary>
        public bool IsAvailable => (_packaged ??= IsPackaged);

        /// <summary>
        /// A packaged process answers <c>GetCurrentPackageFullName</c>; an unpackaged one
        /// gets APPMODEL_ERROR_NO_PACKAGE (15700).
        /// </summary>
        private static bool DetectPackaged()
        {
            try
            {
                int length = 0;
                // A zero length with no buffer only probes; any result other than NoPackage counts
                // as packaged.
                return GetCurrentPackageFullName(ref length, null) != NoPackage;
            }
            catch
            {
                // Any exception from the import is treated as unpackaged.
                return false;
            }
        }

        public async Task<LicenseMode> QueryAsync(CancellationToken cancellationToken = default)
        {
            // A simulated mode takes precedence over the real Store, even in unpackaged builds.
            var simulated = StoreConfig.SimulatedMode;
            if (simulated is not null)
            {
                return simulated.Value;
            }

            if (!IsAvailable)
            {
                throw new InvalidOperationException("Store not available in this build.");
            }

            try
            {
                nint owner = _hwndSource();
                // A negative HRESULT from the helper becomes an exception that is rethrown at the
                // await.
                int isPro = await Task.Run(() =>
                {
                    int hr = Native.FL_StoreQueryLicense(AddOnStoreId, owner, out int pro);
                    if (hr < 0)
                    {
                        throw new InvalidOperationException("Store query failed: " + hr.ToString());
                    }
                    return pro;
                }).ConfigureAwait(false);

                return isPro != 0 ? LicenseMode.Pro : LicenseMode.Free;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Only a missing DLL or export is rewrapped; the failed-query exception passes
                // through unchanged.
                throw new InvalidOperationException("Store bridge missing.", ex);
            }
        }

        public async Task<PurchaseOutcome> PurchaseAsync(CancellationToken cancellationToken = default)
        {
            var simulated = StoreConfig.SimulatedMode;
            // Simulated Pro reports Success and simulated Free reports AlreadyOwned, so neither
            // path reaches the Store.
            if (simulated == LicenseMode.Pro)
            {
                return new PurchaseOutcome(PurchaseStatus.Success, null);
            }

            if (simulated == LicenseMode.Free)
            {
                return new PurchaseOutcome(PurchaseStatus.AlreadyOwned, null);
            }

            if (!IsAvailable)
            {
                return new PurchaseOutcome(PurchaseStatus.Unavailable, null);
            }

            try
            {
                nint owner = _hwndSource();
                StartupTrace.Log("store purchase", $"owner=0x{owner.ToInt64():X}");
                // The out value travels back in a tuple with the status so the extended HRESULT
                // leaves the lambda.
                var (status, ext) = await Task.Run(() =>
                    (Native.FL_StorePurchase(AddOnStoreId, owner, out int h), h))
                    .ConfigureAwait(false);
                // Success and user cancellation are not logged; every other status is traced with
                // its extended code in eight hex digits.
                if (status != 0 && status != 1)
                {
                    StartupTrace.Log("store purchase", $"status={status} ext=0x{unchecked((uint)ext):X8}");
                }
                switch (status)
                {
                    case 0: return new PurchaseOutcome(PurchaseStatus.Success, null);
                    case 1: return new PurchaseOutcome(PurchaseStatus.Cancelled, null);
                    // 2 = already purchased; a non-zero extended code is reported as a failure.
                    case 2: return ext == 0 ? new PurchaseOutcome(PurchaseStatus.AlreadyOwned, null) : new PurchaseOutcome(PurchaseStatus.Failed, DescribeStoreError(ext));
                    // 3 = Unable to contact the Store service (connection lost/network).
                    case 3: return new PurchaseOutcome(PurchaseStatus.Failed, Localization.Loc.T("UpErrNetwork"));
                    // An unknown status is described as if it were an HRESULT; a small value such
                    // as 4 matches no listed code and yields the generic message with 0x00000004.
                    default: return new PurchaseOutcome(PurchaseStatus.Failed, DescribeStoreError(status));
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Unlike QueryAsync, a missing helper here is returned as Unavailable instead of
                // thrown.
                return new PurchaseOutcome(PurchaseStatus.Unavailable, null);
            }
        }

        /// <summary>Maps a Microsoft Store error (HRESULT from the add-on call) to an actionable message.</summary>
        private static string DescribeStoreError(int hr)
        {
            // Reinterpreting the bits lets negative HRESULTs match the unsigned literals; for
            // example -1 becomes 0xFFFFFFFF.
            uint code = unchecked((uint)hr);
            if (code == 0x803F6108u)      // Store service not available
            {
                return Localization.Loc.T("UpStoreUnavailable");
            }

            if (code == 0x803F6105u)      // customer not signed in to the Store
            {
                return Localization.Loc.T("UpErrNotSignedIn");
            }

            if (code is 0x803F6102u or 0x803F6103u) // add-on not found for this product
            {
                return Localization.Loc.T("UpErrAddOnMissing");
            }

            if (code == 0x80070578u)      // ERROR_INVALID_WINDOW_HANDLE: the dialog got no usable owner window
            {
                return Localization.Loc.T("UpErrNoWindow");
            }

            if (code == 0x800705B4u         // ERROR_TIMEOUT
                || code == 0x800706BEu      // RPC_S_CALL_FAILED
                || code == 0x80072EE7u      // WININET_E_NAME_NOT_RESOLVED (DNS)
                || code == 0x80072EFDu      // WININET_E_CANNOT_CONNECT
                || code == 0x803F700Cu)     // Store offline / no network
            {
                return Localization.Loc.T("UpErrNetwork");
            }

            // Unrecognized codes are logged and placed in the message as 0x plus eight hex digits.
            StartupTrace.Log("store purchase failed", "0x" + code.ToString("X8"));
            return Localization.Loc.Format("UpPurchaseFailedFormat", "0x" + code.ToString("X8"));
        }

        public async Task<string?> GetPriceTextAsync()
        {
            // A price obtained earlier, real or simulated, is returned without another native
            // call.
            if (_priceLoaded)
            {
                return _priceText;
            }

            var simulatedPrice = StoreConfig.SimulatedPrice;
            if (!string.IsNullOrEmpty(simulatedPrice))
            {
                _priceText = simulatedPrice;
                _priceLoaded = true;
                return _priceText;
            }

            if (!IsAvailable)
            {
                // Returns null without setting _priceLoaded.
                return null;
            }

            try
            {
                // The buffer's capacity of 64 is passed to the helper as the size argument.
                var buffer = new StringBuilder(64);
                nint owner = _hwndSource();
                var ok = await Task.Run(() =>
                    Native.FL_StoreGetPrice(AddOnStoreId, owner, buffer, buffer.Capacity) == 0)
                    .ConfigureAwait(false);
                // Both a zero return and a non-empty string are required before the price is kept.
                if (ok && buffer.Length > 0)
                {
                    _priceText = buffer.ToString();
                }
                // Stays false when no price was read, so the next call tries again.
                _priceLoaded = _priceText is not null;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Native helper missing: no price text.
            }

            return _priceText;
        }

        /// <summary>
        /// Computed once when the type is initialized and shared by every instance.
        /// </summary>
        public static bool IsPackaged { get; } = DetectPackaged();

        /// <summary>
        /// CharSet.Unicode passes the add-on ID as UTF-16, and ExactSpelling makes the runtime bind
        /// only to the exact export names.
        /// </summary>
        private static class Native
        {
            [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
            internal static extern int FL_StoreQueryLicense(string addOnStoreId, nint owner, out int isPro);

            [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
            internal static extern int FL_StorePurchase(string addOnStoreId, nint owner, out int extendedHr);

            [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)]
            internal static extern int FL_StoreGetPrice(string addOnStoreId, nint owner, StringBuilder buffer, int capacity);
        }
    }
}
