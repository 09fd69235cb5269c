using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace FolderLocker.App.Localization;

/// <summary>
/// XAML resource lookup that stays live: binds (one-way) to
/// <see cref="LocalizationSource"/>, whose indexer resolves the key via
/// Loc.T at request time.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocExtension() { }
    public LocExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Only dependency properties can host a binding; setters, templates and plain CLR
        // properties get a one-time string instead.
        if (serviceProvider?.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target &&
            target.TargetObject is DependencyObject &&
            target.TargetProperty is DependencyProperty)
        {
            // Key is placed inside an indexer path, so a key containing "]" would break the path.
            var binding = new Binding("[" + Key + "]")
            {
                Source = LocalizationSource.Instance,
                Mode = BindingMode.OneWay,
            };
            return binding.ProvideValue(serviceProvider);
        }

        // Non-bindable target: the string is fixed at load and will not follow later language
        // switches.
        return Loc.T(Key);
    }
}
