using System.Threading.Tasks;

namespace FolderLocker.Core.Licensing;

/// <summary>A provider that can tell the Pro price as display text.</summary>
public interface ILicensePriceInfo
{
    Task<string?> GetPriceTextAsync();
}
