namespace FolderLocker.App.Licensing;

/// <summary>
/// Stable license service endpoints and the payment link for the portable edition.
/// </summary>
public static class PortableLicenseConfig
{
    /// <summary>FOLDERLOCKER_LICENSE_URL (ending in "/") points the client at another service.</summary>
    public static readonly string WorkerBase =
        System.Environment.GetEnvironmentVariable("FOLDERLOCKER_LICENSE_URL") ?? "https://license.folderlocker.example/";

    public static string PaymentUrl => "https://www.creem.io/payment/PRODUCT_ID_PLACEHOLDER";

    /// <summary>
    /// WorkerBase ends with "/", so Endpoint("validate") gives the base URL followed by "validate".
    /// </summary>
    public static string Endpoint(string action) => WorkerBase + action;
}
