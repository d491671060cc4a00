/*
 * Helps a user who forgot a PIN. One button opens the web staff settings in the default browser,
 * and another asks the local service to pull current staff data from the cloud. DidSync records
 * whether any pull succeeded, and closing the dialog passes that on as its DialogResult.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class ForgotPinDialog : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private const string WebStaffUrl = "https://app.example/settings/staff";
    /// <summary>
    /// Static, so every dialog instance shares one client with a 10-second timeout against the
    /// local service.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Once a pull succeeds this stays true, even if a later attempt in the same dialog fails.
    /// </summary>
    public bool DidSync { get; private set; }

    public ForgotPinDialog()
    {
        InitializeComponent();
        ResetStepText.Text = "2. Kendi hesabınızı veya personeli seçip yeni " +
                             $"{RalteTor.Edge.Shared.StaffPinLengths.DigitsText(PinLengthContext.Current)} haneli PIN belirleyin.";
    }

    // Open the web control panel in the host's default browser.
    private void OnOpenWebPanel(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed for a URL to open in the default browser. On failure the
            // address is shown instead so the user can type it in.
            Process.Start(new ProcessStartInfo(WebStaffUrl) { UseShellExecute = true });
            StatusMessage.Text = "Web tarayıcınızda personel ayarları açıldı. PIN'i değiştirdikten sonra aşağıdaki 'Yeni PIN'i Şimdi Kasaya Çek' düğmesine basın.";
            StatusMessage.Foreground = (Brush)Application.Current.Resources["Ink2"];
            StatusMessage.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            UiLog.Error("ForgotPin.OpenWeb", ex);
            StatusMessage.Text = "Tarayıcı açılamadı. Lütfen şu adrese gidin: " + WebStaffUrl;
            StatusMessage.Foreground = (Brush)Application.Current.Resources["StExpired"];
            StatusMessage.Visibility = Visibility.Visible;
        }
    }

    private async void OnSyncNow(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled until the request ends, so pulls can't overlap; finally
        // restores them on every path, including the early return.
        BtnSyncNow.IsEnabled = false;
        BtnOpenWeb.IsEnabled = false;
        StatusMessage.Text = "Buluttan güncel PIN'ler ve personel verileri çekiliyor…";
        StatusMessage.Foreground = (Brush)Application.Current.Resources["Primary"];
        StatusMessage.Visibility = Visibility.Visible;
        try
        {
            // No request body is sent, and a non-success status leaves DidSync unchanged.
            var response = await Http.PostAsync("/api/local/config/pull", null);
            if (!response.IsSuccessStatusCode)
            {
                StatusMessage.Text = "Eşitleme sunucu tarafından tamamlanamadı. İnternet bağlantınızı kontrol edin.";
                StatusMessage.Foreground = (Brush)Application.Current.Resources["StExpired"];
                return;
            }
            DidSync = true;
            StatusMessage.Text = "✅ Güncel personel PIN'leri buluttan başarıyla çekildi! Artık yeni PIN'inizle giriş yapabilirsiniz.";
            StatusMessage.Foreground = (Brush)Application.Current.Resources["StBusy"];
        }
        catch (Exception ex)
        {
            UiLog.Error("ForgotPin.Sync", ex);
            StatusMessage.Text = "Eşitleme sırasında bağlantı hatası oluştu. Kasa servisinin çalıştığından emin olun.";
            StatusMessage.Foreground = (Brush)Application.Current.Resources["StExpired"];
        }
        finally
        {
            BtnSyncNow.IsEnabled = true;
            BtnOpenWeb.IsEnabled = true;
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires that the dialog was shown with ShowDialog; the caller gets
        // true only if at least one pull succeeded.
        DialogResult = DidSync;
        Close();
    }
}
