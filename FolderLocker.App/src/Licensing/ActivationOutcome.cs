/*
 * Lists the possible results of an attempt to activate a license.
 */
namespace FolderLocker.App.Licensing
{
    public enum ActivationOutcome
    {
        Succeeded = 0,
        InvalidKey = 1,
        LimitReached = 2,
        NetworkError = 3,
        Failed = 4
    }
}
