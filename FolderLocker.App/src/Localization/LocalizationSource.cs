/*
 * Exposes string lookups through an indexer, so bindings on "[key]" update when Refresh raises the
 * all-indexers change notification.
 */
using System.ComponentModel;

namespace FolderLocker.App.Localization;

public sealed class LocalizationSource : INotifyPropertyChanged
{
    public static readonly LocalizationSource Instance = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Loc.T(key);

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}
