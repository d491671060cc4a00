/*
 * Shows a session's product lines either from lines the caller passes in or by fetching the
 * session detail over HTTP after the window loads. Fetched JSON goes through ToLines, which
 * flattens every order's items and merges repeats that share a name and unit price. ShowLines then
 * binds the result and toggles the empty-state text. A failed fetch leaves the list unbound and
 * only puts an error into the state text.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>Aktif/kapanmış bir oturumdaki ürün kalemleri.</summary>
public partial class SessionDetailDialog : FluentWindow
{
    /// <summary>
    /// Turkish culture for the "N2" money strings, so 1234.5 renders as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly HttpClient _http;
    private readonly long _sessionId;

    public SessionDetailDialog(HttpClient http, long sessionId, string heading,
        IReadOnlyList<SessionDetailFact>? facts = null, string? note = null,
        IReadOnlyList<SessionDetailLine>? presetLines = null)
    {
        InitializeComponent();
        _http = http;
        _sessionId = sessionId;
        HeadTitle.Text = heading;
        FactItems.ItemsSource = facts ?? Array.Empty<SessionDetailFact>();

        if (!string.IsNullOrWhiteSpace(note))
        {
            NoteText.Text = note;
            NoteText.Visibility = Visibility.Visible;
        }

        if (presetLines is not null)
        {
            ShowLines(presetLines);
        }
        else
        {
            // The fetch waits for Loaded so it runs once the window is up; preset lines skip the
            // network call entirely.
            Loaded += async (_, _) => await LoadLinesAsync();
        }
    }

    private void ShowLines(IReadOnlyList<SessionDetailLine> lines)
    {
        LineItems.ItemsSource = lines;
        var empty = lines.Count == 0;
        // The state text is cleared and collapsed when there are lines, so a single StateText
        // serves as both the empty message and, after a failure, the error message.
        StateText.Text = empty ? "Bu hesapta ürün yok." : "";
        StateText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task LoadLinesAsync()
    {
        try
        {
            // The path is relative, so _http needs a BaseAddress pointing at the local service.
            var detail = await _http.GetFromJsonAsync<JsonElement>($"/api/local/sessions/{_sessionId}/detail");
            ShowLines(ToLines(detail));
        }
        catch (Exception)
        {
            // Every failure lands here, whether it is network, HTTP status, bad JSON, or a missing
            // name, quantity or unitPrice thrown inside ToLines.
            StateText.Text = "Ürün listesi alınamadı.";
        }
    }

    /// <summary>Detay yanıtındaki `orders[].items[]` dizisini satırlara çevirir.</summary>
    internal static List<SessionDetailLine> ToLines(JsonElement detail)
    {
        // A missing or non-array "orders" yields an empty list, which ShowLines shows as the "no
        // products" state rather than an error.
        if (!detail.TryGetProperty("orders", out var orders) || orders.ValueKind != JsonValueKind.Array)
        {
            return new List<SessionDetailLine>();
        }

        // Orders without "items" are skipped, and items are merged on (name, unitPrice). For
        // example, "Çay" 2 at 15 and "Çay" 3 at 15 become one line: "5 ×", "15,00 ₺", "75,00 ₺".
        // The same name at a different price stays a separate line.
        return orders.EnumerateArray()
            .Where(order => order.TryGetProperty("items", out _))
            .SelectMany(order => order.GetProperty("items").EnumerateArray())
            .Select(item => (
                Name: item.GetProperty("name").GetString() ?? "",
                Quantity: item.GetProperty("quantity").GetInt32(),
                UnitPrice: item.GetProperty("unitPrice").GetDecimal()))
            .GroupBy(item => (item.Name, item.UnitPrice))
            .Select(group =>
            {
                var quantity = group.Sum(item => item.Quantity);
                return new SessionDetailLine(
                    group.Key.Name,
                    $"{quantity} ×",
                    group.Key.UnitPrice.ToString("N2", Tr) + " ₺",
                    (quantity * group.Key.UnitPrice).ToString("N2", Tr) + " ₺");
            })
            .ToList();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
