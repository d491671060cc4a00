using System;
using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public sealed record RentDraft(string CustomerName, int DueMinutes, decimal Amount, string Phone,
    string? IdNumber = null);

/// <summary>
/// Cihaz kiralama: ad (boşsa "Müşteri"), telefon ve kimlik numarası (opsiyonel, boşsa belirtilmedi),
/// süre (en az 15 dakika, boşsa 120) ve tutar (negatif olamaz, iki haneye yuvarlanır).
/// </summary>
public partial class RentalDialog : FluentWindow
{
    public RentDraft? Result { get; private set; }

    public RentalDialog(string deviceName)
    {
        InitializeComponent();
        HeadSub.Text = deviceName + " · kirala";
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var name = string.IsNullOrWhiteSpace(CustName.Text) ? "Müşteri" : CustName.Text.Trim();
        // Blank phone and ID are passed as null rather than an empty string.
        var phone = string.IsNullOrWhiteSpace(Phone.Text) ? null : Phone.Text.Trim();
        var idNumber = string.IsNullOrWhiteSpace(IdNumber.Text) ? null : IdNumber.Text.Trim();
        // Below 15 minutes is raised to 15; an empty box gives 120. Example: 10 becomes 15.
        var due = (int)Math.Max(15, Minutes.Value ?? 120);
        // Negative input becomes 0 and the value is rounded to two places, e.g. 12.345 becomes
        // 12.34 under the default banker's rounding.
        var amount = Math.Round((decimal)Math.Max(0, Amount.Value ?? 0), 2);
        // Phone is null here when left blank, despite the non-nullable record field.
        Result = new RentDraft(name, due, amount, phone!, idNumber);
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
