/*
 * A modal prompt that shows a subtitle and an optional detail line and closes with true for Retry
 * or false for Cancel.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class CloudRetryDialog : FluentWindow
{
    public CloudRetryDialog(string subtitle, string? detail = null)
    {
        InitializeComponent();
        HeadSub.Text = subtitle;
        Detail.Text = detail ?? "";
        Detail.Visibility = string.IsNullOrWhiteSpace(detail)
            ? Visibility.Collapsed : Visibility.Visible;
        Loaded += (_, _) => RetryBtn.Focus();
        // Closing is cancelled until a button sets DialogResult, so the title-bar close cannot
        // dismiss it without a choice.
        Closing += (_, args) => args.Cancel = !DialogResult.HasValue;
    }

    private void OnRetry(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
