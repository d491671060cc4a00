/*
 * Shows a one-time notice that a cash-register shift now has to be opened before tables and
 * payments. Both buttons and the window's own close mark the notice as seen in UiPreferences, so
 * it is not shown again. After ShowDialog the caller reads GoToSettingsRequested to decide whether
 * to open the settings page.
 */
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Sürüm sonrası ilk açılışta gösterilir: ShiftRequired varsayılanı açık geldi.</summary>
public partial class ShiftRequiredNoticeDialog : Wpf.Ui.Controls.FluentWindow
{
    public const string NoticeTitle = "Yeni: Vardiya zorunlu";
    public const string NoticeBody =
        "Artık masa açmadan ve tahsilat yapmadan önce kasada vardiya açılıyor. "
        + "Böylece gün sonunda kasayı sayıp açık ya da fazla olup olmadığını görürsünüz; "
        + "çalışanlarınızın vardiyalarındaki nakit ayrı izlenir.\n\n"
        + "İstemiyorsanız Ayarlar → Vardiya & Kasa sekmesinden \"Vardiya zorunlu\" kutusunu kaldırabilirsiniz.";

    public bool GoToSettingsRequested { get; private set; }

    public ShiftRequiredNoticeDialog()
    {
        InitializeComponent();
        WindowSizingHelper.FitToWorkArea(this);
        // The Turkish language tag makes culture-sensitive text and bindings in this window format
        // as Turkish.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR");
        Title = NoticeTitle;
        BodyText.Text = NoticeBody;
        // Closed fires on every way of closing, including the title-bar X, so the seen flag is
        // stored even when no button was clicked.
        Closed += OnDialogClosed;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        UiPreferences.ShiftRequiredNoticeSeen = true;
        // Set explicitly so "OK" never leads the caller to the settings page.
        GoToSettingsRequested = false;
        DialogResult = true;
    }

    private void OnGoToSettingsClick(object sender, RoutedEventArgs e)
    {
        UiPreferences.ShiftRequiredNoticeSeen = true;
        // Only this button asks the caller to navigate; the dialog itself does not open settings.
        GoToSettingsRequested = true;
        DialogResult = true;
    }

    /// <summary>X ile kapatmayı da "Tamam" sayar — duyuru bir daha çıkmayacak.</summary>
    private static void OnDialogClosed(object? sender, EventArgs e)
    {
        UiPreferences.ShiftRequiredNoticeSeen = true;
    }
}
