/*
 * Computes the size of the POS table card grid for a viewport and exposes the results as bindable
 * view-model properties. Recalculate is the entry point. It either asks WebTableMetrics for an
 * automatic or classic fit, or derives a manual cell width from the current column count. It then
 * pushes the results through Columns, Cell and SetCard, which raise change notifications only when
 * a value actually differs. Font, glyph and grid properties are computed from the stored card size
 * on every read, so SetCard must raise their names for bindings to refresh.
 */
using System;
using System.ComponentModel;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>POS masa ızgara ölçüsü — test edilebilir saf hesap + view-model özellikleri.</summary>
public sealed class CardLayout : INotifyPropertyChanged
{
    public const double Gap = 8;

    /// <summary>
    /// These defaults, a 110 by 68 card, apply until the first successful Recalculate.
    /// </summary>
    private int _columns = WebTableMetrics.ColumnsDefault, _cell = WebTableMetrics.CellInitial, _cardWidth = 110, _cardHeight = 68;

    public bool AutoFit { get; set; } = true;

    private bool _classicMode;
    /// <summary>
    /// Only Glyph depends on the mode among the derived sizes, so a mode change raises Glyph alone.
    /// </summary>
    public bool ClassicMode { get => _classicMode; set { if (_classicMode != value) { _classicMode = value; Raise(nameof(Glyph)); } } }

    public int Columns
    {
        get => _columns;
        set
        {
            // The value is normalized before the comparison, so a value that normalizes to the
            // current count raises nothing.
            int v = WebTableMetrics.NormalizeColumns(value);
            if (_columns == v) return;
            _columns = v;
            Raise(nameof(Columns));
        }
    }
    public int Cell { get => _cell; private set { if (_cell != value) { _cell = value; Raise(nameof(Cell)); } } }
    public double CardW => _cardWidth;
    public double CardH => _cardHeight;
    /// <summary>
    /// Each column adds one trailing gap, e.g. 4 columns of 110 give (110 + 8) * 4 = 472.
    /// </summary>
    public double GridWidth => (_cardWidth + Gap) * Columns;
    public double NameFont => WebTableMetrics.FitNameFont(_cardHeight);
    public double MetaFont => WebTableMetrics.FitMetaFont(_cardWidth, _cardHeight);
    public double Glyph => _classicMode ? WebTableMetrics.ClassicGlyph(_cardHeight) : WebTableMetrics.FitGlyph(_cardWidth, _cardHeight);
    public Thickness EmptyNameMargin => new(0, 0, WebTableMetrics.EmptyCardNameInset(_cardWidth, _cardHeight), 0);
    public VerticalAlignment GlyphVerticalAlignment => WebTableMetrics.IsCompactCard(_cardWidth, _cardHeight)
        ? VerticalAlignment.Center
        : VerticalAlignment.Top;

    public bool IsCompact => _cardWidth < 124;

    /// <summary>
    /// Reserves two lines of name text, e.g. a NameFont of 14 gives ceil(19.04) = 20, times 2 = 40.
    /// </summary>
    public double NameBlock => Math.Ceiling(NameFont * 1.36) * 2;

    /// <summary>
    /// Each card-dependent property is re-raised here, so a new derived property must also be added
    /// to this list.
    /// </summary>
    private void SetCard(int width, int height)
    {
        if (_cardWidth == width && _cardHeight == height) return;
        _cardWidth = width;
        _cardHeight = height;
        Raise(nameof(CardW));
        Raise(nameof(CardH));
        Raise(nameof(EmptyNameMargin));
        Raise(nameof(GlyphVerticalAlignment));
        Raise(nameof(NameFont));
        Raise(nameof(MetaFont));
        Raise(nameof(Glyph));
        Raise(nameof(NameBlock));
        Raise(nameof(IsCompact));
    }
    public int Rows { get; private set; }

    public bool Recalculate(double viewportW, double viewportH, int itemCount)
    {
        // A zero-width viewport or an empty item list leaves the layout untouched and reports no
        // change.
        if (viewportW <= 0 || itemCount <= 0) return false;
        (int oldWidth, int oldHeight, int oldColumns) = (_cardWidth, _cardHeight, Columns);
        if (AutoFit || ClassicMode)
        {
            // Classic mode takes precedence and fits even when AutoFit is off.
            var fit = ClassicMode
                ? WebTableMetrics.FitClassic(viewportW, viewportH, itemCount, (int)Gap)
                : WebTableMetrics.FitFloor(viewportW, viewportH, itemCount, (int)Gap);
            Columns = fit.Columns;
            Cell = fit.CardWidth;
            SetCard(fit.CardWidth, fit.CardHeight);
        }
        else
        {
            // Manual mode keeps the user's column count and only resizes cells to fill the width.
            Cell = WebTableMetrics.Cell(viewportW, Columns, (int)Gap, 240);
            SetCard(Cell, WebTableMetrics.ManualCardHeight(Cell));
        }
        // Raised unconditionally because neither the Columns setter nor SetCard notifies for
        // GridWidth.
        Raise(nameof(GridWidth));
        // Rows is derived from the fitted columns, e.g. 10 items in 4 columns give ceil(2.5) = 3
        // rows, and it raises no notification.
        Rows = (int)Math.Ceiling(itemCount / (double)Columns);
        // Cell and Rows are not compared, so callers learn only whether the card size or column
        // count moved.
        return oldWidth != _cardWidth || oldHeight != _cardHeight || oldColumns != Columns;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
