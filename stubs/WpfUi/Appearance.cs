// Stand-in for the WPF-UI library (Wpf.Ui), which is not served here: the library's theme call,
// which puts the theme resources its controls and the till UI's XAML look up by key
// (DynamicResource) into the application resources, in a light and a dark set.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>The themes the till applies.</summary>
public enum ApplicationTheme
{
    Dark,
    Light,
}

/// <summary>Applies a theme to the application.</summary>
public static class ApplicationThemeManager
{
    private static ResourceDictionary? _applied;

    /// <summary>The theme brushes (and ControlCornerRadius) replace the previous theme's in the application resources.</summary>
    public static void Apply(ApplicationTheme applicationTheme)
    {
        var dark = applicationTheme == ApplicationTheme.Dark;
        var theme = new ResourceDictionary();
        void Brush(string key, string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            theme[key] = brush;
        }

        Brush("ApplicationBackgroundBrush", dark ? "#202020" : "#F3F3F3");
        Brush("TextFillColorPrimaryBrush", dark ? "#FFFFFF" : "#1B1B1B");
        Brush("TextFillColorSecondaryBrush", dark ? "#C5C5C5" : "#5F5F5F");
        Brush("ControlElevationBorderBrush", dark ? "#30FFFFFF" : "#29000000");
        Brush("CardBackgroundFillColorDefaultBrush", dark ? "#0DFFFFFF" : "#B3FFFFFF");
        Brush("CardStrokeColorDefaultBrush", dark ? "#19000000" : "#0F000000");
        Brush("ControlFillColorDefaultBrush", dark ? "#0FFFFFFF" : "#B3FFFFFF");
        Brush("ControlStrokeColorDefaultBrush", dark ? "#12FFFFFF" : "#0F000000");
        Brush("SystemFillColorCriticalBrush", dark ? "#FF99A4" : "#C42B1C");
        Brush("SystemAccentColorPrimaryBrush", dark ? "#60CDFF" : "#005FB8");
        theme["ControlCornerRadius"] = new CornerRadius(4);

        var merged = Application.Current.Resources.MergedDictionaries;
        if (_applied != null) merged.Remove(_applied);
        merged.Add(_applied = theme);
    }
}
