using System;
using System.Threading;
using System.Threading.Tasks;
using FolderLocker.Core.Licensing;

namespace FolderLocker.App.Licensing;

/// <summary>
/// ILicenseProvider for the portable edition, backed by FolderLocker's license
/// web service.
///
/// IsAvailable is always true. QueryAsync returns Free until the buyer
/// activates a key on this machine.
/// </summary>
public sealed class PortableLicenseProvider : ILicenseProvider
{
    public bool IsAvailable => true;

    public async Task<LicenseMode> QueryAsync(CancellationToken cancellationToken = default)
    {
        // A simulated mode short-circuits everything, including reading the local record.
        if (StoreConfig.SimulatedMode is { } simulated) return simulated;

        var raw = PortableLicenseFile.Load();
        if (raw is null)
            return LicenseMode.Free;

        var result = await CreemClient
            .ValidateAsync(raw.Key, raw.InstanceId, cancellationToken)
            .ConfigureAwait(false);

        // Retry once on a transient network failure rather than failing the gate.
        if (result.IsNetworkFailure)
        {
            // Waits 800 ms before the one retry; the wait honours cancellation and throws
            // TaskCanceledException if the caller cancels.
            await Task.Delay(800, cancellationToken).ConfigureAwait(false);
            result = await CreemClient
                .ValidateAsync(raw.Key, raw.InstanceId, cancellationToken)
                .ConfigureAwait(false);
        }

        // Network failure: surface distinctly so a legitimate buyer is not
        // downgraded just because the service was unreachable.
        if (result.IsNetworkFailure)
            throw new InvalidOperationException("license service unreachable");

        // This logs only the status code and the status field; the key itself is not written to
        // the log.
        StartupTrace.Log("license validate",
            $"http={result.HttpStatus} status={result.Status}");

        // Only an explicit active response keeps Pro. Anything else clears the
        // local record and reports Free.
        if (!string.Equals(result.Status, "active", StringComparison.OrdinalIgnoreCase))
        {
            // This also covers HTTP errors such as 404 and non-JSON bodies: any definite answer
            // other than "active" deletes the record.
            PortableLicenseFile.Clear();
            StartupTrace.Log("license", "stale local record cleared (server says not active)");
            return LicenseMode.Free;
        }

        return LicenseMode.Pro;
    }

    public Task<PurchaseOutcome> PurchaseAsync(CancellationToken cancellationToken = default) =>
        // The portable edition does not purchase in-app; any call reports Pending.
        Task.FromResult(new PurchaseOutcome(PurchaseStatus.Pending, null));

    // ---------- activation / deactivation (invoked from the License view) ----------

    /// <summary>
    /// Activates this machine with the buyer's license key and, on success,
    /// stores the key and the issued instance id locally.
    /// </summary>
    public static async Task<ActivationOutcome> ActivateAsync(string keyInput)
    {
        // Surrounding whitespace from a pasted key is removed before the empty check and before
        // the trimmed key is sent and stored.
        var key = keyInput.Trim();
        if (key.Length == 0) return ActivationOutcome.InvalidKey;

        // The machine name is sent as the instance name and also stored in the record.
        var machine = Environment.MachineName;
        var result = await CreemClient.ActivateAsync(key, machine, CancellationToken.None).ConfigureAwait(false);
        StartupTrace.Log("license activate",
            $"http={result.HttpStatus} status={result.Status} err={result.ErrorMessage}");

        if (result.IsNetworkFailure)
            return ActivationOutcome.NetworkError;

        if (!result.Ok)
            return DescribeFailure(result);

        // InstanceId is non-null here because PostAsync turns a successful activation without an
        // id into a failure.
        PortableLicenseFile.Save(new PortableLicenseRecord(key, result.InstanceId!, machine, DateTimeOffset.UtcNow));
        return ActivationOutcome.Succeeded;
    }

    /// <summary>
    /// Deactivate this machine's license (frees a seat). Clears the local record
    /// only after the service answers; on network error the local record
    /// is kept so the buyer can retry. Returns true on success.
    /// </summary>
    public static async Task<bool> DeactivateAsync()
    {
        // Returns false without contacting the service when there is no usable local record.
        var raw = PortableLicenseFile.Load();
        if (raw is null) return false;

        var result = await CreemClient.DeactivateAsync(raw.Key, raw.InstanceId, CancellationToken.None)
            .ConfigureAwait(false);

        // Retry once on a transient network failure.
        if (result.IsNetworkFailure)
        {
            // Uses no cancellation token, so this wait and both requests always run to completion
            // or timeout.
            await Task.Delay(800).ConfigureAwait(false);
            result = await CreemClient.DeactivateAsync(raw.Key, raw.InstanceId, CancellationToken.None)
                .ConfigureAwait(false);
        }

        // Network failure → keep the record so the buyer can retry later.
        if (result.IsNetworkFailure) return false;

        // Any definite server response ⇒ clear locally.
        PortableLicenseFile.Clear();
        // True also covers HTTP errors such as "not found"; the record is cleared whenever the
        // service answered.
        return true;
    }

    private static ActivationOutcome DescribeFailure(CreemClient.Result result)
    {
        var message = result.ErrorMessage;
        // A message containing "limit", or both "activation" and "maximum", counts as a seat limit
        // whatever the status code.
        var limitHit = ContainsIgnoreCase(message, "limit")
                       || ContainsIgnoreCase(message, "activation") && ContainsIgnoreCase(message, "maximum");
        // The limit check runs before the status check, so a 400 whose message mentions the limit
        // reports LimitReached.
        if (result.HttpStatus == 409 || limitHit)
            return ActivationOutcome.LimitReached;

        // Statuses not listed here, such as 5xx, give Failed rather than InvalidKey.
        if (result.HttpStatus is 400 or 401 or 403 or 404)
            return ActivationOutcome.InvalidKey;

        return ActivationOutcome.Failed;
    }

    /// <summary>
    /// A null message never matches, so a failure without a message is classified by status code
    /// alone.
    /// </summary>
    internal static bool ContainsIgnoreCase(string? text, string needle) =>
        text != null && text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
}
