/*
 * Collects a required reason and a manager PIN before a confirming action whose texts the caller
 * supplies. OnConfirm validates the input and sets Reason, Pin and DialogResult true only when
 * every check passes. permissionHeld turns the PIN from required into optional.
 */
using System.Windows;

namespace RalteTor.Edge.UI;

public partial class SessionVoidDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly bool _permissionHeld;

    public string Reason { get; private set; } = "";
    public string Pin { get; private set; } = "";

    public SessionVoidDialog(string title, string subtitle, string warning, string confirmLabel, bool permissionHeld = false)
    {
        InitializeComponent();
        _permissionHeld = permissionHeld;
        HeadTitle.Text = title;
        HeadSub.Text = subtitle;
        WarnText.Text = warning;
        ConfirmBtn.Content = confirmLabel;
        // The label and placeholder tell the user up front whether the PIN can be left empty.
        PinLabel.Text = permissionHeld
            ? "YÖNETİCİ PIN (opsiyonel — yetkiniz var)"
            : "YÖNETİCİ PIN (admin / iskonto yetkisi)";
        PinBox.PlaceholderText = permissionHeld ? "Gerekmiyor" : "PIN";
        Loaded += (_, _) => ReasonBox.Focus();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Both inputs are trimmed, so whitespace alone counts as empty.
        var reason = ReasonBox.Text?.Trim() ?? "";
        var pin = PinBox.Password?.Trim() ?? "";

        if (reason.Length == 0)
        {
            Err.Text = "Gerekçe zorunlu.";
            return;
        }

        var anyPin = pin.Length > 0;
        // Without the permission, the PIN must have at least 4 characters. With it, the PIN may be
        // empty, but a non-empty one still needs 4. For example, "12" is rejected either way,
        // while "" passes only when _permissionHeld is true.
        if ((anyPin && pin.Length < 4) || (!_permissionHeld && pin.Length < 4))
        {
            Err.Text = _permissionHeld
                ? "PIN girecekseniz en az 4 hane olmalı (ya da boş bırakın)."
                : "Yönetici PIN'i girin (en az 4 hane).";
            return;
        }

        Reason = reason;
        // Pin can be empty here only when _permissionHeld is true.
        Pin = pin;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
