/*
 * Produces either a badge column count or a Visibility from one four-value binding of width,
 * height, badge count and adaptive flag. Which one it returns depends on the converter parameter,
 * and both come from the same WebTableMetrics.ArmBadgeLayout result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Kol alanının boyutundan ve rozet sayısından rozet dizilimini üretir; genişlik, yükseklik,
/// sayı ve uyarlama bayrağı tek bağlamada birlikte okunur.
/// </summary>
public sealed class ArmBadgeLayoutConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // If any value is missing or has the wrong type, ArmBadgeArrangement.None is used. Width
        // and height are truncated to int, so 120.9 becomes 120.
        ArmBadgeArrangement result = values is { Length: 4 }
            && values[0] is double width
            && values[1] is double height
            && values[2] is int count
            && values[3] is bool adaptive
            ? WebTableMetrics.ArmBadgeLayout((int)width, (int)height, count, adaptive)
            : ArmBadgeArrangement.None;
        // "Columns" returns at least 1, so a zero-column layout still yields one column. Any other
        // parameter returns the visibility.
        return parameter as string == "Columns"
            ? Math.Max(1, result.Columns)
            : result.Visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException("Kol rozeti dizilimi tek yönlüdür.");
}
