/*
 * Shows one image in one of two modes: a plain viewer with a single close button, or, when confirm
 * is true, a screenshot confirmation dialog with accept and cancel buttons and a privacy warning.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class SupportImageWindow : FluentWindow
{
  readonly bool _confirm;

  public SupportImageWindow(BitmapSource image, bool confirm = false)
  {
    InitializeComponent();
    _confirm = confirm;
    Picture.Source = image;
    WindowSizingHelper.FitToWorkArea(this);
    if (!confirm)
    {
      Title = "Ek";
      AcceptButton.Content = "Kapat";
      AcceptButton.Icon = null;
      // With IsCancel set, Escape or this button closes the window when it is shown as a dialog.
      AcceptButton.IsCancel = true;
      return;
    }

    Title = "Ekran görüntüsü";
    ConfirmText.Visibility = Visibility.Visible;
    WarningText.Text = "Ekran görüntüsünde müşteri adı/telefonu varsa ekip görebilir.";
    CancelButton.Visibility = Visibility.Visible;
  }

  void OnAccept(object sender, RoutedEventArgs e)
  {
    // In viewer mode DialogResult stays unset, and the IsCancel button does the closing instead.
    if (_confirm)
      DialogResult = true;
  }

  void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
