using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Asks what to do with a session that has been open unusually long: go on with the operation,
/// cancel the session, or back out (also when the window is closed).
/// </summary>
public partial class LongOpenSessionDialog : FluentWindow
{
    public LongOpenSessionDialog(string bodyText, string? titleText = null)
    {
        InitializeComponent();
        TitleText.Text = string.IsNullOrWhiteSpace(titleText) ? "Bu hesap çok uzun süredir açık" : titleText;
        BodyText.Text = bodyText;
    }

    internal LongOpenSessionDecision Decision { get; private set; } = LongOpenSessionDecision.Cancel;

    private void Finish(LongOpenSessionDecision decision)
    {
        Decision = decision;
        DialogResult = decision != LongOpenSessionDecision.Cancel;
    }

    private void OnProceed(object sender, RoutedEventArgs e) => Finish(LongOpenSessionDecision.Proceed);
    private void OnCancelSession(object sender, RoutedEventArgs e) => Finish(LongOpenSessionDecision.CancelSession);
}
