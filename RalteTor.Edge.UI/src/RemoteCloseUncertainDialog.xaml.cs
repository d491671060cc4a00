using System.Windows;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Uzak kapatmanın sonucu buluttan doğrulanamadığında kasiyere gösterilir;
/// pencere yalnızca "Tamam" ile kapanır.
/// </summary>
public partial class RemoteCloseUncertainDialog : FluentWindow
{
    public RemoteCloseUncertainDialog(string tableName)
    {
        InitializeComponent();
        Body.Text = RemoteCloseCashierText.UncertainCloseWarning(tableName);
        // "Tamam" dışındaki kapatma girişimleri reddedilir, pencere açık kalır.
        Closing += (_, args) =>
        {
            // Only OnAcknowledge sets DialogResult, so the title-bar close and Alt+F4 are refused.
            args.Cancel = !DialogResult.HasValue;
        };
    }

    private void OnAcknowledge(object sender, RoutedEventArgs e) => DialogResult = true;
}
