/*
 * The two licence levels: Free, with limits on locked folders, and Pro.
 */
namespace FolderLocker.Core.Licensing;

public enum LicenseMode
{
    Free,
    Pro,
}
