namespace FolderLocker.App.Licensing;

/// <summary>
/// Stable license service endpoints and the payment link for the portable edition.
/// </summary>
public static class PortableLicenseConfig
{
    public const string WorkerBase = "https://license.folderlocker.example/";

    public static string PaymentUrl => "https://www.creem.io/payment/PRODUCT_ID_PLACEHOLDER";

    /// <summary>
    /// WorkerBase ends with "/", so Endpoint("validate") gives the base URL followed by "validate".
    /// </summary>
    public static string Endpoint(string action) => WorkerBase + action;
}
