using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Sizes a POS tile's product name so that it fits the tile. The font size is
/// measured against the name's width and the height left below the image. The line
/// height and the maximum height are set together with it.
/// </summary>
public static class ProductNameFitBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ProductNameFitBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private const double ImageMargins = 2.0;
    private const double NameBottomMargin = 4.0;

    public static bool GetIsEnabled(DependencyObject element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not TextBlock text) return;

        // The handlers are always detached first, so setting the property to true twice does not
        // attach them twice, and setting it to false leaves none behind.
        text.SizeChanged -= OnSizeChanged;
        text.DataContextChanged -= OnDataContextChanged;
        text.Loaded -= OnLoaded;

        if (args.NewValue is not bool enabled || !enabled) return;

        text.SizeChanged += OnSizeChanged;
        text.DataContextChanged += OnDataContextChanged;

        text.Loaded += OnLoaded;
    }

    /// <summary>
    /// Also watches the parent, so that every enabled name in the tile is fitted again
    /// when the tile's size changes.
    /// </summary>
    private static void OnLoaded(object sender, RoutedEventArgs args)
    {
        // The parent handler is removed before it is added, so a tile that loads again, or has
        // several enabled names, keeps a single subscription.
        if (sender is not TextBlock text || text.Parent is not FrameworkElement parent) return;
        parent.SizeChanged -= OnTileSizeChanged;
        parent.SizeChanged += OnTileSizeChanged;
        Fit(text);
    }

    private static void OnTileSizeChanged(object sender, SizeChangedEventArgs args)
    {
        // Only a Panel parent refits its children. Any other parent type is ignored here.
        if (sender is not Panel tile) return;
        foreach (var name in tile.Children.OfType<TextBlock>().Where(GetIsEnabled))
            Fit(name);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs args)
    {
        // A height-only change is ignored. Fitting changes MaxHeight, which changes the height,
        // and refitting on that would loop.
        if (args.WidthChanged && sender is TextBlock text) Fit(text);
    }

    private static void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // The fit is deferred to Loaded priority, so the new Text binding and layout have been
        // applied before the text is measured.
        if (sender is TextBlock text)
            text.Dispatcher.BeginInvoke(new Action(() => Fit(text)), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The height the name can use below the image. Returns null when the parent grid
    /// has no height yet or fewer than three rows. The caller then fits by width alone.
    /// </summary>
    internal static double? AvailableHeight(TextBlock text)
    {
        // Row 0 of the parent grid is the image.
        if (text.Parent is not Grid grid || grid.ActualHeight <= 0 || grid.RowDefinitions is not { Count: >= 3 })
            return null;

        // The 28.0 is subtracted along with the image row and margins. For example, a 200 px grid
        // with a 120 px image row leaves 200−120−28−2−4 = 46 px. The result can be zero or
        // negative when the grid is small.
        return grid.ActualHeight
            - grid.RowDefinitions[0].ActualHeight
            - 28.0
            - ImageMargins
            - NameBottomMargin;
    }

    internal static void Fit(TextBlock text)
    {
        double width = text.ActualWidth;
        // With no width or no text there is nothing to measure, and the previous size is kept.
        if (width <= 0 || string.IsNullOrEmpty(text.Text)) return;

        var size = UiPreferences.ProductNameSize;
        var availableHeight = AvailableHeight(text);

        var typeface = new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch);
        var pixelsPerDip = VisualTreeHelper.GetDpi(text).PixelsPerDip;

        // The font size is picked by measuring the wrapped text. It is written together
        // with LineHeight and MaxHeight, so the clamp draws the size that was picked.
        double fontSize =
            ProductNameFit.FitMeasured(size, candidate => MeasuredLines(text.Text, typeface, candidate, width, pixelsPerDip), availableHeight);

        var lineHeight = ProductNameFit.LineHeight(fontSize);
        var linesThatFit = ProductNameFit.LinesThatFit(fontSize, size, availableHeight);
        // SetCurrentValue keeps any binding or style on these properties in place rather than
        // replacing it with a local value.
        text.SetCurrentValue(TextBlock.FontSizeProperty, fontSize);
        text.SetCurrentValue(TextBlock.LineHeightProperty, lineHeight);
        // The extra 1.0 keeps rounding from clipping the last line that fits. MaxHeight then cuts
        // off any lines beyond linesThatFit.
        text.SetCurrentValue(FrameworkElement.MaxHeightProperty, linesThatFit * lineHeight + 1.0);
    }

    /// <summary>
    /// How many lines <paramref name="value"/> wraps into at this size on the given
    /// width, measured with centred text.
    /// </summary>
    internal static int MeasuredLines(string value, Typeface typeface, double fontSize, double width, double pixelsPerDip)
    {
        var lineHeight = ProductNameFit.LineHeight(fontSize);
        // The text is measured centred and with Turkish culture, the same way the tile is drawn,
        // so the line breaks match the ones shown.
        var formatted = new FormattedText(
                value, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), FlowDirection.LeftToRight,
                typeface, fontSize, Brushes.Black, pixelsPerDip)
            {
                MaxTextWidth = width,
                LineHeight = lineHeight,
                TextAlignment = TextAlignment.Center
            };

        // Rounding absorbs small differences in height. An empty or tiny result still counts as
        // one line.
        return Math.Max(1, (int)Math.Round(formatted.Height / lineHeight));
    }

}

