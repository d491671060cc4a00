using System.Windows;
using System.Windows.Media;
using RalteTor.Edge.Shared;
using Wpf.Ui.Appearance;

namespace RalteTor.Edge.UI;

/// <summary>
/// Applies an EdgeThemes palette to the application: each colour token becomes a brush resource
/// of the same name (a token ending in "Color" becomes a Color), beside the Wpf.Ui theme brushes
/// of the light or dark set. The chosen theme is kept in UiPreferences.
/// </summary>
internal static class ThemeService
{
    /// <summary>Raised after a theme was applied.</summary>
    public static event EventHandler? Changed;

    public static EdgeThemeDefinition Current { get; private set; } = EdgeThemes.ById(EdgeThemes.DefaultId);

    public static string CurrentId => Current.Id;

    /// <summary>Applies the saved theme (the default one when none is saved or it no longer exists).</summary>
    public static void ApplySaved() => Apply(UiPreferences.ThemeId ?? EdgeThemes.DefaultId, false);

    /// <summary>Applies the theme; with persist set the choice is saved for the next start.</summary>
    public static void Apply(string themeId, bool persist)
    {
        var theme = EdgeThemes.ById(themeId);
        ApplicationThemeManager.Apply(theme.IsDark ? ApplicationTheme.Dark : ApplicationTheme.Light);
        var resources = Application.Current.Resources;

        foreach (var (key, value) in theme.Colors)
        {
            Color color;
            try { color = (Color)ColorConverter.ConvertFromString(value); }
            catch (FormatException) { continue; }
            if (key.EndsWith("Color", StringComparison.Ordinal))
            {
                resources[key] = color;
                continue;
            }
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            resources[key] = brush;
        }

        Current = theme;
        if (persist) UiPreferences.ThemeId = theme.Id;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
