using System.ComponentModel;

namespace FolderLocker.App.Localization;

/// <summary>
/// Live view over the app .resx: the XAML <c>{loc:Loc}</c> indexer binds to it,
/// and a language switch raises PropertyChanged so every bound string refreshes.
/// </summary>
public sealed class LocalizationSource : INotifyPropertyChanged
{
    public static readonly LocalizationSource Instance = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    public string this[string key] => Loc.T(key);

    /// <summary>
    /// "Item[]" is the WPF convention for "all indexer values changed", which refreshes every
    /// {loc:Loc} binding at once.
    /// </summary>
    public void Refresh() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}
