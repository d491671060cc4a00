using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Kart hücre boyutunu, parametrede istenen tek kart şablonu ölçüsüne (XAML değerine) çevirir.
/// </summary>
public sealed class TableCellMetricConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only int or finite double counts as a size; null, strings, NaN and infinities all fall
        // back to 110, so a missing binding still renders a card.
        int cell = ToCell(value);
        // A null or non-string parameter becomes "" and so hits the default arm, returning the raw
        // cell size rather than throwing.
        string kind = parameter as string ?? "";
        // Every numeric arm is cast to double because WPF length properties reject a boxed int;
        // the Thickness arms feed Margin and Padding directly.
        return kind switch
        {
            "IconPx" => (double)WebTableMetrics.IconPx(cell),
            "GlyphPx" => (double)WebTableMetrics.GlyphPx(cell),
            "NameFont" => (double)WebTableMetrics.NameFont(cell),
            "SubFont" => (double)WebTableMetrics.SubFont(cell),
            "ZoneH" => (double)WebTableMetrics.ZoneHeight(cell),
            "PadPx" => (double)WebTableMetrics.PadPx(cell),
            "GapPx" => (double)WebTableMetrics.GapPx(cell),
            "DotSize" => (double)WebTableMetrics.DotSize(cell),
            "ArmIcon" => (double)WebTableMetrics.ArmBadgeIcon(cell),
            "ArmBadgeMargin" => new Thickness(4, 1, WebTableMetrics.ArmBadgeDotClearance(cell), 0),
            "CardHeight" => (double)WebTableMetrics.CardHeight(cell),
            "Padding" => new Thickness(WebTableMetrics.PadPx(cell)),
            "GapMargin" => new Thickness(0, WebTableMetrics.GapPx(cell), 0, 0),
            "NameLineHeight" => (double)WebTableMetrics.NameLineHeight(cell),
            "NameMaxHeight" => (double)WebTableMetrics.NameBlockHeight(cell),
            // Tanınmayan parametrede ham hücre boyutu döner.
            _ => (double)cell,
        };
    }

    /// <summary>
    /// Metrics are derived from the cell size only, so there is no inverse to compute.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException("Kart ölçüleri tek yönlüdür.");

    /// <summary>Gelen yük int de olabilir double da (JSON sayısı); ayrıştırılamıyorsa varsayılana döner.</summary>
    private static int ToCell(object? value) => value switch
    {
        int i => i,
        // JSON sayıları çoğunlukla double gelir; Round, kesme yerine en yakın sayıya yuvarlar.
        double d when double.IsFinite(d) => (int)Math.Round(d, MidpointRounding.AwayFromZero),
        _ => WebTableMetrics.CellInitial,
    };
}
