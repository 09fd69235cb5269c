/*
 * The possible results of a request to buy Pro.
 */
namespace FolderLocker.Core.Licensing;

public enum PurchaseStatus
{
    Success,
    AlreadyOwned,
    Cancelled,
    Unavailable,
    Failed,
    Pending,
}
