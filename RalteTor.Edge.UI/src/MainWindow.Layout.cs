/*
 * Layout and navigation handlers for the detail pane. They toggle the order list's empty state,
 * size the nested order list to the outer scroll viewport and hand wheel scrolling to the outer
 * viewer at the list's edges. They also open reports from two shortcuts behind the same navigation
 * check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    private void ApplyAdisyonEmptyState()
    {
        // The placeholder shows only when there are no lines and the quick-open panel is not
        // covering the area.
        AdisyonEmpty.Visibility = _orderLines.Count == 0
            && QuickOpenPanel.Visibility != Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void FitOrderList()
    {
        if (OrderLinesScroll is null || DetailBodyScroll is null) return;
        if (!IsShownInTree(OrderLinesScroll)) return;

        // Position relative to the outer viewport plus its current offset gives the list's top
        // within the outer content, independent of scrolling.
        var top = OrderLinesScroll
            .TranslatePoint(new Point(0, 0), DetailBodyScroll).Y
            + DetailBodyScroll.VerticalOffset;
        var after = DetailBodyScroll.ExtentHeight - top - OrderLinesScroll.ActualHeight;
        // With a viewport of 600, top 200 and 100 of content after the list, the list gets 300.
        // Smaller results are raised to OrderListMinHeight.
        var computed = DetailBodyScroll.ViewportHeight - top - after;

        OrderLinesScroll.MaxHeight = Math.Max(OrderListMinHeight, computed);
        // The space from the list's top to the viewport bottom is handed on to FitSessionFacts.
        FitSessionFacts(DetailBodyScroll.ViewportHeight - top);
    }

    private void OnQuickReports(object sender, RoutedEventArgs e)
    {
        if (NavEntryAllowed("Raporlar (detaylı)"))
            OpenReports();
    }

    private void OnRevenueClick(object sender, MouseButtonEventArgs e)
    {
        if (NavEntryAllowed("Raporlar (detaylı)"))
            OpenReports();
    }

    private void OnOrderLinesWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer inner)
            return;

        var atTop = inner.VerticalOffset <= 0;
        var atBottom = inner.VerticalOffset >= inner.ScrollableHeight;
        // The inner list keeps the wheel event while it can still scroll that way. Positive Delta
        // means wheel up, so at the top going up, or at the bottom going down, the event falls
        // through to the outer viewer.
        if (inner.ScrollableHeight > 0 && !(e.Delta > 0 && atTop) && !(e.Delta < 0 && atBottom))
            return;

        e.Handled = true;
        // Subtracting Delta moves the outer viewer the same way: a wheel-up of 120 lowers its
        // offset by 120.
        DetailBodyScroll.ScrollToVerticalOffset(DetailBodyScroll.VerticalOffset - e.Delta);
    }

    private void OnOrderKitchenChipClick(object sender, MouseButtonEventArgs e)
    {
        var firstPending = OrderLineKitchenStatus.FindFirstPendingIndex(
            _orderLines.Select(l => l.KitchenStage).ToList());
        if (firstPending < 0)
            return;

        // If no container exists for that index, ContainerFromIndex yields null and nothing is
        // scrolled.
        if (OrderLineItems?.ItemContainerGenerator.ContainerFromIndex(firstPending) is FrameworkElement container)
            container.BringIntoView();
    }
}
