/*
 * The result of an identity check, from success to unavailability.
 */
namespace FolderLocker.Core.Security;

public enum IdentityStatus
{
    Success,
    Cancelled,
    Failed,
    Unavailable,
}
