namespace RalteTor.Edge.UI;

/// <summary>The values a settings form stores from its boxes; an empty box stores the fallback.</summary>
internal static class SettingsFieldInput
{
    /// <summary>The number rounded to <paramref name="decimals"/> places.</summary>
    public static decimal StoredNumeric(this Wpf.Ui.Controls.NumberBox box, int decimals, decimal fallback) =>
        box.Value is { } value && double.IsFinite(value)
            ? Math.Round((decimal)value, decimals, MidpointRounding.AwayFromZero)
            : fallback;

    /// <summary>The whole number, never below <paramref name="min"/>.</summary>
    public static int StoredInt(this Wpf.Ui.Controls.NumberBox box, int min, int fallback) =>
        box.Value is { } value && double.IsFinite(value)
            ? Math.Max(min, (int)Math.Round(value, MidpointRounding.AwayFromZero))
            : fallback;

    /// <summary>The trimmed text.</summary>
    public static string? StoredText(this System.Windows.Controls.TextBox box, string? fallback) =>
        string.IsNullOrWhiteSpace(box.Text) ? fallback : box.Text.Trim();
}
