/*
 * Modal dialog that asks for a refund reason and a manager PIN, checks both in OnConfirm and
 * exposes them through Reason and Pin only when it closes with DialogResult true; the
 * permissionHeld flag makes the PIN optional.
 */
using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>İade dialog: gerekçe + yönetici PIN.</summary>
public partial class QuickSaleRefundDialog
{
    private readonly bool _permissionHeld;

    public string Reason { get; private set; } = "";

    public string Pin { get; private set; } = "";
    public QuickSaleRefundDialog(string subtitle, bool permissionHeld = false)
    {
        InitializeComponent();
        _permissionHeld = permissionHeld;
        HeadSub.Text = subtitle;
        PinLabel.Text = permissionHeld ? "YÖNETİCİ PIN (opsiyonel — yetkiniz var)" : "YÖNETİCİ PIN (admin / iskonto yetkisi)";
        PinBox.PlaceholderText = permissionHeld ? "Gerekmiyor" : "PIN";
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var reason = ReasonBox.Text?.Trim() ?? "";
        var pin = PinBox.Password?.Trim() ?? "";
        if (reason.Length == 0)
        {
            Err.Text = "Gerekçe zorunlu.";
            return;
        }

        // With permission held the PIN may be empty, but a typed one needs at least four
        // characters; without permission four or more are required. So "123" fails in both cases,
        // and "" fails only without permission.
        if ((pin.Length > 0 && pin.Length < 4) || (!_permissionHeld && pin.Length < 4))
        {
            Err.Text = _permissionHeld ? "PIN girecekseniz en az 4 hane olmalı (ya da boş bırakın)." : "Yönetici PIN'i girin (en az 4 hane).";
            return;
        }

        Reason = reason;
        Pin = pin;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
