/*
 * Maps a boolean to Visible or Collapsed, with the "Invert" parameter flipping the result.
 * Converting back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RalteTor.Edge.UI;

/// <summary>Boole değeri görünürlüğe çevirir — parametre "Invert" geçilirse tersine çevrilir.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true counts; null and non-bool values become false, so they collapse unless
        // inverted.
        var flag = value is true;
        if (parameter as string == "Invert")
            flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
