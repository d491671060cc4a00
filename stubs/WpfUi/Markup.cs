// Stand-in for the WPF-UI library (Wpf.Ui), which is not served here: the two markup extensions
// the till UI's XAML uses.
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

/// <summary>Theme resource keys; each name is the key of a brush in the theme dictionary.</summary>
public enum ThemeResource
{
    ApplicationBackgroundBrush,
    TextFillColorPrimaryBrush,
    TextFillColorSecondaryBrush,
    ControlElevationBorderBrush,
    CardBackgroundFillColorDefaultBrush,
    CardStrokeColorDefaultBrush,
    ControlFillColorDefaultBrush,
    ControlStrokeColorDefaultBrush,
    SystemFillColorCriticalBrush,
    SystemAccentColorPrimaryBrush,
}

/// <summary>{ui:SymbolIcon X} / {ui:SymbolIcon Symbol=X}: a new SymbolIcon for the symbol.</summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    public SymbolIconExtension() { }
    public SymbolIconExtension(SymbolRegular symbol) => Symbol = symbol;

    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon { Symbol = Symbol };
}

/// <summary>{ui:ThemeResource Key}: a dynamic reference to the theme resource of that name.</summary>
public class ThemeResourceExtension : MarkupExtension
{
    public ThemeResourceExtension() { }
    public ThemeResourceExtension(ThemeResource resourceKey) => ResourceKey = resourceKey;

    [ConstructorArgument("resourceKey")]
    public ThemeResource ResourceKey { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new DynamicResourceExtension(ResourceKey.ToString()).ProvideValue(serviceProvider);
}
