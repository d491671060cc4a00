using System;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Captures a goods-on-hand stock entry: quantity plus an optional unit cost.
/// Quantity must be positive; unit cost null means "keep the current cost".
/// </summary>
public partial class StockEntryDialog : FluentWindow
{
    public decimal Quantity { get; private set; }

    /// <summary>Null means the operator kept the current cost.</summary>
    public decimal? UnitCost { get; private set; }

    public StockEntryDialog(string productName)
    {
        InitializeComponent();
        HeadSub.Text = $"{productName} · mal girişi";
    }

    private void OnConfirm(object sender, System.Windows.RoutedEventArgs e)
    {
        // An empty box falls back to 1, and any lower value is raised to 0.01, so Quantity is
        // always positive.
        Quantity = (decimal)Math.Max(0.01, Qty.Value ?? 1);
        // 0 (the default) means "keep the current cost" — only send a positive value.
        var entered = (decimal)(UnitCostBox.Value ?? 0);
        // Zero or an empty box becomes null, which callers read as keeping the current cost.
        UnitCost = entered > 0 ? entered : null;
        DialogResult = true;
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
