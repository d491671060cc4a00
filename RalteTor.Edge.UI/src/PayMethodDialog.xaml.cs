/*
 * Shows a modal for picking a payment method and exposes the choice as a lowercase string in
 * PaymentMethod once the dialog is confirmed.
 */
using System.Windows;
using System.Windows.Controls;

namespace RalteTor.Edge.UI;

/// <summary>Single modal to choose payment method.</summary>
public partial class PayMethodDialog : Wpf.Ui.Controls.FluentWindow
{
    public string PaymentMethod { get; private set; }

    public PayMethodDialog(string title, string amountInfo = null)
    {
        InitializeComponent();
        HeadSub.Text = title;
        AmountInfo.Text = amountInfo ?? "";
        // The amount line is hidden when no amount text, or only whitespace, is given.
        AmountInfo.Visibility = string.IsNullOrWhiteSpace(amountInfo) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Checks card, then transfer, then credit; if none of these is checked, the result is
        // cash.
        PaymentMethod = MCard.IsChecked == true ? "card"
                      : MTransfer.IsChecked == true ? "transfer"
                      : MCredit.IsChecked == true ? "credit"
                      : "cash";
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
