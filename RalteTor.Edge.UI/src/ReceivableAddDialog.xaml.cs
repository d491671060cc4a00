/*
 * Collects a customer, an amount and an optional note for a manually entered receivable, plus a
 * manager PIN when the constructor asks for one. The customer can be preset through the
 * constructor or chosen in CustomerPickDialog, which receives this window's StationToken.
 * OnConfirm checks the customer, then the amount, then the PIN, and stops at the first failure
 * with a message. Only after all three pass does it fill the public result properties and set
 * DialogResult to true, so callers should read them only after ShowDialog returns true.
 */
using System.Windows;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>Elle alacak — müşteri cari hesabına kalem yazar.</summary>
public partial class ReceivableAddDialog : FluentWindow
{
    private readonly bool _pinRequired;
    /// <summary>
    /// Stays null until a customer is preset or picked. CustomerId is copied from it only on a
    /// successful confirm.
    /// </summary>
    private long? _customerId;

    public ReceivableAddDialog(bool pinRequired, long? presetCustomerId = null, string? presetCustomerName = null)
    {
        InitializeComponent();
        PinBox.PlaceholderText = StaffPinLengths.DigitsText(PinLengthContext.Current) + " haneli PIN";
        PinBox.MaxLength = PinEntry.MaxLength;
        _pinRequired = pinRequired;
        if (_pinRequired)
        {
            // When approval prompts are turned off, the label also explains that the role lacks
            // this permission.
            if (!ApprovalPromptsContext.Enabled)
                PinLabel.Text += "\nBu işlem için yetkiniz yok. Sürekli sorulmaması için rolünüze bu yetki verilebilir (Ayarlar → Personel & Yetkiler).";
            PinSection.Visibility = Visibility.Visible;
        }

        if (presetCustomerId is { } customerId)
        {
            _customerId = customerId;
            CustomerName = presetCustomerName ?? string.Empty;
            CustomerBtn.Content = string.IsNullOrWhiteSpace(CustomerName) ? $"#{customerId}" : CustomerName;
        }
    }

    public long CustomerId { get; private set; }
    public string CustomerName { get; private set; } = string.Empty;
    public decimal Amount { get; private set; }
    public string? Note { get; private set; }
    public string? ManagerPin { get; private set; }
    public string? StationToken { get; init; }

    private void OnPickCustomer(object sender, RoutedEventArgs e)
    {
        var picker = new CustomerPickDialog
        {
            Owner = this,
            StationToken = StationToken,
        };
        if (picker.ShowDialog() != true)
            return;

        _customerId = picker.SelectedCustomerId;
        CustomerName = picker.SelectedCustomerName ?? string.Empty;
        // A confirmed pick that returns no id clears the selection and restores the default button
        // text.
        CustomerBtn.Content = _customerId is null ? "Müşteri seç" : CustomerName;
        ErrorText.Text = string.Empty;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        if (_customerId is not { } customerId)
        {
            ErrorText.Text = "Alacak için müşteri seçin.";
            return;
        }

        // An empty box counts as 0 and then fails the check below. Rounding is half away from
        // zero, so 12.345 becomes 12.35.
        var amount = decimal.Round((decimal)(AmountBox.Value ?? 0), 2, MidpointRounding.AwayFromZero);
        if (amount < 0.01m)
        {
            ErrorText.Text = "Tutar en az ₺0,01 olmalı.";
            return;
        }

        // Only the trimmed length is checked here, with a minimum of 4. The configured PIN length
        // shown in the placeholder is not enforced.
        if (_pinRequired && (PinBox.Password?.Trim().Length ?? 0) < 4)
        {
            ErrorText.Text = "Alacak kaydı için yönetici PIN'i girin (en az 4 hane).";
            return;
        }

        CustomerId = customerId;
        Amount = amount;
        Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        // Stays null when no PIN was required, so callers can tell the two cases apart.
        ManagerPin = _pinRequired ? PinBox.Password?.Trim() : null;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
