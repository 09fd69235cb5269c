using System.Threading;
using System.Threading.Tasks;

namespace FolderLocker.Core.Licensing;

/// <summary>Where the licence mode comes from and where Pro is bought.</summary>
public interface ILicenseProvider
{
    bool IsAvailable { get; }

    Task<LicenseMode> QueryAsync(CancellationToken cancellationToken = default);

    Task<PurchaseOutcome> PurchaseAsync(CancellationToken cancellationToken = default);
}
