using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace FolderLocker.App.Localization;

[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocExtension()
    {
    }

    public LocExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Dependency properties get a binding that refreshes live when the
        // language changes; any other target falls back to a one-time lookup.
        var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
        // Only a dependency property can hold a binding; in templates or setters the target
        // differs and a one-time string is returned.
        if (target?.TargetObject is DependencyObject && target.TargetProperty is DependencyProperty)
        {
            // The path "[Key]" uses the indexer of LocalizationSource, whose Refresh call updates
            // this binding.
            var binding = new Binding($"[{Key}]")
            {
                Source = LocalizationSource.Instance,
                Mode = BindingMode.OneWay
            };
            return binding.ProvideValue(serviceProvider!);
        }
        return Loc.T(Key);
    }
}
