using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Lock screen: the cashier signs in to Core with a PIN (POST /api/local/auth/login) or a pattern
/// (POST /api/local/auth/pattern/login); the issued token and permissions open MainWindow. A fresh
/// till is paired with the cloud and a sign-in pattern is set from here too.
/// </summary>
public partial class LoginWindow : FluentWindow
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:9477"), Timeout = TimeSpan.FromSeconds(8) };
    private bool _busy;

    public LoginWindow()
    {
        InitializeComponent();
        Pad.Completed += async pattern =>
        {
            if (pattern.Split('-', StringSplitOptions.RemoveEmptyEntries).Length < 4)
            {
                ErrorText.Text = "Desen en az 4 nokta içermeli.";
                Pad.Reset();
                return;
            }
            await LoginAsync("/api/local/auth/pattern/login", new { pattern });
            Pad.Reset();
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        HintText.Text = StaffPinLengths.DigitsText(PinLengthContext.Current) + " haneli PIN'inizi girin ya da deseninizi çizin.";
        PinBox.Focus();
        // The brand is read before anyone signs in (branding/status needs no sign-in).
        await BrandContext.RefreshAsync(Http);
    }

    private async void OnPinLogin(object sender, RoutedEventArgs e) => await SubmitPinAsync();

    private async void OnPinKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SubmitPinAsync();
    }

    private async void OnPinChanged(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        if (PinEntry.ShouldAutoSubmit(PinBox.Password.Length, PinLengthContext.Current)) await SubmitPinAsync();
    }

    private async Task SubmitPinAsync()
    {
        var pin = PinBox.Password;
        if (!PinEntry.CanSubmit(pin.Length))
        {
            ErrorText.Text = PinLengthContext.Current.TooShortMessage();
            return;
        }
        if (!await LoginAsync("/api/local/auth/login", new { pin })) PinBox.Password = "";
    }

    /// <summary>Posts the credential; on success opens the till and closes this window.</summary>
    private async Task<bool> LoginAsync(string path, object credential)
    {
        if (_busy) return false;
        _busy = true;
        LoginButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            using var response = await Http.PostAsJsonAsync(path, credential);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            var ok = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var token = ok && body.TryGetProperty("token", out var t) ? t.GetString() : null;
            if (!ok || string.IsNullOrWhiteSpace(token))
            {
                ErrorText.Text = Text(body, "error") ?? "Giriş reddedildi.";
                return false;
            }
            var main = new MainWindow(Text(body, "adminName") ?? "", Text(body, "role") ?? "", token,
                StationPermissions.FromLogin(body), Text(body, "roleName"));
            Application.Current.MainWindow = main;
            main.Show();
            Close();
            return true;
        }
        catch (Exception ex)
        {
            UiLog.Error("LoginWindow.Login", ex);
            ErrorText.Text = "Core sunucusuna ulaşılamadı.";
            return false;
        }
        finally
        {
            _busy = false;
            LoginButton.IsEnabled = true;
        }
    }

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private void OnForgotPin(object sender, RoutedEventArgs e) => new ForgotPinDialog { Owner = this }.ShowDialog();

    /// <summary>A fresh till is paired with the cloud account (e-mail and password); staff PINs come with it.</summary>
    private void OnPair(object sender, RoutedEventArgs e)
    {
        if (new CloudPairingWindow { Owner = this }.ShowDialog() == true) HintText.Text = "Kasa eşleştirildi — PIN'inizle giriş yapın.";
    }

    /// <summary>Sets the sign-in pattern of the staff member whose PIN is entered in the dialog.</summary>
    private void OnSetPattern(object sender, RoutedEventArgs e)
    {
        if (new PatternSetupDialog { Owner = this }.ShowDialog() == true) HintText.Text = "Desen kaydedildi — deseninizle giriş yapabilirsiniz.";
    }
}
