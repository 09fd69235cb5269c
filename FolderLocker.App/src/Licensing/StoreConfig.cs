using FolderLocker.Core.Licensing;

namespace FolderLocker.App.Licensing;

/// <summary>
/// Microsoft Store identifiers for the app and its Pro add-on. The portable
/// app's entitlement comes from the license service (see
/// <see cref="PortableLicenseConfig"/>), not the Microsoft Store.
/// </summary>
public static class StoreConfig
{
    /// <summary>Microsoft Store product ID of the Pro add-on.</summary>
    public const string AddOnStoreId = "ADDON_STORE_ID";

    /// <summary>The add-on's entitlement name.</summary>
    public const string AddOnName = "FolderLockerProForever";

    /// <summary>This app's Microsoft Store product ID.</summary>
    public const string AppStoreId = "APP_STORE_ID";

    /// <summary>Web link to this app's Store page.</summary>
    public const string AppStoreUrl = "https://apps.microsoft.com/detail/APP_STORE_ID";

    /// <summary>
    /// <c>ms-windows-store://</c> link to this app's Store page.
    /// </summary>
    public const string AppStoreProtocolUrl = "ms-windows-store://pdp/?productid=" + AppStoreId;

    /// <summary>
    /// Optional simulated license mode; none by default.
    /// </summary>
    public static LicenseMode? SimulatedMode { get; } = null;

    /// <summary>
    /// Optional simulated price text; none by default.
    /// </summary>
    public static string? SimulatedPrice { get; } = null;
}
