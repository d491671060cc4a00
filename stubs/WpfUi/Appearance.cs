// Stand-in for the WPF-UI library (Wpf.Ui), which is not served here: the theme resources its
// controls and the till UI's XAML look up by key (DynamicResource), in a light and a dark set.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>The theme brushes (and ControlCornerRadius); merge it into the application resources.</summary>
public class ThemeDictionary : ResourceDictionary
{
    public ThemeDictionary() : this(false) { }

    public ThemeDictionary(bool dark)
    {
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
        this["ControlCornerRadius"] = new CornerRadius(4);
    }

    private void Brush(string key, string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        this[key] = brush;
    }
}
