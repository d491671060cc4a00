/*
 * Lays out action controls in a single row, moving those that do not fit into an overflow list and
 * showing a More button in their place. MeasureOverride measures every child at its natural width
 * and lets ActionStripOverflow pick which items stay visible. When the normal layout does not fit,
 * it switches the panel into compact mode, which children inherit, and measures a second time; it
 * leaves compact mode once enough width returns. ArrangeOverride places kept items left to right
 * and parks the rest offstage, repeating the overflow decision if the final width differs from the
 * measured one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

// Özel düzen paneli: tüm çocukları gerçek genişlikleriyle yan yana ölçer. İçerik sığmadığında
// önce sıkışık kipe (IsCompact, çocuklara miras geçer) geçip yeniden ölçer; yine sığmayanları
// OverflowOrder sırasıyla şeritten çıkarır ve yerlerine MoreButton'u gösterir.
public sealed class ActionStripPanel : Panel
{
    /// <summary>
    /// Attached to children and passed to ActionStripOverflow with each item's width. Changing it
    /// re-runs the parent's measure and arrange. Children with a value of 0 or less count toward
    /// the fixed count used to leave compact mode.
    /// </summary>
    public static readonly DependencyProperty OverflowOrderProperty = DependencyProperty.RegisterAttached(
        "OverflowOrder",
        typeof(int),
        typeof(ActionStripPanel),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static int GetOverflowOrder(UIElement element)
    {
        return (int)element.GetValue(OverflowOrderProperty);
    }

    public static void SetOverflowOrder(UIElement element, int value)
    {
        element.SetValue(OverflowOrderProperty, value);
    }

    /// <summary>
    /// Inherits, so a value set on the panel reaches its descendants. AffectsMeasure invalidates
    /// measure wherever the value changes.
    /// </summary>
    public static readonly DependencyProperty IsCompactProperty = DependencyProperty.RegisterAttached(
        "IsCompact",
        typeof(bool),
        typeof(ActionStripPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsCompact(DependencyObject element)
    {
        return (bool)element.GetValue(IsCompactProperty);
    }

    public static void SetIsCompact(DependencyObject element, bool value)
    {
        element.SetValue(IsCompactProperty, value);
    }

    /// <summary>
    /// Items that do not fit are arranged at this x instead of being collapsed, so they keep their
    /// size and stay measured. ClipToBounds keeps them out of sight.
    /// </summary>
    private const double Offstage = -100000;
    /// <summary>
    /// Width the normal layout needed when compact mode was entered. The panel returns to normal
    /// once at least this much width is offered again.
    /// </summary>
    private double _normalMinWidth;
    /// <summary>
    /// Count of visible, non-Rectangle children with OverflowOrder of 0 or less at the moment
    /// compact mode was entered. A lower count later also ends compact mode.
    /// </summary>
    private int _normalFixedCount;
    /// <summary>
    /// One flag per entry of Items(), set by the last ComputeOverflow call and read by
    /// ArrangeOverride.
    /// </summary>
    private bool[] _shown = [];
    private readonly List<UIElement> _overflowed = [];
    /// <summary>
    /// Width used by the last measure, compared with the arrange width to detect a change.
    /// </summary>
    private double _measuredAvailable = double.PositiveInfinity;

    public ActionStripPanel()
    {
        ClipToBounds = true;
    }

    public UIElement? MoreButton { get; set; }

    public IReadOnlyList<UIElement> Overflowed => _overflowed;

    public bool IsShown(UIElement element)
    {
        return element.Visibility == Visibility.Visible && !_overflowed.Contains(element) && InternalChildren.Contains(element);
    }

    private List<UIElement> Items()
    {
        // The More button is laid out separately, so it is left out of the item list and its
        // indices.
        return InternalChildren.Cast<UIElement>().Where(child => child != MoreButton).ToList();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double available = double.IsFinite(availableSize.Width) ? availableSize.Width : double.PositiveInfinity;
        List<UIElement> items = Items();

        int normalFixedCount = items.Count(item =>
            item is not Rectangle
            && item.Visibility != Visibility.Collapsed
            && GetOverflowOrder(item) <= 0);

        if (GetIsCompact(this))
        {
            // Compact mode ends when width is unbounded, when width reaches the stored normal
            // minimum (with a 0.5 tolerance), or when fewer fixed items remain. Example: the
            // normal layout needed 500, so compact was entered. An available width of 500.5
            // switches back and measures at normal size, and if that again does not fit, the block
            // below re-enters compact mode.
            if (!double.IsFinite(available) || available >= _normalMinWidth + 0.5 || normalFixedCount < _normalFixedCount)
            {
                SetIsCompact(this, false);
                _normalMinWidth = 0;
                _normalFixedCount = 0;
            }
        }

        (double satirYuksekligi, double moreGenisligi, List<StripItem> strip) = MeasureChildren(items, availableSize.Height);
        (List<UIElement> overflowed, double minWidth) = ComputeOverflow(items, strip, available, moreGenisligi);

        // Normal kipte sığmıyorsa sıkışık kipe geçilip yeniden ölçülür; normal kipteki en küçük
        // genişlik saklanır ki alan yeniden o kadar açıldığında normal kipe dönülebilsin.
        if (!GetIsCompact(this) && double.IsFinite(available) && !ActionStripOverflow.Fits(strip, _shown, available, moreGenisligi))
        {
            _normalMinWidth = minWidth;
            _normalFixedCount = normalFixedCount;
            SetIsCompact(this, true);
            (satirYuksekligi, moreGenisligi, strip) = MeasureChildren(items, availableSize.Height);
            (overflowed, minWidth) = ComputeOverflow(items, strip, available, moreGenisligi);
        }

        _measuredAvailable = available;
        UpdateOverflowed(items, overflowed);
        // Desired width is the width of the kept items plus the More button, capped at the
        // available width. Height is that of the tallest child or the More button.
        return new Size(double.IsFinite(available) ? Math.Min(minWidth, available) : minWidth, satirYuksekligi);
    }

    private (double SatirYuksekligi, double MoreGenisligi, List<StripItem> Strip) MeasureChildren(List<UIElement> items, double availableHeight)
    {
        // An infinite width lets every child report its full natural width, which the overflow
        // decision needs.
        Size childConstraint = new(double.PositiveInfinity, availableHeight);
        double satirYuksekligi = 0;
        List<StripItem> strip = new(items.Count);
        foreach (UIElement item in items)
        {
            item.Measure(childConstraint);
            satirYuksekligi = Math.Max(satirYuksekligi, item.DesiredSize.Height);
            // Collapsed children are still measured but flagged as not visible.
            strip.Add(new StripItem(item.DesiredSize.Width, GetOverflowOrder(item), item is Rectangle, item.Visibility != Visibility.Collapsed));
        }

        double moreGenisligi = 0;
        if (MoreButton is not null)
        {
            MoreButton.Measure(childConstraint);
            moreGenisligi = MoreButton.DesiredSize.Width;
            satirYuksekligi = Math.Max(satirYuksekligi, MoreButton.DesiredSize.Height);
        }

        return (satirYuksekligi, moreGenisligi, strip);
    }

    private (List<UIElement> Overflowed, double MinWidth) ComputeOverflow(List<UIElement> items, List<StripItem> strip, double available, double moreWidth)
    {
        _shown = ActionStripOverflow.Compute(strip, available, moreWidth);
        List<UIElement> overflowed = ActionStripOverflow.Overflowed(strip, _shown).Select(i => items[i]).ToList();
        // Example: kept widths of 100 and 80 with a 40-wide More button and at least one
        // overflowed item give a minimum of 220. With nothing overflowed it stays 180.
        double minWidth = Enumerable.Range(0, items.Count).Where(i => _shown[i]).Sum(i => items[i].DesiredSize.Width);
        if (overflowed.Count > 0)
        {
            minWidth += moreWidth;
        }

        return (overflowed, minWidth);
    }

    private void UpdateOverflowed(List<UIElement> items, List<UIElement> overflowed)
    {
        // Tab stops are rewritten only when the overflowed set actually changes, not on every
        // layout pass.
        if (overflowed.SequenceEqual(_overflowed))
        {
            return;
        }

        _overflowed.Clear();
        _overflowed.AddRange(overflowed);
        foreach (Control child in items.OfType<Control>())
        {
            // Overflowed controls sit offstage, so they are taken out of tab navigation, and
            // controls that fit again get their tab stop back. Only Control children are touched.
            KeyboardNavigation.SetIsTabStop(child, !_overflowed.Contains(child));
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        List<UIElement> items = Items();
        // Reuses the DesiredSize values from measure. ComputeOverflow also replaces _shown, which
        // the loop below reads.
        if (Math.Abs(finalSize.Width - _measuredAvailable) > 0.5)
        {
            // Yerleşim genişliği ölçümdekinden farklıysa taşma kararı bu genişlikle yeniden verilir.
            List<StripItem> strip = items.Select(item => new StripItem(item.DesiredSize.Width, GetOverflowOrder(item), item is Rectangle, item.Visibility != Visibility.Collapsed)).ToList();
            double moreWidth = MoreButton?.DesiredSize.Width ?? 0;
            List<UIElement> overflowed = ComputeOverflow(items, strip, finalSize.Width, moreWidth).Overflowed;
            UpdateOverflowed(items, overflowed);
        }

        double x = 0;
        for (int i = 0; i < items.Count; i++)
        {
            UIElement item = items[i];
            // Items with no flag, for example when _shown is shorter than the list, are parked
            // offstage too.
            if (i < _shown.Length && _shown[i])
            {
                item.Arrange(new Rect(x, 0, item.DesiredSize.Width, finalSize.Height));
                x += item.DesiredSize.Width;
            }
            else
            {
                item.Arrange(new Rect(Offstage, 0, item.DesiredSize.Width, finalSize.Height));
            }
        }

        if (MoreButton is not null)
        {
            double moreWidth = MoreButton.DesiredSize.Width;
            // The More button sits right after the last kept item or at the right edge, whichever
            // is further right. For example, x = 300, a width of 400 and a 40-wide button give
            // 360. With nothing overflowed, the button is parked offstage.
            MoreButton.Arrange(_overflowed.Count > 0
                ? new Rect(Math.Max(x, finalSize.Width - moreWidth), 0, moreWidth, finalSize.Height)
                : new Rect(Offstage, 0, moreWidth, finalSize.Height));
        }

        return finalSize;
    }
}
