/*
 * Formats amounts as tr-TR numbers with two decimals and a trailing ₺, through the static Format
 * overloads or through bindings. The "dash" parameter shows null or zero as an em dash.
 */
using System.Globalization;
using System.Windows.Data;

namespace RalteTor.Edge.UI;

/// <summary>₺ formatı — Türkçe standardı (virgül, son ₺).</summary>
public sealed class MoneyConverter : IValueConverter
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string Format(decimal value) => value.ToString("N2", Tr) + " ₺";
    public static string Format(double value) => value.ToString("N2", Tr) + " ₺";

    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null)
            return parameter as string == "dash" ? "—" : "0,00 ₺";

        // Common numeric types are converted directly. Non-finite doubles or floats and all other
        // values are parsed from their text with tr-TR rules, and any text that cannot be parsed
        // becomes 0.
        decimal d = value switch
        {
            decimal dec => dec,
            double dbl when double.IsFinite(dbl) => (decimal)dbl,
            float f when float.IsFinite(f) => (decimal)f,
            int i => i,
            long l => l,
            _ => decimal.TryParse(value.ToString(), NumberStyles.Any, Tr, out var p) ? p : 0m,
        };

        // Zero is checked after conversion, so unparsable text also shows a dash when "dash" is
        // given.
        if (d == 0m && parameter as string == "dash") return "—";
        return Format(d);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