/// <summary>
/// A category entry in a category dropdown.
/// </summary>
public sealed record ProductCategoryPickVm(string PublicId, string Name, bool IsActive);

/// <summary>
/// A category in the POS category filter. <c>PublicId</c> is the key, and
/// <c>Name</c> is the text the filter shows.
/// </summary>
public sealed record ProductCategoryFilterVm(string PublicId, string Name);

/// <summary>
/// One row of a recipe: the component's name and how much of it one unit of the
/// recipe uses. <see cref="QuantityText"/> is the quantity as the grid prints it, with
/// a whole number shown without decimals and a fraction shown to at most three places.
/// </summary>
public sealed record RecipeLineVm(string ComponentPublicId, string ComponentName, decimal Quantity)
{
    /// <summary>
    /// The format "0.###" prints 2 as "2" and 0.12345 as "0,123", using the Turkish decimal comma.
    /// </summary>
    public string QuantityText => Quantity.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
}

/// <summary>
/// A product that can be chosen as a component on a recipe line.
/// </summary>
public sealed record RecipeComponentVm(string PublicId, string Name, bool IsIngredient);

/// <summary>
/// One row of the product list. <see cref="Update"/> updates the row in place instead
/// of replacing it. Change notifications are raised only when something the row shows
/// has changed.
/// </summary>
public sealed class ProductRowVm : System.ComponentModel.INotifyPropertyChanged
{
    private string? _categoryName;

    public ProductRowVm(RalteTor.Edge.Shared.ProductManageView model, string? categoryName)
    {
        Model = model;
        _categoryName = categoryName;
    }

    public RalteTor.Edge.Shared.ProductManageView Model { get; private set; }

    public string Key => CatalogRowKey.Of(Model);

    public string Name => Model.Name;

    public string ListSubtitle => ProductFormats.ListSubtitle(Model, _categoryName);

    public IReadOnlyList<CatalogBadge> Badges => CatalogBadges.Derive(Model);

    public string Tooltip => CatalogBadges.Tooltip(Model, _categoryName);
    public Visibility BadgeVisibility => Badges.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The stock photo picked from the product's name and category. It is cached per
    /// key in <see cref="ProductImageCache"/>.
    /// </summary>
    public ImageSource? ProductImage => ProductImageCache.Get(Model.Name, _categoryName);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Takes the new model into this row. When nothing the row shows has changed,
    /// no change notification is raised.
    /// </summary>
    public void Update(RalteTor.Edge.Shared.ProductManageView model, string? categoryName)
    {
        // The change check is done before Model is replaced, while the old values are still there.
        // Category names are compared case-sensitively.
        var changed = !SameDisplay(Model, model) ||
                      !string.Equals(_categoryName, categoryName, StringComparison.Ordinal);
        Model = model;
        _categoryName = categoryName;

        if (!changed) return;

        foreach (var name in new[]
        {
            nameof(Key), nameof(Name), nameof(ListSubtitle), nameof(Badges),
            nameof(Tooltip), nameof(BadgeVisibility), nameof(ProductImage)
        })
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Compares everything that the row's own properties are derived from.
    /// </summary>
    private static bool SameDisplay(RalteTor.Edge.Shared.ProductManageView a, RalteTor.Edge.Shared.ProductManageView b) =>
        a.Id == b.Id &&
        a.PublicId == b.PublicId &&
        a.Name == b.Name &&
        a.Price == b.Price &&
        a.IsActive == b.IsActive &&
        a.LocalOnly == b.LocalOnly &&
        a.SyncState == b.SyncState &&
        a.PendingOps == b.PendingOps;
}
