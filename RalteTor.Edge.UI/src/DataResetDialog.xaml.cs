/*
 * Collects the panel account e-mail and password, plus whether customer wallets should also be
 * reset, in a modal window. The values are exposed only after OnConfirm validates them, and
 * callers read them once DialogResult is true; on cancel they keep their empty or false defaults.
 */
using System.Windows;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class DataResetDialog : FluentWindow
{
    public string Email { get; private set; } = string.Empty;
    public string Password { get; private set; } = string.Empty;
    public bool ResetCustomerWallets { get; private set; }

    public DataResetDialog()
    {
        InitializeComponent();
        // Focus is set once the window has loaded, so typing starts in the e-mail field.
        Loaded += (_, _) => EmailBox.Focus();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Null text becomes empty, so the length check below rejects it as well as blank input.
        var email = EmailBox.Text?.Trim() ?? string.Empty;
        if (email.Length == 0)
        {
            Err.Text = "Panel hesabının e-postası gerekli.";
            EmailBox.Focus();
            return;
        }
        // The password is not trimmed, so a password made only of spaces passes this check.
        if (PassBox.Password.Length == 0)
        {
            Err.Text = "Panel hesabının şifresi gerekli.";
            PassBox.Focus();
            return;
        }
        Email = email;
        Password = PassBox.Password;
        // IsChecked is nullable, so only an explicit true sets the flag and an indeterminate state
        // counts as false.
        ResetCustomerWallets = WalletsCheck.IsChecked == true;
        DialogResult = true;
    }
}
