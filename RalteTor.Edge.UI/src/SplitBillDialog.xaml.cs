/*
 * Lets the operator take part of a table's remaining balance, by cash or card. The amount box
 * starts at the full remaining balance and is capped there, and quick buttons fill in the whole
 * balance or an equal share of it. Confirming rounds the amount to cents, clamps it to the balance
 * and sets DialogResult, and the caller then reads Amount and Method.
 */
using System;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Amount + method dialog for a partial (split) bill payment. Sensible defaults: the
/// remaining balance, with quick split buttons; the caller reads the returned amount and method.
/// </summary>
public partial class SplitBillDialog : FluentWindow
{
    private readonly decimal _remaining;

    public decimal Amount { get; private set; }
    public string Method { get; private set; } = "cash";

    public SplitBillDialog(string tableName, decimal remaining)
    {
        InitializeComponent();
        _remaining = remaining;
        HeadSub.Text = $"{tableName} · Ara Tahsilat (Kısmi Ödeme)";
        RemainingText.Text = $"₺{remaining:N2}";
        AmountBox.Maximum = (double)remaining;
        AmountBox.Value = (double)remaining;
    }

    /// <summary>
    /// Equal share, rounded to cents with midpoint away from zero; e.g. 10.01 / 2 = 5.005 becomes
    /// 5.01, and 100.00 / 3 becomes 33.33.
    /// </summary>
    private void SetShare(int ways) =>
        AmountBox.Value = (double)Math.Round(_remaining / ways, 2, MidpointRounding.AwayFromZero);

    private void OnSplitAll(object sender, System.Windows.RoutedEventArgs e) => AmountBox.Value = (double)_remaining;
    private void OnSplitHalf(object sender, System.Windows.RoutedEventArgs e) => SetShare(2);
    private void OnSplit3(object sender, System.Windows.RoutedEventArgs e) => SetShare(3);
    private void OnSplit4(object sender, System.Windows.RoutedEventArgs e) => SetShare(4);

    private void OnConfirm(object sender, System.Windows.RoutedEventArgs e)
    {
        // An empty box reads as 0, which the next check rejects without setting DialogResult, so
        // the dialog stays open.
        var amount = Math.Round((decimal)(AmountBox.Value ?? 0), 2, MidpointRounding.AwayFromZero);
        if (amount < 0.01m) return;
        // Clamped again because the double-to-decimal round trip could land a cent above the
        // balance.
        Amount = Math.Min(amount, _remaining);
        // IsChecked is a nullable bool, so an unset or indeterminate card option counts as cash.
        Method = PayCard.IsChecked == true ? "card" : "cash";
        DialogResult = true;
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
