/*
 * Collects an email and password, posts them with this machine's name to the local service's cloud
 * pairing endpoint, and closes with DialogResult true only when the JSON reply has ok set to true;
 * otherwise it shows the reply's error text or a fallback.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class CloudPairingWindow : FluentWindow
{
    /// <summary>
    /// A single client is shared by all instances, with a 30-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    { BaseAddress = new Uri("http://127.0.0.1:9477"), Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// This flag ignores a second Enter press or click while a pairing request is running.
    /// </summary>
    private bool _busy;

    public CloudPairingWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => EmailBox.Focus();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter anywhere in the window takes the same path as the pair button.
        if (e.Key == Key.Enter) { OnPair(sender, e); e.Handled = true; }
    }

    private async void OnPair(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var email = EmailBox.Text?.Trim() ?? "";
        var password = PassBox.Password;
        string stationName = Environment.MachineName;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        { Err.Text = "E-posta ve şifre zorunludur."; return; }

        _busy = true;
        Err.Text = "";
        ShowBusy();

        try
        {
            var body = new { StationName = "", username = email, password, Name = stationName };
            var resp = await Http.PostAsJsonAsync("/api/local/cloud/pair", body);
            // The body is parsed as JSON whatever the status code, and a non-JSON body throws into
            // the catch below.
            var data = await resp.Content.ReadFromJsonAsync<JsonElement>();

            if (data.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
            {
                DialogResult = true;
                Close();
            }
            else
            {
                Err.Text = (data.TryGetProperty("error", out var errEl) ? errEl.GetString() : null) ?? "Eşleştirme başarısız oldu.";
            }
        }
        catch
        {
            // Every exception ends here with the same message, including a parse failure or an ok
            // value that is not a boolean.
            Err.Text = "Core sunucusuna ulaşılamadı.";
        }
        finally
        {
            _busy = false;
            HideBusy();
        }
    }

    private void ShowBusy() => Busy.Visibility = Visibility.Visible;
    private void HideBusy() => Busy.Visibility = Visibility.Collapsed;
}
