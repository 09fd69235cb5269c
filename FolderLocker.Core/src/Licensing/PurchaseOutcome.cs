namespace FolderLocker.Core.Licensing;

/// <summary>The result of an Advanced purchase attempt.</summary>
public sealed record PurchaseOutcome(PurchaseStatus Status, string? Message = null)
{
    /// <summary>
    /// An already active licence counts as success, so buying twice is not shown as an error.
    /// </summary>
    public bool Ok => Status is PurchaseStatus.Success or PurchaseStatus.AlreadyOwned;
}
