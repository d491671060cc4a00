/*
 * Explains why a receipt did not print and lets the user choose what to do next. The constructor
 * sets the titles, hint text and the visibility and emphasis of the Retry and Settings buttons
 * from ReceiptOutcome.Kind. Each button calls Finish, which records Choice and closes the dialog.
 * The caller reads Choice to decide whether to retry or open the printer settings.
 */
using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>Fiş basamayınca: SEBEBİ ve ne yapılacağı.</summary>
public partial class ReceiptPrintProblemDialog
{
    public ReceiptProblemChoice Choice { get; private set; }

    public ReceiptPrintProblemDialog(
        RalteTor.Edge.Shared.ReceiptOutcome outcome,
        string subject)
    {
        InitializeComponent();
        HeadSub.Text = subject;

        switch (outcome.Kind)
        {
            case RalteTor.Edge.Shared.ReceiptOutcomeKind.NeedsPrinterSetup:
                Title = "Yazıcı ayarlı değil";
                HeadTitle.Text = "Yazıcı ayarlı değil";
                Message.Text = outcome.ProblemText;
                Hint.Text = "Fiş metni bilgisayara yedeklendi. Yazıcıyı seçip kaydettikten sonra Fiş'e yeniden basın.";
                SettingsBtn.Content = "Yazıcıyı Ayarla";
                SettingsBtn.Appearance = Wpf.Ui.Controls.ControlAppearance.Primary;
                // Retrying cannot help until a printer is configured, so only Settings and Close
                // remain, with Settings as the primary action.
                RetryBtn.Visibility = Visibility.Collapsed;
                break;
            case RalteTor.Edge.Shared.ReceiptOutcomeKind.CouldNotReach:
                Title = "Yazıcıya ulaşılamadı";
                HeadTitle.Text = "Yazıcıya ulaşılamadı";
                Message.Text = outcome.ProblemText;
                Hint.Text = "Yazıcının açık, kağıdının takılı ve kablosunun bağlı olduğundan emin olup Tekrar Dene'ye basın. Yazıcı değiştiyse Yazıcı Ayarları'ndan yenisini seçin.";
                SettingsBtn.Content = "Yazıcı Ayarları";
                RetryBtn.Appearance = Wpf.Ui.Controls.ControlAppearance.Primary;
                break;
            case RalteTor.Edge.Shared.ReceiptOutcomeKind.FailedToPrint:
                Title = "Fiş basılamadı";
                HeadTitle.Text = "Fiş basılamadı";
                Message.Text = outcome.ProblemText;
                // For this outcome, Hint, Settings and Retry are all hidden, so Close is the only
                // button left and it receives focus.
                Hint.Visibility = Visibility.Collapsed;
                SettingsBtn.Visibility = Visibility.Collapsed;
                RetryBtn.Visibility = Visibility.Collapsed;
                break;
            default:
                Title = "Fiş basılamadı";
                HeadTitle.Text = "Fiş basılamadı";
                Message.Text = outcome.ProblemText;
                Hint.Text = "Kasa servisi birkaç saniye içinde yanıt vermezse kasa programını yeniden başlatın.";
                SettingsBtn.Visibility = Visibility.Collapsed;
                RetryBtn.Appearance = Wpf.Ui.Controls.ControlAppearance.Primary;
                break;
        }

        // Odak görünen ilk düğmeye: Tekrar Dene, yoksa Yazıcı Ayarları, yoksa Kapat.
        Loaded += (_, _) => (RetryBtn.Visibility == Visibility.Visible
            ? RetryBtn
            : SettingsBtn.Visibility == Visibility.Visible ? SettingsBtn : CloseBtn).Focus();
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e) => Finish(ReceiptProblemChoice.OpenPrinterSettings);
    private void OnRetry(object sender, RoutedEventArgs e) => Finish(ReceiptProblemChoice.Retry);
    private void OnClose(object sender, RoutedEventArgs e) => Finish(ReceiptProblemChoice.Close);

    /// <summary>
    /// DialogResult is true for Retry and OpenPrinterSettings and false for Close. Setting it
    /// closes the modal dialog, and Choice says which action was picked.
    /// </summary>
    private void Finish(ReceiptProblemChoice choice)
    {
        Choice = choice;
        DialogResult = choice != ReceiptProblemChoice.Close;
    }
}
