/*
 * Asks how much of an open debt to collect and by which payment method. One public constructor
 * takes a single receivable row and caps the amount at its RemainingAmount. The other takes a
 * customer's total open debt as the cap. Both chain into the private constructor, which stores the
 * cap, sets the number box maximum and fills the account text. OnConfirm checks the range and then
 * sets Amount, PaymentMethod, PaymentNote and DialogResult.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class ReceivableCollectDialog : FluentWindow
{
    private readonly decimal _maximum;

    public ReceivableCollectDialog(ReceivableRowVm receivable)
        : this(
            receivable.RemainingAmount,
            $"{receivable.CustomerName} · {receivable.TableName}\nKalan: {receivable.RemainingText}")
    {
    }

    public ReceivableCollectDialog(string customerName, decimal openDebt)
        : this(
            openDebt,
            $"{customerName}\nToplam borç: {ReceivablesWindow.Money(openDebt)}\nEn eski borçtan başlayarak kapatılır.")
    {
    }

    private ReceivableCollectDialog(decimal maximum, string accountText)
    {
        InitializeComponent();
        _maximum = maximum;
        AmountBox.Maximum = (double)maximum;
        AmountBox.Value = 0;
        AccountText.Text = accountText;
    }

    public decimal Amount { get; private set; }
    public string PaymentMethod { get; private set; } = "cash";
    public string? PaymentNote { get; private set; }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var amount = decimal.Round((decimal)(AmountBox.Value ?? 0), 2, MidpointRounding.AwayFromZero);
        // The check runs on the rounded value. With a cap of 50, an entry of 50.004 becomes 50.00
        // and passes, while 50.005 becomes 50.01 and is rejected.
        if (amount < 0.01m || amount > _maximum)
        {
            ErrorText.Text = $"Tutar ₺0,01 ile ₺{_maximum:N2} arasında olmalı.";
            return;
        }

        Amount = amount;
        // Falls back to "cash" when neither the balance nor the card option is checked.
        PaymentMethod = BalanceMethod.IsChecked == true ? "balance" : CardMethod.IsChecked == true ? "card" : "cash";
        PaymentNote = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
