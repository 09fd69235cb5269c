/*
 * Whether a folder is currently locked or unlocked.
 */
namespace FolderLocker.Core.Model;

public enum LockState
{
    Locked,
    Unlocked,
}
