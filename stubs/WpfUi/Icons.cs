// Stand-in for the WPF-UI library (Wpf.Ui), which is not served here: icon elements.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using WpfControls = System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>Base of the icons: an element with an inherited Foreground brush and one visual child.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(IconElement), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits));

    private UIElement? _child;

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected abstract UIElement CreateChild();

    private UIElement Child
    {
        get
        {
            if (_child == null) { _child = CreateChild(); AddVisualChild(_child); }
            return _child;
        }
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => Child;

    protected override Size MeasureOverride(Size availableSize)
    {
        Child.Measure(availableSize);
        return Child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Child.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

/// <summary>Draws one glyph of the Fluent System Icons font (when installed) for Symbol.</summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new FrameworkPropertyMetadata(SymbolRegular.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure,
            (d, _) => ((SymbolIcon)d).ShowGlyph()));
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
        typeof(SymbolIcon), new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Unlike WPF-UI, which carries the Fluent System Icons font inside its own assembly, this stub
    /// only names font families to look up among the fonts installed on the machine, so which glyph
    /// is drawn depends on what is installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("FluentSystemIcons-Regular, Segoe Fluent Icons, Segoe MDL2 Assets");
    private WpfControls.TextBlock? _glyph;

    public SymbolIcon() { }
    public SymbolIcon(SymbolRegular symbol) => Symbol = symbol;

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    protected override UIElement CreateChild()
    {
        _glyph = new WpfControls.TextBlock { FontFamily = IconFont, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        ShowGlyph();
        return _glyph;
    }

    private void ShowGlyph()
    {
        if (_glyph != null) _glyph.Text = Symbol == SymbolRegular.Empty ? "" : char.ConvertFromUtf32((int)Symbol);
    }
}
