using System.Net.Http.Json;
using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Opens a shift through the caller's signed-in Core client (POST /api/local/shifts with the
/// cashier name and the opening float); closes with true once Core accepted it.
/// </summary>
public partial class OpenShiftDialog : FluentWindow
{
    private readonly HttpClient _http;
    private readonly string _cashier;
    private bool _busy;

    /// <summary>A missing cashier name is sent as "Kasiyer".</summary>
    public OpenShiftDialog(HttpClient http, string? cashier = null)
    {
        InitializeComponent();
        _http = http;
        _cashier = string.IsNullOrWhiteSpace(cashier) ? "Kasiyer" : cashier;
        CashierText.Text = "Kasiyer: " + _cashier;
        Loaded += (_, _) => OpeningFloat.Focus();
    }

    private async void OnOpen(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        OpenButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            // An empty box sends 0. The value is rounded to two decimals with to-even rounding, so
            // 12.345 is sent as 12.34.
            using var response = await _http.PostAsJsonAsync("/api/local/shifts",
                new { cashier = _cashier, openingFloat = Math.Round((decimal)(OpeningFloat.Value ?? 0), 2) });
            if (response.IsSuccessStatusCode)
            {
                DialogResult = true;
                return;
            }
            ErrorText.Text = "Vardiya açılamadı: " + await ErrorOf(response);
        }
        catch (Exception ex)
        {
            // Any other failure, such as a broken connection or a timeout, is logged and shown as
            // a connection error.
            UiLog.Error("OpenShiftDialog.Open", ex);
            ErrorText.Text = "Vardiya açılamadı (bağlantı).";
        }
        finally
        {
            _busy = false;
            OpenButton.IsEnabled = true;
        }
    }

    private static async Task<string> ErrorOf(HttpResponseMessage response)
    {
        try
        {
            // "message" is preferred over "error". An empty or non-JSON body throws JsonException
            // and falls through to the status text, for example "yetki / mevcut vardiya (403)".
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (body.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var name in new[] { "message", "error" })
                    if (body.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                        return v.GetString()!;
        }
        catch (System.Text.Json.JsonException) { }
        return $"yetki / mevcut vardiya ({(int)response.StatusCode})";
    }
}
